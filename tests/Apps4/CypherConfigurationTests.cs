/*
 * Exercises CypherConfiguration, the per-device state built from a query string. The constructor
 * decodes options, UpdateConfiguration applies later requests page by page, FlushNeeded decides
 * whether a dump must start with an erase block, and UpdateMinMaxDate slides the date window of
 * incremental dumps. Each test builds its input through Parametres, so no HTTP or database is
 * involved. Several tests chain calls on one instance because later assertions depend on state
 * left by earlier calls.
 */
using System;
using System.Collections.Generic;
using Common;
using Norvatro.Norverex.Apps4.Core.Common;
using Xunit;

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Décodage des paramètres d'une platine et logique delta / effacement entre deux dumps.
    /// </summary>
    public class CypherConfigurationTests
    {
        /// <summary>
        /// Splits on '&amp;' then on '='. The value is the text between the first and second '=',
        /// so "ba=" gives an empty string. A later duplicate key overwrites the earlier one, and a
        /// pair without '=' throws IndexOutOfRangeException.
        /// </summary>
        private static Dictionary<string, string> Parametres(string pQuery)
        {
            Dictionary<string, string> parametres = new Dictionary<string, string>();
            foreach (string paire in pQuery.Split('&'))
            {
                parametres[paire.Split('=')[0]] = paire.Split('=')[1];
            }
            return parametres;
        }

        [Fact]
        public void Creation_DecodeLesOptionsDeLaPlatine()
        {
            // Every option is set here: "pa=51" selects page P51, on that page "id=7" goes to
            // CleNorverex, and the "da" value is kept as DeltaDate.
            CypherConfiguration cypher = new CypherConfiguration(Parametres("se=PDA1&pa=51&id=7&na=1&pl=1&li=1&jo=1&ba=1&da=20261210120000"));

            Assert.Equal("PDA1", cypher.Id);
            Assert.Equal(PAGES_NORVEREX_ENUM.P51, cypher.CurrentPage);
            Assert.Equal(7, cypher.CleNorverex);
            Assert.True(cypher.UseName && cypher.UseFirstName && cypher.UsePlacement && cypher.UseListing && cypher.BilletDuJour && cypher.Full);
            Assert.Equal("20261210120000", cypher.DeltaDate);
            Assert.Equal("1", cypher.Delta);

            // UseName accepts a value other than 1, but "pl=5" leaves UsePlacement off. Without
            // "ba", Full stays false.
            cypher = new CypherConfiguration(Parametres("se=PDA2&na=2&pl=5"));
            Assert.True(cypher.UseName);
            Assert.False(cypher.UseFirstName || cypher.UsePlacement || cypher.Full);
        }

        [Fact]
        public void MiseAJour_IdSelonLaPage_PageInconnueGardeLaPrecedente()
        {
            CypherConfiguration cypher = new CypherConfiguration(Parametres("se=PDA1&pa=11"));

            // On page 41 the id is stored as OidManifestation.
            cypher.UpdateConfiguration(Parametres("pa=41&id=12"));
            Assert.Equal("12", cypher.OidManifestation);

            // On page 51 with "jo=2" the id also goes to OidManifestation and RepresentationDuJour
            // turns on, while CleNorverex stays 0.
            cypher.UpdateConfiguration(Parametres("pa=51&jo=2&id=13"));
            Assert.Equal("13", cypher.OidManifestation);
            Assert.True(cypher.RepresentationDuJour);
            Assert.Equal(0, cypher.CleNorverex);

            // Page 99 is unknown, so CurrentPage keeps P51 from the previous update, yet cb and da
            // are still read; da lands in Date, not DeltaDate.
            cypher.UpdateConfiguration(Parametres("pa=99&cb=ABC&da=20261210120000"));
            Assert.Equal(PAGES_NORVEREX_ENUM.P51, cypher.CurrentPage);
            Assert.Equal("ABC", cypher.CodeBarre);
            Assert.Equal("20261210120000", cypher.Date);
            // An empty ba value turns Full back off.
            cypher.UpdateConfiguration(Parametres("pa=51&ba="));
            Assert.False(cypher.Full);
        }

        [Fact]
        public void MiseAJour_UneListeDeCompostagesRenvoyeeNEstPasRefaite()
        {
            CypherConfiguration cypher = new CypherConfiguration(Parametres("se=PDA1&pa=61"));

            // The first compostage list sets DoComposatage. Sending the identical list again
            // clears it, so a resend is not recorded twice.
            cypher.UpdateConfiguration(Parametres("pa=61&cl=A"));
            Assert.True(cypher.DoComposatage);
            cypher.UpdateConfiguration(Parametres("pa=61&cl=A"));
            Assert.False(cypher.DoComposatage);
        }

        [Fact]
        public void Effacement_AuPremierDumpQuandLesRepresentationsChangentEtApresReset()
        {
            // A fresh instance has no SendingDeltaDate, so the first dump needs an erase even
            // though a representation list is present.
            CypherConfiguration cypher = new CypherConfiguration();
            cypher.ListeSeancesOids = new List<string> { "1", "2" };
            Assert.True(cypher.FlushNeeded());

            // Once a delta date has been sent and the representation list is unchanged, no erase
            // is needed.
            cypher.SendingDeltaDate = "20261210120000";
            cypher.ListeSeancesOids = new List<string> { "1", "2" };
            Assert.False(cypher.FlushNeeded());

            // Changing one OID ("2" to "3") forces an erase.
            cypher.ListeSeancesOids = new List<string> { "1", "3" };
            Assert.True(cypher.FlushNeeded());

            // Reset returns the instance to the first-dump state.
            cypher.Reset();
            Assert.True(cypher.FlushNeeded());
        }

        [Fact]
        public void Periode_AvanceSiLaPlatineAccuseLeDernierDump_SinonRepart()
        {
            DateTime t1 = new DateTime(2026, 12, 10, 12, 0, 0), t2 = t1.AddMinutes(1), t3 = t2.AddMinutes(1);
            CypherConfiguration cypher = new CypherConfiguration { Full = true, MinDate = CypherConfiguration.MinDateTime, MaxDate = t1 };
            cypher.SendingDeltaDate = cypher.DeltaDate = "20261210120000";

            // The device echoes the last sent delta date, so DeltaDate equals SendingDeltaDate and
            // Full is on. The window moves forward: MinDate takes the old MaxDate t1 and MaxDate
            // becomes t2.
            cypher.UpdateMinMaxDate(t2);
            Assert.Equal(t1, cypher.MinDate);
            Assert.Equal(t2, cypher.MaxDate);

            // la platine renvoie une autre date : le dernier dump n'a pas été reçu, on repart du début du précédent
            cypher.DeltaDate = "20261210115900";
            // On a mismatched echo MinDate falls back to MinDateTime, while MaxDate still advances
            // to t3.
            cypher.UpdateMinMaxDate(t3);
            Assert.Equal(CypherConfiguration.MinDateTime, cypher.MinDate);
            Assert.Equal(t3, cypher.MaxDate);

            // With Full off, MinDate is left at t1 despite the mismatched echo.
            cypher.Full = false;
            cypher.MinDate = t1;
            cypher.UpdateMinMaxDate(t3);
            Assert.Equal(t1, cypher.MinDate);
        }
    }
}
