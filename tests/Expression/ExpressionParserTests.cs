/*
 * Tests ExpressionParser on conditions and value expressions, checking node types, precedence,
 * literals, bracketed names, correlation nodes and error messages. Forme subclasses
 * ExpressionStringizer and wraps every binary and unary node in square brackets, so the grouping
 * of a tree can be compared as a string. The parser does not read subqueries itself: it raises
 * ParseSubQuery with its scanner, and LireSousRequete reads up to the matching parenthesis and
 * hands back the text. Further tests drive the static clause parsers for select lists, group by,
 * having, order by and set on one Scanner, checking which token each one stops on.
 */
using System;
using Mivirio.Expression;
using Xunit;

namespace Backend.Tests.Expression
{
    /// <summary>
    /// Imprime un arbre en mettant chaque opération entre crochets, pour en voir la forme.
    /// </summary>
    internal class Forme : ExpressionStringizer
    {
        /// <summary>
        /// Walks the tree with a fresh Forme and returns the text it built; for example, a + b * c
        /// gives [a + [b * c]].
        /// </summary>
        public static string De(ExpressionNode pNoeud)
        {
            Forme forme = new Forme();
            pNoeud.Accept(forme);
            return forme.Result.ToString();
        }

        public override void VisitBinary(ExpressionBinary b)
        {
            // The brackets surround whatever the base class prints for the node, so nested
            // operations show as nested brackets. Parentheses from the source still print as ( ).
            Result.Append('[');
            base.VisitBinary(b);
            Result.Append(']');
        }

        public override void VisitUnary(ExpressionUnary u)
        {
            // Unary nodes get the same wrapping, so not and unary minus show as [not …] and [-…].
            Result.Append('[');
            base.VisitUnary(u);
            Result.Append(']');
        }
    }

    /// <summary>
    /// Analyse des conditions et des expressions, et sous-requêtes passées à l'appelant.
    /// </summary>
    public class ExpressionParserTests
    {
        private static ExpressionNode Condition(string pTexte)
        {
            // Each call uses a new parser, so no ParseSubQuery handler is attached.
            return new ExpressionParser().ParseCondition(pTexte);
        }

        private static string Erreur(string pTexte)
        {
            // ThrowsAny accepts any exception type, so only the message is compared; the helper
            // fails the test if parsing succeeds.
            return Assert.ThrowsAny<Exception>(() => Condition(pTexte)).Message;
        }

        [Fact]
        public void ParseCondition_Condition_DonneUnArbre()
        {
            // 'and' is the root of the tree, with the comparison on its left and the LIKE on its
            // right.
            ExpressionBinary et = Assert.IsType<ExpressionBinary>(Condition("t.prix > 10 and nom like 'a%'"));

            Assert.Equal(ScannerToken.And, et.Op);
            ExpressionBinary superieur = Assert.IsType<ExpressionBinary>(et.Exp1);
            Assert.Equal(ScannerToken.Gt, superieur.Op);
            ExpressionName prix = Assert.IsType<ExpressionName>(superieur.Exp1);
            // A qualified name splits into qualifier t and value prix.
            Assert.Equal(("t", "prix"), (prix.Qualifier, prix.Value));
            ExpressionPrimary dix = Assert.IsType<ExpressionPrimary>(superieur.Exp2);
            // Literals keep both their token type and their source text.
            Assert.Equal((ScannerToken.Integer, "10"), (dix.Type, dix.Value));
            ExpressionLike like = Assert.IsType<ExpressionLike>(et.Exp2);
            Assert.False(like.IsNotLike);
            Assert.Equal("nom like 'a%'", ExpressionStringizer.Evaluate(like));
        }

        [Fact]
        public void ParseExpression_Valeur_DonneUnArbre()
        {
            // ParseExpression reads a value with no comparison; the unary minus applies only to
            // qte.
            ExpressionBinary produit = Assert.IsType<ExpressionBinary>(new ExpressionParser().ParseExpression("round(t.prix, 2) * -qte"));

            Assert.Equal(ScannerToken.Asterisk, produit.Op);
            ExpressionFunction round = Assert.IsType<ExpressionFunction>(produit.Exp1);
            Assert.Equal("round", round.Name);
            Assert.Equal(2, round.Parameters.Length);
            ExpressionUnary moins = Assert.IsType<ExpressionUnary>(produit.Exp2);
            Assert.Equal(ScannerToken.MinusSign, moins.Op);
            Assert.IsType<ExpressionName>(moins.Exp);

            Assert.IsType<ExpressionPrimary>(new ExpressionParser().ParseExpression("null"));
            // Two names with nothing between them stop the parse with an exception of the exact
            // Exception type.
            Assert.Equal("syntax error", Assert.Throws<Exception>(() => new ExpressionParser().ParseExpression("a b")).Message);
        }

