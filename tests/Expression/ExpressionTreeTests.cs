/*
 * Checks what can be done with parsed trees: ExpressionStringizer prints them back,
 * ExpressionCloner copies them, two rewriters change name qualifiers, and ExpressionNavigator
 * walks them in a fixed order. Copieur runs a cloner and returns its result. Feuilles collects
 * every name, literal and escape the navigator reaches, so a copy can be compared leaf by leaf and
 * a walk checked in order. Texte packs most node kinds into one condition and is shared by the
 * printing and copying tests.
 */
using System;
using System.Collections.Generic;
using Mivirio.Expression;
using Xunit;

namespace Backend.Tests.Expression
{
    /// <summary>
    /// Impression, copie, réécriture et parcours des arbres.
    /// </summary>
    public class ExpressionTreeTests
    {
        /// <summary>
        /// Copie par l'ExpressionCloner, comme le font ses sous-classes.
        /// </summary>
        private class Copieur : ExpressionCloner
        {
            /// <summary>
            /// Each copy uses a new cloner, whose result field holds the root of the copied tree
            /// once Accept returns.
            /// </summary>
            public static ExpressionNode Copier(ExpressionNode pNoeud)
            {
                Copieur copieur = new Copieur();
                pNoeud.Accept(copieur);
                return copieur.result;
            }
        }

        /// <summary>
        /// Les feuilles (noms, valeurs, échappements) dans l'ordre où l'ExpressionNavigator les visite.
        /// </summary>
        private class Feuilles : ExpressionNavigator
        {
            public readonly List<ExpressionNode> Liste = new List<ExpressionNode>();

            public static List<ExpressionNode> De(ExpressionNode pNoeud)
            {
                Feuilles feuilles = new Feuilles();
                pNoeud.Accept(feuilles);
                return feuilles.Liste;
            }

            /// <summary>
            /// Only leaves are recorded. These overrides do not call the base methods; operators,
            /// calls and predicates add nothing by themselves.
            /// </summary>
            public override void VisitName(ExpressionName n) { Liste.Add(n); }

            public override void VisitPrimary(ExpressionPrimary p) { Liste.Add(p); }

            public override void VisitEscape(ExpressionEscape e) { Liste.Add(e); }
        }

        private static ExpressionNode Condition(string pTexte)
        {
            return new ExpressionParser().ParseCondition(pTexte);
        }

        /// <summary>
        /// Covers not, unary minus, IS, NOT LIKE, a call with a bitwise-not argument, an escape, an
        /// IN list with parameters, a date and t.*.
        /// </summary>
        private const string Texte = "not t.a = -1 and (b is not null or c not like 'x%') and f(T.d, ~2) >= {fn now()} and e in (@p, ?) and g is true and t.* = #2020-01-02#";

        [Fact]
        public void Evaluate_Arbre_RedonneLeTexte()
        {
            // Printing gives back the source text, except that an IN list is closed with a space
            // before ')'.
            Assert.Equal(Texte.Replace("?)", "? )"), ExpressionStringizer.Evaluate(Condition(Texte)));
            Assert.Equal("1 = 1", ExpressionStringizer.Evaluate(new ExpressionBinary(ScannerToken.Eq, new ExpressionPrimary(ScannerToken.Integer, "1"), new ExpressionPrimary(ScannerToken.Integer, "1"))));
        }

        [Fact]
        public void Evaluate_NoeudsParticuliers_ValeurParDefautEtSousRequetesLaisseesAuxSousClasses()
        {
            // A correlation node prints as its default value.
            Assert.Equal("a = 'def'", ExpressionStringizer.Evaluate(Condition("a = b{c1: x, 'def'}")));
            // Operators are printed with spaces around them even when the source had none.
            Assert.Equal("a % 2 | 1 & 3 = 1", ExpressionStringizer.Evaluate(Condition("a%2|1&3=1")));
            // The base printer refuses both kinds of subquery node.
            Assert.Throws<NotSupportedException>(() => ExpressionStringizer.Evaluate(new ExpressionExistsSubquery("sous-requête")));
            Assert.Throws<NotSupportedException>(() => ExpressionStringizer.Evaluate(new ExpressionInSubquery(new ExpressionName("", "a"), "sous-requête")));
        }

