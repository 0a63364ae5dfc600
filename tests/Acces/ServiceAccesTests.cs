/*
 * Drives the running access service through one shared helper instance for the whole class. Each
 * test uses its own turnstile address, so frames queued for one test never reach another. The
 * tests cover accepted and refused ticket reads with their display texts, group tickets, exit
 * passages, forced passages and offline batches, the infrared counter, reconnection, frame traces
 * and per-turnstile logs. Database effects are checked with direct SQL. Since the service stays up
 * across tests, entry counts and used tickets carry over between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Backend.Tests.Apps4;
using Norvatro.Acces.Managers;
using Xunit;

namespace Backend.Tests.Acces
{
    /// <summary>
    /// Le service Acces et son tourniquet AX500 (serveur GCM joué par le fixture), son compteur IR, ses traces et journaux.
    /// </summary>
    public class ServiceAccesTests : IClassFixture<ServiceAcces>
    {
        private readonly ServiceAcces _Service;

        public ServiceAccesTests(ServiceAcces pService)
        {
            _Service = pService;
        }

        /// <summary>
        /// Convert.ToInt64 accepts whichever integer type the driver returns for COUNT or a column
        /// value.
        /// </summary>
        private static long Nombre(string pSql)
        {
            return Convert.ToInt64(Donnees.Scalar(pSql));
        }

        private static string Delta()
        {
            // The page body is decoded as ASCII before the tests search it for codes and labels.
            return Encoding.ASCII.GetString(Donnees.Site.GetByteArrayAsync("Index.aspx?pa=51&se=ACCES580&ba=1&fakeIp=127.0.5.80").Result);
        }

        [Fact]
        public void BilletValide_AutoriseEnregistreEtVuDansLeDeltaDesPlatines_PuisRefuseALaRelecture()
        {
            // A first request is made before the entry, with a wait of over a second on each side,
            // so the entry falls between the two delta requests.
            Delta();
            System.Threading.Thread.Sleep(1100);

            // Ticket 1 belongs to representation 50000, running from an hour ago to four hours
            // ahead, so it is accepted.
            var reponse = _Service.Billet(1, "L", "50000000000001");
            Assert.Equal(new[] { "1", "Passage autorisé", "1" }, new[] { reponse["nTSOperation"], reponse["szDisplayTxt2"], reponse["ucLightGreen"] });
            // Event 40 is the passage in. It is acknowledged, then followed by the configured
            // welcome text, and only then are the Acces row and NbEntrees checked.
            _Service.Evenement(1, "L", 40);
            Assert.Equal("1", _Service.Trame(1)["nAck"]);
            var bienvenue = _Service.Trame(1);
            Assert.Equal(new[] { "Bienvenue", "au concert" }, new[] { bienvenue["szDisplayTxt2"], bienvenue["szDisplayTxt3"] });
            Assert.Equal(1, Nombre("SELECT COUNT(*) FROM Acces WHERE ClePointControl = 501 AND CodeBarre = '50000000000001' AND CleNorverex = 50000"));
            Assert.Equal(1, Nombre("SELECT NbEntrees FROM PointControle WHERE ClePointControl = 501"));

            System.Threading.Thread.Sleep(1100);
            string delta = Delta();
            Assert.Contains("50000000000001", delta);
            Assert.Contains("ACCES 501", delta);

            // A second read of the same ticket is refused with the configured replacement text for
            // code 4.
            reponse = _Service.Billet(1, "L", "50000000000001");
            Assert.Equal(new[] { "0", "Déjà entré", "1" }, new[] { reponse["nTSOperation"], reponse["szDisplayTxt2"], reponse["ucLightRed"] });
        }

        [Theory]
        [InlineData(2, "50009999999999", "Erreur code barre", "")]
        [InlineData(3, "50000000000002", "Erreur code barre", "")]
        [InlineData(4, "50000000000003", "Mauvaise porte", "voir l'accueil")]
        [InlineData(5, "50000000000004", "Billet périmé", "")]
        [InlineData(6, "50000000000005", "Horaire invalide", "")]
        [InlineData(99, "50000000000001", "Point de control inconnu", "")]
        public void BilletInconnuAnnuleAutrePorteHorsHoraireOuPointInconnu_RefuseAvecSonTexte(int n, string pCodeBarre, string pLigne2, string pLigne3)
        {
            var reponse = _Service.Billet(n, "L", pCodeBarre);

            Assert.Equal(new[] { "0", pLigne2, pLigne3 }, new[] { reponse["nTSOperation"], reponse["szDisplayTxt2"], reponse["szDisplayTxt3"] });
            // Even after a refusal, the service sends an acknowledgement for the read.
            Assert.Equal("1", _Service.Trame(n)["nAck"]);
        }

        [Theory]
        [InlineData(10, "5000000000001", "Bienvenue")]
        [InlineData(11, "5000000000002", "Temps de passage écoulé")]
        public void BilletGroupe_OuvrePourSesPlacesEtLesEnregistreToutes(int n, string pGroupe, string pFin)
        {
            // pGroupe+"0" is the group's lead code, 50000000000010 or 50000000000020, and its
            // seats end in 1 to 3. Turnstile 11 is the single-opening one, and its sequence ends
            // with the time-out text instead of the welcome.
            Assert.Equal("1", _Service.Billet(n, "L", pGroupe + "0")["nTSOperation"]);
            for (int i = 0; i < 3; i++)
            {
                // Three passages in, 200 ms apart, one per seat.
                _Service.Evenement(n, "L", 40);
                System.Threading.Thread.Sleep(200);
            }

            // Frames are discarded until the expected closing text arrives. Trame fails after 10 s
            // without a frame, so this loop cannot spin forever.
            while (!_Service.Trame(n).Contains(new KeyValuePair<string, string>("szDisplayTxt2", pFin)))
            {
            }
            Assert.Equal(3, Nombre("SELECT COUNT(*) FROM Acces WHERE CodeBarre IN ('" + pGroupe + "1', '" + pGroupe + "2', '" + pGroupe + "3')"));
            // NbEntrees counts all three seats at point 510 or 511.
            Assert.Equal(3, Nombre("SELECT NbEntrees FROM PointControle WHERE ClePointControl = " + (500 + n)));
        }

        [Fact]
        public void PassageEnSortie_CompteAuPointDeSortieSansAcces()
        {
            // Turnstile 12 is the exit-only point on side R, and event 41 is the passage out.
            Assert.Equal("1", _Service.Billet(12, "R", "50000000000030")["nTSOperation"]);
            _Service.Evenement(12, "R", 41);

            Assert.Equal("1", _Service.Trame(12)["nAck"]);
            Assert.Equal(1, Nombre("SELECT NbSorties FROM PointControle WHERE ClePointControl = 512"));
            // The exit is counted, but no Acces row is written for the ticket.
            Assert.Equal(0, Nombre("SELECT COUNT(*) FROM Acces WHERE CodeBarre = '50000000000030'"));
        }

        [Fact]
        public void PassagesForcesEtLotHorsLigne_AcquittesEtLeLotLibereLeLecteur()
        {
            foreach (string cote in new[] { "L", "R" })
            {
                // The forced passage in (9) on L and out (10) on R are each acknowledged in mode
                // A, on the same side.
                _Service.Evenement(13, cote, cote == "L" ? 9 : 10);
                var acquit = _Service.Trame(13);
                Assert.Equal(new[] { "A", "1", cote }, new[] { acquit["cMode"], acquit["nAck"], acquit["nSide"] });
            }

            string lot = _Service.Evenement(13, "L", 1, "50000000000040");
            // Drops the checking display frame.
            _Service.Trame(13);
            Assert.Equal("1", _Service.Trame(13)["nTSOperation"]);
            // The offline event reuses the read's batch id, and the acknowledgement echoes it. A
            // following ticket on the same reader is then accepted.
            _Service.Evenement(13, "L", 101, "", "A", lot);
            var lotAcquitte = _Service.Trame(13);
            Assert.Equal(new[] { "A", "1", lot }, new[] { lotAcquitte["cMode"], lotAcquitte["nAck"], lotAcquitte["dwBatchID"] });
            Assert.Equal("1", _Service.Billet(13, "L", "50000000000041")["nTSOperation"]);
        }

        [Fact]
        public void CompteurIR_ComptagesPoussesAuPointDeControle_EcartsPuisRemiseAZero()
        {
            // Data holds the configured "1:001", then :0, then the entries and exits last read
            // from the counter, e.g. "1:001:0:15:4".
            Func<string> etat = () => Donnees.Scalar("SELECT CONCAT(NbEntrees, '/', NbSorties, ' ', Data) FROM PointControle WHERE ClePointControl = 590").ToString();
            ServiceAcces.Attendre(() => etat() == "15/4 1:001:0:15:4");

            _Service.Comptages(20, 6);
            ServiceAcces.Attendre(() => etat() == "20/6 1:001:0:20:6");
            // le compteur redémarré : ses comptes repartent de ceux qu'il donne
            _Service.Comptages(3, 1);
            // The restarted counter gives 3/1, lower than 20/6. The totals stay at 20/6 and only
            // the raw values in Data change.
            ServiceAcces.Attendre(() => etat() == "20/6 1:001:0:3:1");
            _Service.Comptages(5, 2);
            // The next reading, 5/2, adds its difference from 3/1: 20+2 = 22 entries and 6+1 = 7
            // exits.
            ServiceAcces.Attendre(() => etat() == "22/7 1:001:0:5:2");
        }

        [Fact]
        public void LienGCMFermeParLeServeur_ServiceReconnecteEtLitLesTramesSuivantes()
        {
            // Couper returns only once the service has reconnected, so the read below travels over
            // the new link.
            _Service.Couper();

            Assert.Equal("1", _Service.Billet(15, "L", "50000000000015")["nTSOperation"]);
        }

        [Fact]
        public void Trames_EnregistreesDansLeDossierDuService()
        {
            // An event type expected only in the day's trace file.
            _Service.Evenement(16, "L", 77);

            // The trace file name carries the current date as yyyyMMdd.
            string fichier = Path.Combine(_Service.Dossier, string.Format("tramesGCM_{0:yyyyMMdd}.txt", DateTime.Now));
            ServiceAcces.Attendre(() => File.Exists(fichier) && File.ReadAllText(fichier).Contains("nEventType=77;szIPAdr=127.0.5.16;"));
        }

        [Fact]
        public void Journaux_EcritsParTourniquetEtParCategorie()
        {
            // Ticks give a payload unique to this run, so the lines found in the logs come from
            // this test.
            string marque = DateTime.Now.Ticks.ToString();
            _Service.Evenement(17, "L", 78, marque);

            // Log names combine category, turnstile address and day, and the exception log differs
            // only by category.
            string debug = Path.Combine(LoggerAccesManagerAX500.Current.Folder, string.Format("AccesManagerAX500_Debug_127.0.5.17_{0:yyyyMMdd}.log", DateTime.Now));
            string exception = debug.Replace("_Debug_", "_Exception_");
            ServiceAcces.Attendre(() => File.Exists(exception) && File.ReadAllText(exception).Contains("Erreur identification evenement : 78"));
            Assert.Contains("szOEMData=" + marque, File.ReadAllText(debug));
        }

        [Fact]
        public void Trames_LuesEntreSTXEtETX_SansLotIgnoreesBruitSaute()
        {
            // One write holding leading noise, a frame without nMsgCnt or dwBatchID, and two
            // frames with batches 7 and 8 whose keys come in different orders.
            _Service.Ecrire("\r\n\x1b\x02nEventType=1;cMode=E;nSide=L;nReader=1;nEntry=14;szIPAdr=127.0.5.14;szOEMData=50000000000001\x03"
                + "\x02nMsgCnt=1;dwBatchID=7;nSide=L;nReader=1;nEntry=14;cMode=E;nEventType=9;szIPAdr=127.0.5.14\x03\x02szIPAdr=127.0.5.14;nEventType=10;cMode=E;dwBatchID=8\x03");

            // Only the two frames with a batch are acknowledged, each with its own batch id; the
            // frame without one produces nothing.
            Assert.Equal(new[] { "7", "8" }, new[] { _Service.Trame(14), _Service.Trame(14) }.Select(t => t["nAck"] == "1" ? t["dwBatchID"] : null));
        }
    }
}