        [Fact]
        public void Parse_Priorites_EtAvantOu_ProduitAvantSomme_DeGaucheADroite()
        {
            // and binds tighter than or.
            Assert.Equal("[[a = 1] or [[b = 2] and [c = 3]]]", Forme.De(Condition("a = 1 or b = 2 and c = 3")));
            // not applies only to the comparison a = 1; then and joins the result to b = 2.
            Assert.Equal("[[not [a = 1]] and [b = 2]]", Forme.De(Condition("not a = 1 and b = 2")));
            Assert.Equal("[([[a = 1] or [b = 2]]) and [c = 3]]", Forme.De(Condition("(a = 1 or b = 2) and c = 3")));
            // Arithmetic groups before the comparison, with * before + and -.
            Assert.Equal("[[a + [b * c]] = [[d * e] - f]]", Forme.De(Condition("a + b * c = d * e - f")));

            ExpressionParser parser = new ExpressionParser();
            // Operators of the same level associate to the left: a - b + c is read as (a - b) + c,
            // never a - (b + c).
            Assert.Equal("[[a - b] + c]", Forme.De(parser.ParseExpression("a - b + c")));
            Assert.Equal("[[a / b] / c]", Forme.De(parser.ParseExpression("a / b / c")));
            Assert.Equal("[[([a + b]) * c] - d]", Forme.De(parser.ParseExpression("(a + b) * c - d")));
            // Une parenthèse au milieu s'arrête à sa ')' : ce qui suit ne passe pas dedans.
            Assert.Equal("[[a / (b)] * c]", Forme.De(parser.ParseExpression("a / (b) * c")));
            Assert.Equal("[[-(a)] + b]", Forme.De(parser.ParseExpression("-(a) + b")));
            // The same rules hold inside the arguments of a call.
            Assert.Equal("f([[(a) - b] + c])", Forme.De(parser.ParseExpression("f((a) - b + c)")));
        }

        [Fact]
        public void ParseCondition_Predicats_IsLikeInEtParentheses()
        {
            ExpressionIs estNul = Assert.IsType<ExpressionIs>(Condition("a is not null"));
            Assert.Equal((true, ScannerToken.Null), (estNul.IsNot, estNul.What));
            // IS applies to the whole comparison a = 1, not to the 1 alone.
            ExpressionIs estVrai = Assert.IsType<ExpressionIs>(Condition("a = 1 is true"));
            Assert.Equal((false, ScannerToken.True), (estVrai.IsNot, estVrai.What));
            Assert.IsType<ExpressionBinary>(estVrai.Exp);
            ExpressionIs pasFaux = Assert.IsType<ExpressionIs>(Condition("(a = 1) is not false"));
            Assert.Equal((true, ScannerToken.False), (pasFaux.IsNot, pasFaux.What));
            Assert.IsType<ExpressionParen>(pasFaux.Exp);

            Assert.True(Assert.IsType<ExpressionLike>(Condition("a not like 'x%'")).IsNotLike);

            ExpressionIn dans = Assert.IsType<ExpressionIn>(Condition("t.a in (1, -2, 'z')"));
            Assert.Equal(3, dans.Nodes.Length);
            // The -2 in the list is a unary minus node over the literal 2, not a negative literal.
            Assert.IsType<ExpressionUnary>(dans.Nodes[1]);

            Assert.IsType<ExpressionParen>(Assert.IsType<ExpressionUnary>(Condition("not (a = 1)")).Exp);
            // = null is a plain comparison; only IS builds an ExpressionIs.
            Assert.Equal("[a = null]", Forme.De(Condition("a = null")));
            Assert.Equal("[f() > 0]", Forme.De(Condition("f() > 0")));
        }

        [Fact]
        public void ParseCondition_ExpressionEntreParenthesesPuisComparaison()
        {
            Assert.Equal("[([a + b]) = c]", Forme.De(Condition("(a + b) = c")));
            Assert.Equal("[[([a + b]) * 2] > 100]", Forme.De(Condition("(a + b) * 2 > 100")));
        }