        [Fact]
        public void ExpressionCloner_CopieProfonde_SousRequetesPartagees()
        {
            // A correlation node is added to the shared text so that it is copied too.
            ExpressionNode original = Condition(Texte + " and h = k{c1: m, 0}");

            ExpressionNode copie = Copieur.Copier(original);

            Assert.Equal(ExpressionStringizer.Evaluate(original), ExpressionStringizer.Evaluate(copie));
            List<ExpressionNode> avant = Feuilles.De(original);
            List<ExpressionNode> apres = Feuilles.De(copie);
            Assert.Equal(avant.Count, apres.Count);
            // None of the copy's leaves is found among the original's, so the copied leaves are
            // new nodes rather than shared ones.
            Assert.All(apres, n => Assert.DoesNotContain(n, avant));

            object sousRequete = new object();
            ExpressionInSubquery dans = Assert.IsType<ExpressionInSubquery>(Copieur.Copier(new ExpressionInSubquery(new ExpressionName("t", "a"), sousRequete)));
            // The subquery object is handed to the copy as it is, while the expression beside it
            // is copied.
            Assert.Same(sousRequete, dans.SubQuery);
            Assert.Equal("t.a", ExpressionStringizer.Evaluate(dans.Exp));
            Assert.Same(sousRequete, Assert.IsType<ExpressionExistsSubquery>(Copieur.Copier(new ExpressionExistsSubquery(sousRequete))).SubQuery);
        }

        [Fact]
        public void ReplaceNameQualifer_ChangeLeQualificatifDesNoms()
        {
            ExpressionNode original = Condition("T.a = 1 and f(t.b) in (u.c, t.d) and e like t.g and t.* = 2");

            // ExpressionReplace : seulement l'ancien qualificatif, sans tenir compte de la casse.
            Assert.Equal("x.a = 1 and f(x.b) in (u.c, x.d ) and e like x.g and x.* = 2", ExpressionStringizer.Evaluate(ExpressionReplace.ReplaceNameQualifer(original, "t", "x")));
            // A null new qualifier leaves every name as it was.
            Assert.Equal("T.a = 1 and f(t.b) in (u.c, t.d ) and e like t.g and t.* = 2", ExpressionStringizer.Evaluate(ExpressionReplace.ReplaceNameQualifer(original, "t", null)));

            // ExpressionRemapper : tous les noms, qualifiés ou non.
            Assert.Equal("x.a = 1 and f(x.b) in (x.c, x.d ) and x.e like x.g and x.* = 2", ExpressionStringizer.Evaluate(ExpressionRemapper.ReplaceNameQualifer(original, "x")));
            // Given null, the remapper also leaves every name untouched.
            Assert.Equal("T.a = 1 and f(t.b) in (u.c, t.d ) and e like t.g and t.* = 2", ExpressionStringizer.Evaluate(ExpressionRemapper.ReplaceNameQualifer(original, null)));

            // L'arbre d'origine reste tel quel.
            Assert.Equal("T.a = 1 and f(t.b) in (u.c, t.d ) and e like t.g and t.* = 2", ExpressionStringizer.Evaluate(original));
        }

        [Fact]
        public void ExpressionNavigator_ParcourtLArbreEnProfondeur()
        {
            // The subquery nodes are built by hand, because a parser without a handler refuses
            // subqueries.
            ExpressionNode arbre = new ExpressionBinary(ScannerToken.And,
                Condition("a = 1 and f(b, -c) > (d + {x}) and e like 'y' and g is null and h in (i, 3) and k = m{c1: n, 4}"),
                new ExpressionBinary(ScannerToken.Or, new ExpressionInSubquery(new ExpressionName("", "p"), "sous-requête"), new ExpressionExistsSubquery("sous-requête")));

            // Each visited leaf is printed back to text for the comparison.
            List<string> visites = Feuilles.De(arbre).ConvertAll(ExpressionStringizer.Evaluate);

            // Une liste IN est visitée avant son expression ; une correlation donne ses valeurs puis celle par défaut.
            Assert.Equal(new[] { "a", "1", "b", "c", "d", "{x}", "e", "'y'", "g", "i", "3", "h", "k", "n", "4", "p" }, visites);
        }
    }
}
