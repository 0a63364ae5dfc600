/*
 * End-to-end tests of the device protocol over HTTP against the running site. Each test seeds its
 * own check point with Donnees.PointControle(n), so tests do not share rows. Text pages are read
 * as strings and checked together with the protocol headers. Dump pages are read as bytes, split
 * into typed blocks by Blocs, then searched with Contient for packed barcodes or ASCII labels.
 * Some tests send several requests in order because the server keeps per-device state between
 * them, such as whether a first dump was already sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Common;
using Norvatro.Norverex.Apps4.Core.Common;
using Xunit;

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Les pages du protocole des platines, par HTTP sur le site démarré.
    /// </summary>
    public class IndexTests
    {
        private static HttpResponseMessage Get(string pQuery)
        {
            // pQuery is appended unescaped and the call blocks on the result.
            return Donnees.Site.GetAsync("Index.aspx?" + pQuery).Result;
        }

        private static string Texte(HttpResponseMessage pReponse)
        {
            return pReponse.Content.ReadAsStringAsync().Result;
        }

        private static string EnTete(HttpResponseMessage pReponse, string pNom)
        {
            IEnumerable<string> valeurs;
            // Single() throws if the header appears twice; the method returns null when it is
            // absent.
            return pReponse.Headers.TryGetValues(pNom, out valeurs) ? valeurs.Single() : null;
        }

        /// <summary>
        /// Blocs (type, contenu) d'un dump : 3 octets de longueur, 1 octet de type, le contenu.
        /// </summary>
        private static List<KeyValuePair<Type_Bloc, byte[]>> Blocs(byte[] pDump)
        {
            List<KeyValuePair<Type_Bloc, byte[]>> blocs = new List<KeyValuePair<Type_Bloc, byte[]>>();
            for (int i = 0; i < pDump.Length; )
            {
                // The length is little-endian over three bytes. For example, bytes 05 00 00 then
                // the type byte give a 5-byte content, and the next block starts 9 bytes later.
                int longueur = pDump[i] + (pDump[i + 1] << 8) + (pDump[i + 2] << 16);
                blocs.Add(new KeyValuePair<Type_Bloc, byte[]>((Type_Bloc)pDump[i + 3], pDump.Skip(i + 4).Take(longueur).ToArray()));
                // A dump cut inside a header makes the next read run past the array and throw.
                i += 4 + longueur;
            }
            return blocs;
        }

        private static bool Contient(byte[] pContenu, byte[] pMotif)
        {
            // Tries every start position. If the pattern is at least two bytes longer than the
            // content, Range gets a negative count and throws.
            return Enumerable.Range(0, pContenu.Length - pMotif.Length + 1).Any(i => pContenu.Skip(i).Take(pMotif.Length).SequenceEqual(pMotif));
        }

        [Fact]
        public void P11_DateDuServeurEtEnTetesDuProtocole_EnClairCommeEnBase64()
        {
            string ip = Donnees.PointControle(11);
            // The same request is base64-encoded into the d parameter with a different se value,
            // so the log check can tell the decoded form was handled.
            string d = Convert.ToBase64String(Encoding.ASCII.GetBytes("pa=11&se=P11B&fakeIp=" + ip));
            foreach (string query in new[] { "pa=11&se=P11&fakeIp=" + ip, "d=" + Uri.EscapeDataString(d) })
            {
                HttpResponseMessage reponse = Get(query);
                string date = Texte(reponse);

                // The body is the server's 14-digit date, so the length header is 14 and the MD5
                // header is computed over that text.
                Assert.Matches("^20[0-9]{12}$", date);
                Assert.Equal(NorverexConstant.Norverex_Error_Header_OK, EnTete(reponse, NorverexConstant.Norverex_Error_Header));
                Assert.Equal("14", EnTete(reponse, NorverexConstant.Norverex_Len_Header));
                Assert.Equal(DumpHelper.GetMD5(date), EnTete(reponse, NorverexConstant.Norverex_MD5_Header));
            }
            // The site log holds the decoded query of the base64 request.
            Assert.Contains("Query Recieved :pa=11&se=P11B&fakeIp=" + ip, System.IO.File.ReadAllText(Donnees.JournalDuSite));
        }

        [Fact]
        public void IpInconnue_ReponseVideSansEnTetes()
        {
            // An address with no seeded check point gets an empty body and no error header.
            HttpResponseMessage reponse = Get("pa=11&se=INCONNUE&fakeIp=10.255.255.1");

            Assert.Equal("", Texte(reponse));
            Assert.Null(EnTete(reponse, NorverexConstant.Norverex_Error_Header));
        }

        [Fact]
        public void P13_NoteLeDernierContactDeLaPlatine()
        {
            string ip = Donnees.PointControle(13);

            Assert.Matches("^20[0-9]{12}$", Texte(Get("pa=13&se=P13&fakeIp=" + ip)));
            // Page 13 stores the se value as IdPlatine and stamps DernierContact on the row
            // matched by address.
            Assert.Equal("P13", Donnees.Scalar("SELECT IdPlatine FROM PointControle WHERE DernierContact IS NOT NULL AND ClePointControl = 13"));
        }

        [Fact]
        public void P31_P41_ManifestationsDuPointPuisSesRepresentations()
        {
            string ip = Donnees.PointControle(31);

            // Lines are "LABEL;id" with upper-cased labels. Page 31 lists the point's event, and
            // page 41 with id=31 lists its representation 3100.
            Assert.Equal("FETE 31;31", Texte(Get("pa=31&se=P31&fakeIp=" + ip)));
            Assert.Equal("SEANCE 31;3100", Texte(Get("pa=41&se=P31&id=31&fakeIp=" + ip)));
        }

        [Fact]
        public void P51_DumpV1_ToutLeJeuPuisLesSeulesModifications()
        {
            string ip = Donnees.PointControle(51);
            // Packed without an end byte, as barcodes appear inside the BILLETS block.
            byte[] codeBarre = DumpHelper.Compress(Donnees.CodeBarre(51), false);

            HttpResponseMessage reponse = Get("pa=51&se=P51&fakeIp=" + ip);
            byte[] dump = reponse.Content.ReadAsByteArrayAsync().Result;
            List<KeyValuePair<Type_Bloc, byte[]>> blocs = Blocs(dump);
            // The first block holds a 16-bit version, 1 for page 51.
            Assert.Equal(new short[] { 1 }, new[] { BitConverter.ToInt16(blocs[0].Value, 0) });
            // A first dump always starts with an erase block right after the version.
            Assert.Equal(Type_Bloc.EFFACEMENT, blocs[1].Key);
            Assert.Contains("PLEIN", Encoding.ASCII.GetString(blocs.Single(b => b.Key == Type_Bloc.LABEL_TARIFS).Value));
            Assert.True(Contient(blocs.Single(b => b.Key == Type_Bloc.BILLETS).Value, codeBarre));
            // The MD5 header covers the whole binary body.
            Assert.Equal(DumpHelper.GetMD5(dump), EnTete(reponse, NorverexConstant.Norverex_MD5_Header));

            // ba=1 : après le premier dump, seuls les billets modifiés depuis viennent, en blocs incrémentaux
            Assert.Equal(Type_Bloc.EFFACEMENT, Blocs(Get("pa=51&se=P51F&ba=1&fakeIp=" + ip).Content.ReadAsByteArrayAsync().Result)[1].Key);
            // After the previous dump, these add a new ticket, an offline ticket for desk 42 and
            // an access on the seeded ticket.
            Donnees.Billet("00000000051999", 5100, 51001, 0);
            Donnees.Scalar("INSERT INTO Billet (CodeBarre, CleNorverex, IdTarif, IsOffLine, IdCaisse, Agent, CreeLe, ModifieLe)"
                + " VALUES (?, 5100, 51000, 1, 42, 'Caisse', NOW(), NOW())", DumpHelper.ComputeBarCodeMibevel(1, 5100, 42));
            Donnees.Scalar("INSERT INTO Acces (ClePointControl, CodeBarre, CleNorverex, DateAcces, ModifieLe) VALUES (51, ?, 5100, NOW(), NOW())", Donnees.CodeBarre(51));
            // The 14-digit dates have one-second resolution, so the wait puts the next dump's date
            // strictly after these rows.
            System.Threading.Thread.Sleep(1100);
            blocs = Blocs(Get("pa=51&se=P51F&ba=1&fakeIp=" + ip).Content.ReadAsByteArrayAsync().Result);
            // The incremental dump has no erase block; it carries the new ticket and leaves out
            // the one already sent.
            Assert.DoesNotContain(blocs, b => b.Key == Type_Bloc.EFFACEMENT);
            Assert.True(Contient(blocs.Single(b => b.Key == Type_Bloc.INC_BILLETS).Value, DumpHelper.Compress("00000000051999", false)));
            Assert.False(Contient(blocs.Single(b => b.Key == Type_Bloc.INC_BILLETS).Value, codeBarre));
            // The access shows up as a modification of the seeded barcode.
            Assert.Contains(Donnees.CodeBarre(51), Encoding.ASCII.GetString(blocs.Single(b => b.Key == Type_Bloc.INC_MODIFICATIONS).Value));
            // l'agent d'un accès est le point de contrôle qui l'a enregistré
            Assert.Contains("PORTE 51", Encoding.ASCII.GetString(blocs.Single(b => b.Key == Type_Bloc.INC_AGENT).Value));
            // le billet vendu hors ligne depuis : son fichier vient avec son index
            Assert.Contains(blocs, b => b.Key == Type_Bloc.INC_BILLETS_MODE_DEGRADE);
        }

        [Fact]
        public void P53_DumpV2_CompostagesRestantsNomsEtBilletsHorsLigne()
        {
            string ip = Donnees.PointControle(53);
            Donnees.Scalar("INSERT INTO Billet (CodeBarre, CleNorverex, IdTarif, IsOffLine, IdCaisse, Agent, CreeLe, ModifieLe)"
                + " VALUES (?, 5300, 53000, 1, 42, 'Caisse', NOW() - INTERVAL 1 MINUTE, NOW() - INTERVAL 1 MINUTE)", DumpHelper.ComputeBarCodeMibevel(1, 5300, 42));

            // Here "na=1" asks for name labels; page 53 produces version 2 of the dump.
            List<KeyValuePair<Type_Bloc, byte[]>> blocs = Blocs(Get("pa=53&se=P53&na=1&fakeIp=" + ip).Content.ReadAsByteArrayAsync().Result);

            Assert.Equal(2, BitConverter.ToInt16(blocs[0].Value, 0));
            byte[] billets = blocs.Single(b => b.Key == Type_Bloc.BILLETS).Value;
            // The test expects the second byte of the BILLETS block to be 1.
            Assert.Equal(1, billets[1]);
            Assert.True(Contient(billets, DumpHelper.Compress(Donnees.CodeBarre(53), false)));
            // Labels are upper-cased ASCII, each ending with a null byte.
            Assert.Equal("DUPONT\0", Encoding.ASCII.GetString(blocs.Single(b => b.Key == Type_Bloc.LABEL_NOMS).Value));
            Assert.Equal("JEAN\0", Encoding.ASCII.GetString(blocs.Single(b => b.Key == Type_Bloc.LABEL_PRENON).Value));
            // le billet vendu hors ligne à la caisse 42 : la caisse et son fichier de billets
            Assert.Equal(42, BitConverter.ToInt16(blocs.Single(b => b.Key == Type_Bloc.ID_CAISSE).Value, 0));
            Assert.Contains(blocs, b => b.Key == Type_Bloc.BILLETS_MODE_DEGRADE);
        }

        [Fact]
        public void P61_P63_CompostagesAnnulationsEtNotificationsEnregistres()
        {
            string ip = Donnees.PointControle(61);
            string codeBarre = Donnees.CodeBarre(61);
            // A second ticket for the notification sent on page 63.
            Donnees.Billet("00000000061999", 6100, 61000);

            // Each cl entry is a 14-digit date, the barcode, ':' and the representation, ended by
            // ';'. "1" acknowledges it.
            Assert.Equal("1", Texte(Get("pa=61&se=P61&fakeIp=" + ip + "&cl=20261210120000" + codeBarre + ":6100;")));
            // dl cancels that access, and nl adds a notified access for the second ticket.
            Assert.Equal("1", Texte(Get("pa=63&se=P61&fakeIp=" + ip + "&dl=20261210130000" + codeBarre + ":6100&nl=20261210140000" + "00000000061999:6100")));
            // A 10-digit date cannot be parsed, so the page answers "0".
            Assert.Equal("0", Texte(Get("pa=63&se=P61&fakeIp=" + ip + "&cl=2026121015" + codeBarre)));

            // Cancelling keeps the row and sets Annule = 1, with DateAcces parsed from the cl
            // date.
            Assert.Equal(1L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM Acces WHERE ClePointControl = 61 AND CodeBarre = ? AND Annule = 1 AND DateAcces = '2026-12-10 12:00:00'", codeBarre)));
            Assert.Equal(1L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM Acces WHERE ClePointControl = 61 AND CodeBarre = '00000000061999' AND Annule = 0")));
        }

        [Fact]
        public void P81_ControleEnLigneDuBillet()
        {
            string ip = Donnees.PointControle(81);
            // da is the current time, so the seeded representation, running from an hour ago to
            // three hours ahead, is in progress.
            string query = "pa=81&se=P81&fakeIp=" + ip + "&da=" + DumpHelper.GetDate14(DateTime.Now) + "&cb=";

            Assert.Equal("BILLET VALIDE", Texte(Get(query + Donnees.CodeBarre(81))));
            Assert.Equal("BILLET INCONNU", Texte(Get(query + "99999999999999")));
            // Records an access through page 61 so the next check reports the ticket as used; that
            // response body is not checked.
            Texte(Get("pa=61&se=P81&fakeIp=" + ip + "&cl=20261210120000" + Donnees.CodeBarre(81) + ":8100"));
            Assert.Equal("DEJA COMPOSTE", Texte(Get(query + Donnees.CodeBarre(81))));
        }
    }
}