        [Fact]
        public void ParseCondition_Primaires_ParametresDatesChainesNomsEchappesEtEchappements()
        {
            // Parses "x = " followed by the given text, and returns the type and text of the
            // right-hand literal.
            Func<string, (ScannerToken, string)> valeur = t =>
            {
                ExpressionPrimary primaire = Assert.IsType<ExpressionPrimary>(((ExpressionBinary)Condition("x = " + t)).Exp2);
                return (primaire.Type, primaire.Value);
            };
            Assert.Equal((ScannerToken.Params, "@p"), valeur("@p"));
            Assert.Equal((ScannerToken.QuestionMark, "?"), valeur("?"));
            // Dates and strings keep their delimiters in Value.
            Assert.Equal((ScannerToken.Date, "#2020-01-02#"), valeur("#2020-01-02#"));
            Assert.Equal((ScannerToken.String, "'a b'"), valeur("'a b'"));
            // A decimal number is typed Single, not Integer.
            Assert.Equal((ScannerToken.Single, "1.5"), valeur("1.5"));

            // Brackets are dropped from names and may contain spaces; an unqualified name has an
            // empty qualifier.
            ExpressionBinary noms = (ExpressionBinary)Condition("[ma col] = [t].[c]");
            Assert.Equal(("", "ma col"), (((ExpressionName)noms.Exp1).Qualifier, ((ExpressionName)noms.Exp1).Value));
            Assert.Equal(("t", "c"), (((ExpressionName)noms.Exp2).Qualifier, ((ExpressionName)noms.Exp2).Value));
            // t.* is read as a name whose value is the star.
            Assert.Equal("*", Assert.IsType<ExpressionName>(((ExpressionBinary)Condition("t.* = 2")).Exp1).Value);
            // A function qualified with a schema keeps its dotted name whole.
            Assert.Equal("sch.f", Assert.IsType<ExpressionFunction>(((ExpressionBinary)Condition("x = sch.f(1)")).Exp2).Name);
            // The braces of an escape are removed and the text inside them is kept.
            Assert.Equal("fn now()", Assert.IsType<ExpressionEscape>(((ExpressionBinary)Condition("x = {fn now()}")).Exp2).Content);
        }

        [Fact]
        public void ParseCondition_MotCleALaPlaceDUnNom_EchoueSaufEntreCrochets()
        {
            // left is read as a keyword, so it cannot start a function call, and set cannot follow
            // a dot, unless the word is bracketed.
            Assert.Equal("syntax error", Erreur("left(a, 2) = 'x'"));
            Assert.Equal("name expected", Erreur("a.set = 1"));
            Assert.Equal("left", Assert.IsType<ExpressionFunction>(((ExpressionBinary)Condition("[left](a, 2) = 'x'")).Exp1).Name);
            Assert.Equal("set", Assert.IsType<ExpressionName>(((ExpressionBinary)Condition("a.[set] = 1")).Exp1).Value);
        }

        [Fact]
        public void ParseCondition_TexteFautif_LeveUneErreur()
        {
            Assert.Equal("syntax error", Erreur("a = 1 b"));
            Assert.Equal("syntax error", Erreur("a = 1 and"));
            // A bare name is not a condition on its own: a predicate must follow it.
            Assert.Equal("'not', 'like' or 'is' or 'in' expected", Erreur("a"));
            Assert.Equal("Parenthesis error", Erreur("(a = 1"));
            Assert.Equal("'TRUE' or 'FALSE' expected", Erreur("a is 5"));
            // After not, only like is accepted.
            Assert.Equal("'like' expected", Erreur("a not in (1)"));
            Assert.Equal("'(' expected", Erreur("a in 1"));
            Assert.Equal("')' expected", Erreur("a in (1 2)"));
            Assert.Equal("')' expected", Erreur("f(a = 1"));
            Assert.Equal("'}' expected", Erreur("a = {fn now()"));
            Assert.Equal("'(' expected", Erreur("exists select 1"));
            // exists needs a parenthesised select; a value inside the parentheses is refused.
            Assert.Equal("select expected", Erreur("exists (1)"));
        }

