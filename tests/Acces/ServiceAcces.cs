/*
 * Test helper that seeds the database with shows, representations, tickets and control points, and
 * copies the built service into a temporary folder with its own configuration file. It then starts
 * the service with mono while listening on the port the service connects to for its turnstile
 * link. Frames the service sends are read on a background thread, parsed into key/value
 * dictionaries and queued per turnstile address, and Trame takes them off one at a time with a
 * timeout. Evenement, Billet and Ecrire write frames the way a turnstile would. Arreter closes the
 * link, the listener and the service's standard input, and Dispose kills the process if that stop
 * fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Backend.Tests.Apps4;
using Xunit;

namespace Backend.Tests.Acces
{
    /// <summary>
    /// Le service Acces (Service.Acces) lancé dans un dossier temporaire sur la base des tests, relié au
    /// serveur GCM que joue ce fixture sur 127.0.0.1:19004 ; points de contrôle 500 à 599 aux adresses 127.0.5.n.
    /// </summary>
    public sealed class ServiceAcces : IDisposable
    {
        /// <summary>
        /// Public so that tests can check the files the service writes next to its executable.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "acces-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener _Gcm = new TcpListener(IPAddress.Loopback, 19004);
        /// <summary>
        /// One blocking queue per szIPAdr value. GetOrAdd lets either the reader thread or a
        /// waiting test create a queue first without losing frames.
        /// </summary>
        private readonly ConcurrentDictionary<string, BlockingCollection<Dictionary<string, string>>> _Trames = new ConcurrentDictionary<string, BlockingCollection<Dictionary<string, string>>>();
        /// <summary>
        /// Appended from the process output event and read by tests on another thread, so both
        /// sides lock it.
        /// </summary>
        private readonly StringBuilder _Sortie = new StringBuilder();
        public readonly Process Service;
        private TcpClient _Lien;
        /// <summary>
        /// Batch counter shared by Evenement calls and incremented with Interlocked, so each
        /// generated dwBatchID is distinct.
        /// </summary>
        private int _Lot;

        public ServiceAcces()
        {
            // Deletes come first so rows left by an earlier run cannot collide with the fixed keys
            // inserted next. Ticket 50000000000000+seq gets representation 50000, plus seq-2 when
            // seq is 3 to 5: seq 4 gives 50002, the finished one. Seats 11 to 13 get group
            // 50000000000000+seq-seq%10, so seq 13 gives 50000000000010, and seats 21 to 23 give
            // 50000000000020.
            foreach (string sql in new[] {
                "DELETE FROM Acces WHERE ClePointControl BETWEEN 500 AND 599", "DELETE FROM Billet WHERE CodeBarre LIKE '500000000000%'",
                "DELETE FROM PointControleManifestation WHERE ClePointControl BETWEEN 500 AND 599", "DELETE FROM PointControle WHERE ClePointControl BETWEEN 500 AND 599",
                "DELETE FROM Tarif WHERE IdTarif = 500000", "DELETE FROM Representation WHERE CleNorverex BETWEEN 50000 AND 50003", "DELETE FROM Manifestation WHERE IdManifestation IN (500, 501)",
                "INSERT INTO Manifestation VALUES (500, 'Concert'), (501, 'Autre')",
                "INSERT INTO Representation VALUES (50000, 500, 'En cours', NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 4 HOUR, 1), (50001, 501, 'Autre porte', NOW(), NOW() + INTERVAL 4 HOUR, 1),"
                    + " (50002, 500, 'Finie', NOW() - INTERVAL 5 HOUR, NOW() - INTERVAL 1 HOUR, 1), (50003, 500, 'A venir', NOW() + INTERVAL 1 HOUR, NOW() + INTERVAL 5 HOUR, 1)",
                "INSERT INTO Tarif VALUES (500000, 50000, 'Plein')",
                // tourniquet 127.0.5.n : 11 groupe en ouverture unique, 12 côté sortie ; platine 580, compteur IR 590
                "INSERT INTO PointControle (ClePointControl, Libelle, AdresseIp, Type, Cote, IsEntree, IsSortie, OuvertureUnique, SecondesParPersonne) SELECT 500 + seq, CONCAT('Acces ', 500 + seq),"
                    + " CONCAT('127.0.5.', seq), 1, IF(seq = 12, 'R', 'L'), seq <> 12, seq = 12, seq = 11, 1 FROM seq_1_to_17",
                "INSERT INTO PointControle (ClePointControl, Libelle, AdresseIp, Type, Data) VALUES (580, 'Platine', '127.0.5.80', 3, NULL), (590, 'Compteur IR', '127.0.5.90', 4, '1:001')",
                "INSERT INTO PointControleManifestation SELECT ClePointControl, 500 FROM PointControle WHERE ClePointControl BETWEEN 500 AND 599",
                // billets 500000000000nn : 2 annulé, 3 autre porte, 4 séance finie, 5 à venir, 10 et 20 groupes de trois places
                "INSERT INTO Billet (CodeBarre, CleNorverex, IdTarif, Agent, Annule, CodeBarreGroupe, ModifieLe) SELECT 50000000000000 + seq, 50000 + IF(seq BETWEEN 3 AND 5, seq - 2, 0), 500000, 'G',"
                    + " seq = 2, IF(seq IN (11, 12, 13, 21, 22, 23), 50000000000000 + seq - seq % 10, NULL), NOW() - INTERVAL 1 HOUR FROM seq_1_to_41" })
            {
                // Control point 500+seq sits at 127.0.5.seq, so turnstile n in the tests has key
                // 500+n: n = 12 gives point 512, on side R and exit only, and n = 11 is the
                // single-opening one.
                Donnees.Scalar(sql);
            }

            Directory.CreateDirectory(Dossier);
            // The relative path climbs from the test output folder to the service's Debug net48
            // build, so that project must be built first. Copying every file lets the service run
            // in its own folder.
            foreach (string fichier in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Service.Acces/bin/Debug/net48")))
            {
                File.Copy(fichier, Path.Combine(Dossier, Path.GetFileName(fichier)));
            }
            Comptages(15, 4);
            // remplacés : Bienvenue (deux lignes), porte erronée (deux lignes, écrites sous Windows), plus d'entrée
            File.WriteAllText(Path.Combine(Dossier, "Service.Acces.exe.config"), "<configuration><appSettings>"
                + "<add key='AccesChaineConnectionNorvatro' value=\"" + Donnees.ConnectionString + "Option=2;InitStmt=SET sql_mode='MSSQL';\" />"
                + "<add key='AccesUseGCM' value='true' /><add key='AccesIntervalTimer' value='500' /><add key='RecordTrace' value='true' /><add key='Ax500TimeRed' value='100' />"
                + "<add key='AccesTraductionsCodesMessage' value='1¤Bienvenue&#10;au concert' />"
                + "<add key='AccesTraductionsCodesErreur' value='16¤Mauvaise porte&#13;&#10;voir l&apos;accueil|4¤Déjà entré' /></appSettings></configuration>");

            // ReuseAddress must be set before Start so that each new instance can bind port 19004
            // again right after a previous one released it.
            _Gcm.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Gcm.Start();
            // Output is redirected to fill Sortie. Input is redirected because closing it is what
            // makes the service's read loop end.
            ProcessStartInfo demarrage = new ProcessStartInfo("mono", "Service.Acces.exe")
            {
                WorkingDirectory = Dossier, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // Points the service at the file that Comptages rewrites, which is how the infrared
            // counter test feeds it new counts.
            demarrage.EnvironmentVariables["QFLCOMFTP_COMPTAGES"] = Path.Combine(Dossier, "comptages.txt");
            Service = Process.Start(demarrage);
            // The handler is attached before BeginOutputReadLine so no line is missed. At end of
            // stream e.Data is null, and AppendLine then adds an empty line.
            Service.OutputDataReceived += (o, e) => { lock (_Sortie) _Sortie.AppendLine(e.Data); };
            Service.BeginOutputReadLine();
            // The service connects on start-up; a minute is allowed for mono to load it and
            // connect.
            var lien = _Gcm.AcceptTcpClientAsync();
            Assert.True(lien.Wait(60000), "pas de lien GCM");
            _Lien = lien.Result;
            // Reading starts only once the link exists, and as a background thread it cannot keep
            // the test process alive.
            new Thread(Lire) { IsBackground = true }.Start();
        }

        public string Sortie
        {
            get { lock (_Sortie) return _Sortie.ToString(); }
        }

        /// <summary>Comptes du compteur IR 127.0.5.90 depuis son démarrage (stand-in de QfLComFTP.dll).</summary>
        public void Comptages(int pEntrees, int pSorties)
        {
            // One line: the counter's address, entries, exits, then 0, ending in \n.
            File.WriteAllText(Path.Combine(Dossier, "comptages.txt"), string.Format("127.0.5.90 {0} {1} 0\n", pEntrees, pSorties));
        }

        /// <summary>Trames du service (clé=valeur;… ESC ETX CR LF), rangées par tourniquet.</summary>
        private void Lire()
        {
            StringBuilder trame = new StringBuilder();
            try
            {
                // Reads byte by byte until the peer closes and ReadByte returns -1. Casting a byte
                // to char gives the code point of the same value, as Latin-1 does.
                for (int octet; (octet = _Lien.GetStream().ReadByte()) >= 0; )
                {
                    if (octet != 3)
                    {
                        trame.Append((char)octet);
                        continue;
                    }
                    var valeurs = trame.ToString().Trim('\r', '\n', '\x1b').Split(';').Select(c => c.Split(new[] { '=' }, 2)).ToDictionary(c => c[0], c => c[1]);
                    trame.Length = 0;
                    // Queued under szIPAdr, so Trame(n) sees only frames for 127.0.5.n, in arrival
                    // order.
                    _Trames.GetOrAdd(valeurs["szIPAdr"], ip => new BlockingCollection<Dictionary<string, string>>()).Add(valeurs);
                }
            }
            catch (Exception)
            {
                // lien fermé par Arreter
            }
        }

        /// <summary>Le serveur GCM ferme le lien ; rend quand le service s'est reconnecté (son minuteur passe toutes les 10 s).</summary>
        public void Couper()
        {
            // Closing this end drops the link for the service, and the old reader thread leaves
            // through its catch.
            _Lien.Close();
            var lien = _Gcm.AcceptTcpClientAsync();
            // The 30 s wait covers the service's reconnect timer.
            Assert.True(lien.Wait(30000), "pas de reconnexion GCM");
            _Lien = lien.Result;
            new Thread(Lire) { IsBackground = true }.Start();
        }

        /// <summary>Trame suivante du tourniquet 127.0.5.n.</summary>
        public Dictionary<string, string> Trame(int n)
        {
            Dictionary<string, string> trame;
            // Waits up to 10 s. Frames already queued for that turnstile, including any a previous
            // test left untaken, come out first.
            Assert.True(_Trames.GetOrAdd("127.0.5." + n, ip => new BlockingCollection<Dictionary<string, string>>()).TryTake(out trame, 10000), "pas de trame");
            return trame;
        }

        public void Ecrire(string pTrames)
        {
            // Each char becomes one byte by truncation, so only characters up to U+00FF are sent
            // unchanged.
            byte[] octets = pTrames.Select(c => (byte)c).ToArray();
            _Lien.GetStream().Write(octets, 0, octets.Length);
        }

        /// <summary>Evénement du tourniquet 127.0.5.n (lecteur 1 côté L, 2 côté R) ; rend son numéro de lot.</summary>
        public string Evenement(int n, string pCote, int pType, string pCodeBarre = "", string pMode = "E", string pLot = null)
        {
            // A batch id supplied by the caller can repeat an earlier one, which the offline
            // acknowledgement test relies on.
            pLot = pLot ?? Interlocked.Increment(ref _Lot).ToString();
            // n fills both nEntry and the last byte of szIPAdr. nReader is 2 on side R and 1
            // otherwise. wDataNumb is the barcode length, 14 for "50000000000001".
            Ecrire(string.Format("\x02nMsgCnt=1;dwBatchID={0};nSide={1};nReader={2};nEntry={3};cMode={4};nEventType={5};szIPAdr=127.0.5.{3};szOEMData={6};wDataNumb={7}\x03",
                pLot, pCote, pCote == "R" ? 2 : 1, n, pMode, pType, pCodeBarre, pCodeBarre.Length));
            return pLot;
        }

        /// <summary>Lecture d'un billet : « En vérification... », puis la réponse (ouverture ou refus).</summary>
        public Dictionary<string, string> Billet(int n, string pCote, string pCodeBarre)
        {
            // The first frame back is the checking display. Asserting it first ensures that the
            // frame returned is the decision itself.
            Evenement(n, pCote, 1, pCodeBarre);
            Assert.Equal("En vérification...", Trame(n)["szDisplayTxt2"]);
            return Trame(n);
        }

        public static void Attendre(Func<bool> pCondition)
        {
            // Polls at most 100 times at 100 ms, about ten seconds. The final check runs again, so
            // a condition that became true during the last sleep still passes.
            for (int i = 0; i < 100 && !pCondition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(pCondition());
        }

        /// <summary>Arrêt comme par scripts/acces.sh : le serveur GCM ferme le lien, puis l'entrée du service ; rend s'il s'est arrêté.</summary>
        public bool Arreter()
        {
            // The link and the listener close before standard input, so the reader thread ends and
            // no reconnection can be accepted while the service shuts down.
            _Lien.Close();
            _Gcm.Stop();
            Service.StandardInput.Close();
            // Returns false if the process has not exited after 30 s, and Dispose then kills it.
            return Service.WaitForExit(30000);
        }

        public void Dispose()
        {
            // Arreter is skipped when a test has already stopped the service.
            if (!Service.HasExited && !Arreter())
            {
                Service.Kill();
            }
            Directory.Delete(Dossier, true);
        }
    }
}
