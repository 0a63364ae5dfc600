/*
 * Tests that the Scanner splits a text into typed tokens and the text each token came from. The
 * Jetons helper drives Scan until End, and every test compares its output, or only the token kinds
 * from Sortes, with a fixed list. The tests cover operators, literals, keywords matched without
 * regard to case, lookahead with NextToken, culture-independent keyword matching and the error
 * messages for malformed literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mivirio.Expression;
using Xunit;

namespace Backend.Tests.Expression
{
    /// <summary>
    /// Découpage d'un texte en jetons par le Scanner.
    /// </summary>
    public class ScannerTests
    {
        /// <summary>
        /// Les jetons d'un texte avant End, chacun avec son texte (GetString).
        /// </summary>
        private static List<(ScannerToken, string)> Jetons(string pTexte)
        {
            Scanner scanner = new Scanner(pTexte);
            List<(ScannerToken, string)> jetons = new List<(ScannerToken, string)>();
            // Scan is called before the first check, so an empty text gives an empty list; End
            // itself is never added, which is why no expected list ends with it.
            for (scanner.Scan(); scanner.Token != ScannerToken.End; scanner.Scan())
            {
                jetons.Add((scanner.Token, scanner.GetString()));
            }
            return jetons;
        }

        private static ScannerToken[] Sortes(string pTexte)
        {
            // ConvertAll keeps only the kind of each token, for tests where the text adds nothing.
            return Jetons(pTexte).ConvertAll(j => j.Item1).ToArray();
        }

        [Fact]
        public void Scan_Condition_DonneLesJetonsEtLeurTexte()
        {
            // GetString keeps the quotes of a string literal ("'a b'") and gives operators and
            // keywords their source spelling ("and", "<>"), so the text is the raw slice, not a
            // decoded value.
            Assert.Equal(new[]
            {
                (ScannerToken.Name, "t"), (ScannerToken.Period, "."), (ScannerToken.Name, "prix"), (ScannerToken.Ge, ">="),
                (ScannerToken.Integer, "12"), (ScannerToken.And, "and"), (ScannerToken.Name, "nom"), (ScannerToken.Ne, "<>"),
                (ScannerToken.String, "'a b'")
            }, Jetons("t.prix >= 12 and nom <> 'a b'"));

            // NextToken regarde le jeton suivant sans avancer ; après End il rend End.
            Scanner scanner = new Scanner("a = 1");
            scanner.Scan();
            // After the first Scan the current token is Name "a"; NextToken reports Eq while Token
            // and GetString still show "a".
            Assert.Equal(ScannerToken.Eq, scanner.NextToken());
            Assert.Equal(ScannerToken.Name, scanner.Token);
            Assert.Equal("a", scanner.GetString());
            // The three Scans move through Eq, Integer "1" and End, so the NextToken below is
            // asked while already at End.
            scanner.Scan();
            scanner.Scan();
            scanner.Scan();
            Assert.Equal(ScannerToken.End, scanner.NextToken());
        }

        [Fact]
        public void Scan_Litteraux_NombresChainesDatesParametresEtNomsEchappes()
        {
            // A dot gives Single ("1.5") and an exponent gives Double ("1.5e-3", "2E10"). Quotes
            // and # stay in the text, but the brackets of an escaped name are dropped ("ma
            // colonne"). "@p" is a Name, ":?" is one PlaceHolder and a lone ":" is Colon.
            Assert.Equal(new[]
            {
                (ScannerToken.Integer, "12"), (ScannerToken.Single, "1.5"), (ScannerToken.Double, "1.5e-3"), (ScannerToken.Double, "2E10"),
                (ScannerToken.String, "'x y'"), (ScannerToken.String, "\"z\""), (ScannerToken.Date, "#2020-01-02#"),
                (ScannerToken.Name, "ma colonne"), (ScannerToken.Name, "@p"), (ScannerToken.QuestionMark, "?"),
                (ScannerToken.PlaceHolder, ":?"), (ScannerToken.Colon, ":"), (ScannerToken.LeftBrace, "{"), (ScannerToken.RightBrace, "}"),
            }, Jetons("12 1.5 1.5e-3 2E10 'x y' \"z\" #2020-01-02# [ma colonne] @p ? :? : { }"));

            // Un nombre s'arrête à la première lettre qui ne suit pas la règle.
            Assert.Equal(new[] { (ScannerToken.Integer, "12"), (ScannerToken.Name, "abc") }, Jetons("12abc"));
        }

        [Fact]
        public void Scan_Operateurs_UnOuDeuxCaracteres()
        {
            ScannerToken[] attendus =
            {
                ScannerToken.Lt, ScannerToken.Le, ScannerToken.Ne, ScannerToken.Gt, ScannerToken.Ge, ScannerToken.Eq,
                ScannerToken.PlusSign, ScannerToken.MinusSign, ScannerToken.Asterisk, ScannerToken.Solidus, ScannerToken.Modulo,
                ScannerToken.BitWiseAnd, ScannerToken.BitWiseOr, ScannerToken.BitWiseNot, ScannerToken.Exclamation,
                ScannerToken.LeftParen, ScannerToken.RightParen, ScannerToken.Comma
            };
            // "<=", "<>" and ">=" each come out as one token, so the scanner tries the
            // two-character form before splitting into "<" and ">".
            Assert.Equal(attendus, Sortes("< <= <> > >= = + - * / % & | ~ ! ( ) ,"));
        }

        [Fact]
        public void Scan_MotsCles_SansCasse_EtDistinctSuiviDeParentheseEstUnNom()
        {
            // "SeLeCt", "FROM" and "Right" match their keywords whatever their case, while "x" and
            // "Identifier" stay Name.
            Assert.Equal(new[]
            {
                ScannerToken.Select, ScannerToken.Distinct, ScannerToken.Name, ScannerToken.From, ScannerToken.Left,
                ScannerToken.Right, ScannerToken.Join, ScannerToken.Name, ScannerToken.Where, ScannerToken.Not,
                ScannerToken.Exists, ScannerToken.Null, ScannerToken.Is, ScannerToken.True
            }, Sortes("SeLeCt distinct x FROM left Right join Identifier where NOT exists null is true"));

            // The same word gives Distinct in the list above but Name here, because it is directly
            // followed by "(".
            Assert.Equal(new[] { (ScannerToken.Name, "Distinct"), (ScannerToken.LeftParen, "("), (ScannerToken.Name, "x"), (ScannerToken.RightParen, ")") },
                Jetons("Distinct(x)"));

            // Les noms sont en ASCII : une lettre accentuée est un jeton inattendu (entre crochets, elle passe).
            Scanner scanner = new Scanner("é");
            scanner.Scan();
            Assert.Equal(ScannerToken.Unexpected, scanner.Token);
            // Inside brackets the accented name is accepted and returned without the brackets.
            Assert.Equal((ScannerToken.Name, "Libellé"), Jetons("[Libellé]")[0]);
        }

        [Fact]
        public void Scan_MotsClesAvecUnI_ReconnusEnCultureTurque()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In tr-TR, upper-casing "i" gives a dotted capital I, so a culture-sensitive
            // comparison would fail to match in, is, like and distinct. The finally restores the
            // previous culture so other tests do not run under tr-TR.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.Equal(new[] { ScannerToken.Name, ScannerToken.In, ScannerToken.Is, ScannerToken.Like, ScannerToken.Distinct },
                    Sortes("x in is like distinct"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Scan_LitteralMalForme_LeveUneErreur()
        {
            // An unclosed quote or bracket raises "invalid string", even when the bracket is the
            // last character ("a = [").
            foreach (string texte in new[] { "'abc", "\"abc", "[abc", "a = [" })
            {
                // Assert.Throws<Exception> needs the exact type Exception, so the scanner must
                // throw the base class here, not a subclass.
                Assert.Equal("invalid string", Assert.Throws<Exception>(() => Jetons(texte)).Message);
            }
            Assert.Equal("invalid date", Assert.Throws<Exception>(() => Jetons("#2020-01")).Message);
            // A digit is required after the dot ("1."), after the exponent letter ("1e") and after
            // the exponent sign ("1e+x").
            foreach (string texte in new[] { "1.", "1e", "1e+x" })
            {
                Assert.Equal("digit expected", Assert.Throws<Exception>(() => Jetons(texte)).Message);
            }
        }
    }
}