        [Fact]
        public void ParseConditonalNode_ValeurSelonLaCorrelation_EtValeurParDefaut()
        {
            // Braces after a name build a correlation node: each keyed entry gives a value for one
            // correlation, and a final entry without a key is the default.
            ExpressionCorrelationFilteredNode c = Assert.IsType<ExpressionCorrelationFilteredNode>(
                ((ExpressionBinary)Condition("a = b{c1: x + 1, c2.y, 'def'}")).Exp2);

            Assert.Equal("b", c.Qualifier.Value);
            // The entry looked up here as C1 was written as c1, so keys match without regard to
            // case.
            Assert.Equal("x + 1", ExpressionStringizer.Evaluate((ExpressionNode)c.Nodes["C1"]));
            // An entry without a colon, such as c2.y, is stored under its qualifier c2.
            Assert.Equal("c2.y", ExpressionStringizer.Evaluate((ExpressionNode)c.Nodes["c2"]));
            Assert.Equal("'def'", ExpressionStringizer.Evaluate(c.DefaultNode));

            ExpressionCorrelationFilteredNode sansDefaut = (ExpressionCorrelationFilteredNode)((ExpressionBinary)Condition("b{c1: 1} = 2")).Exp1;
            // With no default entry, DefaultNode is a null literal.
            Assert.Equal(ScannerToken.Null, ((ExpressionPrimary)sansDefaut.DefaultNode).Type);

            // The braces must follow a name, not a literal. A key needs its colon, and two unkeyed
            // entries are refused.
            Assert.Equal("syntax error", Erreur("a = 1{c1: x}"));
            Assert.Equal("syntax error", Erreur("a = b{c1 x}"));
            Assert.Equal("syntax error", Erreur("a = b{'d1', 'd2'}"));
            // This message ends with a space, unlike the '}' error raised for escapes.
            Assert.Equal("'}' expected ", Erreur("a = b{c1: x"));
        }

        /// <summary>
        /// Comme un appelant : lit la sous-requête jusqu'à sa ')' et la rend sous forme de texte.
        /// </summary>
        private static void LireSousRequete(object pEmetteur, ExpressionParser.ParseSubQueryEventArgs pArgs)
        {
            // When the event is raised, the scanner stands on the first token inside the
            // parentheses, which is why the returned text begins with select.
            Scanner scanner = pArgs.Scanner;
            int debut = scanner.Start;
            int profondeur = 0;
            // Stops at the first ')' found at depth zero. Inner pairs raise and lower the depth:
            // in f(u.a), the ( takes it to 1 and its ) brings it back to 0.
            while (scanner.Token != ScannerToken.RightParen || profondeur > 0)
            {
                profondeur += scanner.Token == ScannerToken.LeftParen ? 1 : scanner.Token == ScannerToken.RightParen ? -1 : 0;
                scanner.Scan();
            }
            // The text runs from the first token to the start of the closing ')' and is trimmed,
            // which leaves the scanner on that ')'. The marker records whether the parser flagged
            // forward correlations.
            pArgs.SubQuery = scanner.GetString(debut, scanner.Start - debut).Trim() + (pArgs.ForwardCorrelations ? " [corrélée]" : "");
        }

        [Fact]
        public void ParseSubQuery_ExistsEtIn_LaSousRequeteEstLueParLAppelant()
        {
            ExpressionParser parser = new ExpressionParser();
            parser.ParseSubQuery += LireSousRequete;

            ExpressionBinary et = (ExpressionBinary)parser.ParseCondition("exists (select 1 from u where f(u.a) = t.a) and t.b in (select c from v)");

            // The EXISTS subquery is flagged with forward correlations; the IN subquery is not.
            Assert.Equal("select 1 from u where f(u.a) = t.a [corrélée]", Assert.IsType<ExpressionExistsSubquery>(et.Exp1).SubQuery);
            ExpressionInSubquery dans = Assert.IsType<ExpressionInSubquery>(et.Exp2);
            Assert.Equal("select c from v", dans.SubQuery);
            Assert.Equal("t.b", ExpressionStringizer.Evaluate(dans.Exp));

            // Sans abonné, ou si l'abonné ne rend rien, la sous-requête est refusée.
            Assert.Equal("SubQuery cannot be null", Assert.Throws<NullReferenceException>(() => Condition("a in (select b from c)")).Message);
            parser.ParseSubQuery -= LireSousRequete;
            // A handler that leaves SubQuery unset fails in the same way.
            parser.ParseSubQuery += (o, e) => { };
            Assert.Throws<NullReferenceException>(() => parser.ParseCondition("exists (select 1)"));
        }

