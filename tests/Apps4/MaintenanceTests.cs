/*
 * Tests of the maintenance tools. Maintenance.aspx and TestActions.aspx are driven over HTTP
 * through Donnees.Poster, which resubmits each page's hidden fields, while MaintenanceControleur
 * and the WSAcces proxy run inside the test process. Acces counts only rows of check point 70,
 * seeded by MaintenanceDesTables, so the purge and clear checks ignore other tests' rows.
 */
using System;
using System.Net.Http;
using System.Web;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.Maintenance;
using Norvatro.Norverex.Apps4.Core.WsAccesNorvatro;
using Norvatro.Norverex.DataProvider;
using Xunit;

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Maintenance.aspx et TestActions.aspx sur le site démarré ; MaintenanceControleur dans le processus des tests.
    /// </summary>
    public class MaintenanceTests
    {
        private static string Page(HttpResponseMessage pReponse)
        {
            return pReponse.Content.ReadAsStringAsync().Result;
        }

        private static long Acces(string pCondition)
        {
            // pCondition is spliced into the SQL text as is.
            return Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM Acces WHERE ClePointControl = 70 AND " + pCondition));
        }

        [Fact]
        public void TestsDeLaBaseEtDuWebService_OKSurLeSite()
        {
            // Button1 and Button2 each post "Test", and the label reads OK when the check passes.
            Assert.Contains("<span id=\"LblRetourTest\">OK</span>", Page(Donnees.Poster("Maintenance.aspx", "Button1", "Test")));
            Assert.Contains("<span id=\"LblRetourTest\">OK</span>", Page(Donnees.Poster("Maintenance.aspx", "Button2", "Test")));
        }

        [Fact]
        public void TestDuWebService_KOAvecLErreurQuandIlNeRepondPas()
        {
            // le contrôleur garde son proxy dans le cache : ici, à un port où rien n'écoute
            HttpRuntime.Cache[HttpCacheConstantes.WebServiceAcces_Per_Cypher_KEY] = new WSAcces { Url = "http://127.0.0.1:1/ws/wsacces.asmx" };
            // Built after the cache entry is set, so it picks up the proxy on the dead port.
            MaintenanceControleur controleur = new MaintenanceControleur();

            // The failure returns false without throwing and leaves a message in LastError.
            Assert.False(controleur.TestConnectionWs());
            Assert.False(string.IsNullOrEmpty(controleur.LastError));
        }

        [Fact]
        public void StandInDuWebService_ControleLeBilletDeLaBase()
        {
            Donnees.PointControle(71);
            using (WSAcces webService = new WSAcces())
            {
                // Points the proxy at the site's own ws/wsacces.asmx, which answers from the test
                // database.
                webService.Url = new Uri(Donnees.Site.BaseAddress, "ws/wsacces.asmx").ToString();

                // The seeded barcode of point 71, checked at the current time, is valid and
                // carries the holder's name.
                AdhesionInfos infos = webService.ControleAcces(Donnees.CodeBarre(71), Donnees.Ip(71), DateTime.Now);

                Assert.Equal("BILLET VALIDE", infos.Message);
                Assert.Equal("Dupont", infos.Nom);
                Assert.Equal("BILLET INCONNU", webService.ControleAcces("0", Donnees.Ip(71), DateTime.Now).Message);
            }
        }

        [Fact]
        public void MaintenanceDesTables_RepriseVidageEtPurge()
        {
            Donnees.PointControle(70);
            // Access B is on a representation that ended two days ago. Access A is on the current
            // representation 7000 and was modified a day ago.
            Donnees.Scalar("INSERT INTO Representation VALUES (7001, 70, 'Passée', NOW() - INTERVAL 3 DAY, NOW() - INTERVAL 2 DAY, 1)");
            Donnees.Scalar("INSERT INTO Acces (ClePointControl, CodeBarre, CleNorverex, DateAcces, ModifieLe) VALUES"
                + " (70, 'A', 7000, NOW(), NOW() - INTERVAL 1 DAY), (70, 'B', 7001, NOW() - INTERVAL 2 DAY, NOW() - INTERVAL 2 DAY)");

            // The LabelError text is empty after the reprise. Afterwards every access of point 70,
            // A and B alike, has a ModifieLe within the last hour.
            Assert.Equal("", Page(Donnees.Poster("Maintenance.aspx", "CheckBoxReprise", "on", "btMaintenance", "Lancer")).Split(new[] { "<span id=\"LabelError\">" }, StringSplitOptions.None)[1].Split('<')[0]);
            Assert.Equal(0, Acces("ModifieLe < NOW() - INTERVAL 1 HOUR"));

            // The purge removes B, whose representation is over, and keeps A.
            Donnees.Poster("Maintenance.aspx", "CheckBoxPurge", "on", "btMaintenance", "Lancer");
            Assert.Equal(0, Acces("CodeBarre = 'B'"));
            Assert.Equal(1, Acces("CodeBarre = 'A'"));

            // The clear leaves no access for point 70.
            Donnees.Poster("Maintenance.aspx", "CheckBoxClear", "on", "btMaintenance", "Lancer");
            Assert.Equal(0, Acces("1 = 1"));
        }

        [Fact]
        public void ReconstructionDesIndex()
        {
            // RebuildIndex goes through DataProviderFactory, which is first initialised on the
            // test database.
            DataProviderFactory.Initialise(Donnees.ConnectionString, DataBaseType.MySql);

            Assert.True(new MaintenanceControleur().RebuildIndex());
        }

        [Fact]
        public void TestActions_ChaqueBoutonMeneAIndexAvecSesChamps()
        {
            // With no field typed, the P11 button redirects using the default se and fakeIp
            // values.
            Assert.EndsWith("/Index.aspx?pa=11&se=127.0.0.1&fakeIp=127.0.0.1", Donnees.Poster("TestActions.aspx", "btnActionDate", "P11").Headers.Location.ToString());
            // l'adresse tapée dans la page (pré-remplie du réglage fakeIp) part telle quelle
            Assert.EndsWith("/Index.aspx?pa=51&se=PDA1&fakeIp=10.0.34.1&dt=1&id=42",
                Donnees.Poster("TestActions.aspx", "txtSe", "PDA1", "txtFakeIp", "10.0.34.1", "txtId", "42", "btnActionDelta", "P51").Headers.Location.ToString());
            // Page 63's fields carry their own _63 suffix. The cl value joins the date, the
            // barcode, ':' and the id.
            Assert.EndsWith("&dt=1&da=20261210120000&ba=1&id=42&cl=2026121012000012345678901234:42&fakeIp=10.0.34.2",
                Donnees.Poster("TestActions.aspx", "txtDa_63", "20261210120000", "txtBa_63", "1", "txtId_63", "42", "txtCodebarre_63", "12345678901234", "txtFakeIp_63", "10.0.34.2", "btnActionCompostage", "P63").Headers.Location.ToString());
        }

        [Fact]
        public void TestActions_AlerteQuandLeDeltaManqueDUnChamp()
        {
            // With an empty txtSe there is no redirect; the page renders an alert script instead.
            HttpResponseMessage reponse = Donnees.Poster("TestActions.aspx", "txtSe", "", "btnActionDelta", "P51");

            Assert.Null(reponse.Headers.Location);
            Assert.Contains("alert('Merci de remplir les paramètres')", Page(reponse));
        }
    }
}
