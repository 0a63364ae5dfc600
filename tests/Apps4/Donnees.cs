using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data.Odbc;
using System.IO;
using System.Net.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests.Apps4
{
    /// <summary>
    /// Accès des tests à la base privée et au site démarrés par scripts/test.sh.
    /// </summary>
    internal static class Donnees
    {
        /// <summary>
        /// An environment variable can replace the connection string; the default points at the
        /// local MariaDB on port 3307 that the test script starts.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("NORVEREX_CONNECTION")
            ?? "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3307;Database=norverex;User=norverex;Password=norverex;";

        /// <summary>
        /// Redirects are not followed, so tests can read the Location header that a postback
        /// answers with.
        /// </summary>
        public static readonly HttpClient Site = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("NORVEREX_URL") ?? "http://127.0.0.1:8080/")
        };

        /// <summary>
        /// Site log read by the P11 test; its path is relative to the test's working directory
        /// unless NORVEREX_SITE is set.
        /// </summary>
        public static readonly string JournalDuSite = Path.Combine(Environment.GetEnvironmentVariable("NORVEREX_SITE") ?? "../.run/site", "Logs", "Apps4.log");

        /// <summary>
        /// Poste le formulaire de la page avec ses champs cachés (__VIEWSTATE...) et les champs donnés.
        /// </summary>
        public static HttpResponseMessage Poster(string pPage, params string[] pChamps)
        {
            string page = Site.GetStringAsync(pPage).Result;
            // Picks up only hidden inputs whose attributes come exactly in the order type, name,
            // id, value.
            List<KeyValuePair<string, string>> champs = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
                .Cast<Match>().Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
            // pChamps holds name/value pairs; an odd count throws on the missing value at i + 1.
            for (int i = 0; i < pChamps.Length; i += 2)
            {
                champs.Add(new KeyValuePair<string, string>(pChamps[i], pChamps[i + 1]));
            }
            return Site.PostAsync(pPage, new FormUrlEncodedContent(champs)).Result;
        }

        /// <summary>
        /// Runs one statement on a fresh connection and returns the first column of the first row,
        /// null for inserts.
        /// </summary>
        public static object Scalar(string pSql, params object[] pValeurs)
        {
            using (OdbcConnection connection = new OdbcConnection(ConnectionString))
            using (OdbcCommand command = new OdbcCommand(pSql, connection))
            {
                foreach (object valeur in pValeurs)
                {
                    // ODBC binds '?' markers by position, not name, so every parameter can be
                    // called "p" and pValeurs must follow the order of the markers.
                    command.Parameters.AddWithValue("p", valeur);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Point de contrôle n (adresse 10.0.n.1) qui contrôle la manifestation n, sa représentation n * 100 en cours
        /// avec les tarifs n * 1000 (PLEIN) et n * 1000 + 1 (REDUIT), et un billet en ligne n * 1000 + 1 au nom de Dupont.
        /// </summary>
        public static string PointControle(int n)
        {
            Scalar("INSERT INTO PointControle (ClePointControl, Libelle, AdresseIp) VALUES (?, ?, ?)", n, "Porte " + n, Ip(n));
            Scalar("INSERT INTO Manifestation VALUES (?, ?)", n, "Fête " + n);
            Scalar("INSERT INTO PointControleManifestation VALUES (?, ?)", n, n);
            // The representation started an hour ago and ends in three, so it is current whenever
            // the test runs.
            Scalar("INSERT INTO Representation VALUES (?, ?, ?, NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 3 HOUR, 1)", n * 100, n, "Séance " + n);
            Scalar("INSERT INTO Tarif VALUES (?, ?, 'Plein'), (?, ?, 'Réduit')", n * 1000, n * 100, n * 1000 + 1, n * 100);
            Billet(CodeBarre(n), n * 100, n * 1000);
            return Ip(n);
        }

        public static string Ip(int n)
        {
            return "10.0." + n + ".1";
        }

        public static string CodeBarre(int n)
        {
            // For n = 51, 51001 padded to 14 digits gives "00000000051001".
            return (n * 1000 + 1).ToString("D14");
        }

        /// <summary>
        /// Billet vendu il y a pAge secondes.
        /// </summary>
        public static void Billet(string pCodeBarre, int pCleNorverex, int pIdTarif, int pAge = 60)
        {
            // pAge sets both CreeLe and ModifieLe, so pAge = 0 makes the ticket both new and just
            // modified.
            Scalar("INSERT INTO Billet (CodeBarre, CleNorverex, IdTarif, Nom, Prenom, Agent, CreeLe, ModifieLe)"
                + " VALUES (?, ?, ?, 'Dupont', 'Jean', 'Guichet', NOW() - INTERVAL ? SECOND, NOW() - INTERVAL ? SECOND)", pCodeBarre, pCleNorverex, pIdTarif, pAge, pAge);
        }
    }
}