        [Fact]
        public void ParseSelectExpressionList_ExpressionsEtAlias()
        {
            // An alias either follows as or stands directly after the expression.
            SelectExpression[] colonnes = SelectExpression.ParseSelectExpressionList("t.a, b as x, count(c) y, t.*, 1 + 2");

            Assert.Equal(new[] { "t.a", "b", "count(c)", "t.*", "1 + 2" }, Array.ConvertAll(colonnes, c => ExpressionStringizer.Evaluate(c.Expr)));
            // Columns without an alias get an empty string.
            Assert.Equal(new[] { "", "x", "y", "", "" }, Array.ConvertAll(colonnes, c => c.Alias));

            // Depuis un texte, l'erreur porte la position où l'analyse s'est arrêtée.
            Assert.Equal("name expected (pos = 9)", Assert.Throws<Exception>(() => SelectExpression.ParseSelectExpressionList("a, b as 1")).Message);
            Assert.Equal("syntax error (pos = 5)", Assert.Throws<Exception>(() => SelectExpression.ParseSelectExpressionList("a x y")).Message);
        }

        [Fact]
        public void ParseGroupByHavingOrderBy_ClausesLuesALaSuite()
        {
            // Comme ObjectQuery : le scanner est sur "by" (ou "having") quand la clause est lue.
            Scanner scanner = new Scanner("group by t.a, f(b) having count(c) > 1 and max(d) < 3 order by t.a desc, e asc, f");
            // Two scans move past group and land on by.
            scanner.Scan();
            scanner.Scan();

            // Each clause parser stops on the token that opens the next clause, so the next call
            // carries on with the same scanner.
            GroupByExpression[] groupes = GroupByExpression.ParseGroupBy(scanner);
            Assert.Equal(new[] { "t.a", "f(b)" }, Array.ConvertAll(groupes, g => ExpressionStringizer.Evaluate(g.Expr)));
            Assert.Equal(ScannerToken.Having, scanner.Token);

            HavingExpression having = HavingExpression.ParseHavingExpression(scanner);
            Assert.Equal("[[count(c) > 1] and [max(d) < 3]]", Forme.De(having.Expr));
            Assert.Equal(ScannerToken.Order, scanner.Token);

            // order is followed by by, which has to be scanned past before the sort list is read.
            scanner.Scan();
            SortExpression[] tris = SortExpression.ParseSortOrder(scanner);
            Assert.Equal(new[] { "t.a", "e", "f" }, Array.ConvertAll(tris, t => ExpressionStringizer.Evaluate(t.Expr)));
            // A sort item without a direction is Asc.
            Assert.Equal(new[] { ScannerToken.Desc, ScannerToken.Asc, ScannerToken.Asc }, Array.ConvertAll(tris, t => t.SortType));
            Assert.Equal(ScannerToken.End, scanner.Token);
        }

        [Fact]
        public void ParseSetExpressions_AffecterAjouterRetirer()
        {
            ExpressionParser parser = new ExpressionParser();
            Scanner scanner = new Scanner("set a = b + 1, t.c += 'x', d - = null from t");
            // One scan lands on set, which is where ParseSetExpressions starts reading.
            scanner.Scan();

            SetExpression[] affectations = SetExpression.ParseSetExpressions(scanner, parser);

            Assert.Equal(new[] { "a", "t.c", "d" }, Array.ConvertAll(affectations, s => ExpressionStringizer.Evaluate(s.SetExpressionName)));
            Assert.Equal(new[] { "b + 1", "'x'", "null" }, Array.ConvertAll(affectations, s => ExpressionStringizer.Evaluate(s.ValueExpression)));
            // += adds, and "- =" written with a space still removes, so the - and the = are read
            // as separate tokens.
            Assert.Equal(new[] { SetExpressionModes.Assign, SetExpressionModes.Add, SetExpressionModes.Remove }, Array.ConvertAll(affectations, s => s.SetExpressionMode));
            Assert.Equal(ScannerToken.From, scanner.Token);

            // A literal where a name belongs, or a value with no =, stops the parse. These
            // messages are capitalised differently from the parser's own.
            Assert.Equal("Name expected", Assert.Throws<Exception>(() => SetExpression.ParseSetExpressions(new Scanner("1 = 2"), parser)).Message);
            Assert.Equal("'=' Expected", Assert.Throws<Exception>(() => SetExpression.ParseSetExpressions(new Scanner("a 1"), parser)).Message);
        }
    }
}
