/*
 * Checks the queries of the Norverex data provider against a MySQL database. The tests cover which
 * performances a control point lists, which tickets a period returns with their new, cancelled and
 * composted flags, and how access lists are recorded and cancelled. The constructor points the
 * provider factory at the test connection string. Each test then works under its own control point
 * key (90, 91 or 92), set up through the Donnees helpers, so the rows it inserts and counts stay
 * apart from those of the other tests.
 */
using System;
using System.Data;
using System.Linq;
using Norvatro.Norverex.DataProvider;
using Xunit;

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Les requêtes du fournisseur de données sur lesquelles reposent les dumps et les compostages.
    /// </summary>
    public class NorverexDataProviderTests
    {
        private readonly NorverexDataProvider _Provider;

        /// <summary>
        /// xUnit builds a new instance for every test, so the factory is initialised and a provider
        /// fetched again before each one. Initialise has to run before GetDataProvider.
        /// </summary>
        public NorverexDataProviderTests()
        {
            DataProviderFactory.Initialise(Donnees.ConnectionString, DataBaseType.MySql);
            _Provider = DataProviderFactory.GetDataProvider();
        }

        [Fact]
        public void Representations_OuvertesDemandeesOuDuJour()
        {
            Donnees.PointControle(90);
            Donnees.Scalar("INSERT INTO Representation VALUES (9001, 90, 'Finie', NOW() - INTERVAL 3 HOUR, NOW() - INTERVAL 1 HOUR, 1),"
                + " (9002, 90, 'Demain', NOW() + INTERVAL 1 DAY, NOW() + INTERVAL 25 HOUR, 1), (9003, 90, 'Maintenant', NOW(), NOW() + INTERVAL 1 HOUR, 1)");

            // With no performance chosen and both flags off, 9001 is left out because it ended an
            // hour ago, while the one tomorrow and the one now are listed. 9000 is not inserted in
            // this test, so the expected list also depends on what PointControle seeds.
            Assert.Equal(new[] { "9000", "9002", "9003" }, _Provider.GetListeSeanceOids(90, 0, false, false));
            // A non-zero performance key narrows the result to that performance alone.
            Assert.Equal(new[] { "9002" }, _Provider.GetListeSeanceOids(90, 9002, false, false));
            Assert.Contains("9003", _Provider.GetListeSeanceOids(90, 0, true, false));
            // With the last flag on, tomorrow's performance 9002 drops out.
            Assert.DoesNotContain("9002", _Provider.GetListeSeanceOids(90, 0, false, true));
            // An address and device type with no matching control point give -1.
            Assert.Equal(-1, _Provider.GetClePointControl("10.0.90.2", "PDA"));
        }

        [Fact]
        public void Billets_NouveauxEtModifiesDansLaPeriode_PuisHistoriqueDesAcces()
        {
            Donnees.PointControle(91);
            Donnees.Billet("00000000091002", 9100, 91000);
            Donnees.Billet("00000000091003", 9100, 91001, 0);
            Donnees.Scalar("UPDATE Billet SET Annule = 1, ModifieLe = NOW() WHERE CodeBarre = '00000000091002'");
            _Provider.CreateAcces(91, DateTime.Now, Donnees.CodeBarre(91), "9100");
            // The period below is built from the database clock rather than the local one, so the
            // update and the access made just above fall inside it.
            DateTime maintenant = _Provider.GetServerDate();

            // The window runs from 30 seconds before to 5 seconds after the server time.
            DataTable billets = _Provider.GetBillets(91, maintenant.AddSeconds(-30), maintenant.AddSeconds(5), false, false, 0, "9100", maintenant.AddSeconds(-30));

            // Each row is reduced to CodeBarre:IsNew:suppression:compostage and the texts are
            // sorted. For example, the cancelled ticket 091002 shows suppression 1, and the ticket
            // accessed through CreateAcces shows compostage 1.
            Assert.Equal(new[] { Donnees.CodeBarre(91) + ":0:0:1", "00000000091002:0:1:0", "00000000091003:1:0:0" },
                billets.Rows.Cast<DataRow>().Select(r => string.Join(":", r["CodeBarre"], r["IsNew"], r["suppression"], r["compostage"])).OrderBy(s => s));
            Assert.Equal(0, Convert.ToInt32(billets.Select("compostage = 1")[0]["NbCompostageRestant"]));
            Assert.IsType<DateTime>(billets.Rows[0]["ModifieLe"]);

            // effacement : tous les billets comme nouveaux, avec leur état de compostage
            billets = _Provider.GetBillets(91, new DateTime(1900, 1, 1), maintenant.AddSeconds(5), false, false, 0, "9100", maintenant.AddSeconds(5));
            Assert.Equal(3, billets.Select("IsNew = 1").Length);
            Assert.Equal(Donnees.CodeBarre(91), billets.Select("compostage = 1 AND compostagelocal = 1")[0]["CodeBarre"]);
        }

        [Fact]
        public void Acces_UneListeRenvoyeeNEstEnregistreeQuUneFois_LAnnulationVautPourLesAccesAnterieurs()
        {
            Donnees.PointControle(92);
            string[] compostage = { "20261210120000", Donnees.CodeBarre(92), "9200" };

            _Provider.CreateMultipleAcces(92, compostage);
            // Sending the same list a second time leaves a single row, so a re-sent compostage is
            // not recorded twice.
            _Provider.CreateMultipleAcces(92, compostage);
            Assert.Equal(1L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM Acces WHERE ClePointControl = 92")));

            // A cancellation stamped earlier than the recorded access leaves it in force; the next
            // call, stamped later, cancels it.
            _Provider.DeleteMultipleAcces(92, new[] { "20261210115900", Donnees.CodeBarre(92), "9200" });
            Assert.Equal(0L, Convert.ToInt64(Donnees.Scalar("SELECT SUM(Annule) FROM Acces WHERE ClePointControl = 92")));
            _Provider.DeleteMultipleAcces(92, new[] { "20261210120100", Donnees.CodeBarre(92), "9200" });
            Assert.Equal(1L, Convert.ToInt64(Donnees.Scalar("SELECT SUM(Annule) FROM Acces WHERE ClePointControl = 92")));
        }
    }
}
