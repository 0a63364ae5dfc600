/*
 * Exercises an object context over a database seeded in the constructor with two clients and three
 * orders. Each test reads or edits objects through the context, then checks the objects in memory
 * or the rows read back with raw SQL through Donnees.Scalar. The read tests switch Disconnected on
 * after loading and expect later queries to be answered from what was already loaded. Writes go
 * through Update, and a handler on a mapping's Update event is used to raise
 * TransactionRetryException during the write.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Backend.Tests.Apps4;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Xunit;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// ObjectContext de Mivirio sur MariaDB (RemoteSourceProvider tenant la source, DataSetObjectStorage en stockage local) :
    /// lecture, enregistrement en une transaction, annulation.
    /// </summary>
    public class ObjectContextTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own context and runs
        /// the seed inserts again.
        /// </summary>
        private readonly ObjectContext _Contexte;

        public ObjectContextTests()
        {
            Mappage.Initialiser();
            _Contexte = Mappage.Contexte();
            // Seeds Alice (OID 1/201, Solde 10.5, C-1) and Bruno (2/201, Solde NULL, C-2); the
            // counts and names asserted below follow from these rows.
            Donnees.Scalar("INSERT INTO OrClient (OID, Nom, Solde, Numero) VALUES (?, 'Alice', 10.5, 'C-1'), (?, 'Bruno', NULL, 'C-2')", Mappage.Oid(1, "201"), Mappage.Oid(2, "201"));
            // No column list is given, so values follow the table's column order; the last value
            // is the client OID that k.Client follows, giving A-1 (20) and A-2 (30) to Alice and
            // B-1 (5) to Bruno.
            Donnees.Scalar("INSERT INTO OrCommande VALUES (?, 'A-1', 20, ?), (?, 'A-2', 30, ?), (?, 'B-1', 5, ?)", Mappage.Oid(1, "202"),
                Mappage.Oid(1, "201"), Mappage.Oid(2, "202"), Mappage.Oid(1, "201"), Mappage.Oid(3, "202"), Mappage.Oid(2, "201"));
        }

        /// <summary>
        /// Finds an object of type T by the OID built from n and the class code, e.g. (1, "201") is
        /// Alice and (3, "202") is B-1; the result is returned as object, so callers cast it.
        /// </summary>
        private object Trouver<T>(int n, string pClasse)
        {
            return _Contexte.Find(typeof(T), Mappage.Oid(n, pClasse));
        }

        [Fact]
        public void Lecture_ChargeLeStockageLocal()
        {
            OrClient alice = (OrClient)Trouver<OrClient>(1, "201");
            ICollection commandes = _Contexte.Collect("OrCommande k, k.Client c where c.Nom = ?", "Alice");
            DataTable table = new DataTable();
            _Contexte.Fill(table, "OrClient c where c.Solde > ?", 5);
            IDataReader lecteur = _Contexte.GetReader("OrClient c where c.Solde is null");
            // The reader is advanced before the switch to disconnected mode, and its current row
            // is checked at the end: Bruno is the only client with a NULL Solde.
            lecteur.Read();
            // Montant < 10 matches only B-1, which is why Find on order 3 still succeeds after the
            // switch.
            _Contexte.Preload("OrCommande k where k.Montant < ?", 10);
            // From here on the asserts expect answers from what the calls above loaded: Alice, A-1
            // and A-2 through Find and Collect, Bruno and B-1 through the reader and Preload.
            _Contexte.Disconnected = true;

            Assert.Equal("Alice", alice.Nom);
            Assert.Equal(new[] { "A-1", "A-2" }, commandes.Cast<OrCommande>().Select(k => k.Numero).OrderBy(n => n));
            Assert.All(commandes.Cast<OrCommande>(), k => Assert.Same(alice, k.Client));
            Assert.Equal("Alice", table.Rows.Cast<DataRow>().Single()["Nom"]);
            // Montant > 10 matches A-1 (20) and A-2 (30) but not B-1 (5), giving 2.
            Assert.Equal(2L, _Contexte.GetCount("OrCommande k where k.Montant > ?", 10));
            DataTable jointure = new DataTable();
            // One row per Alice order: the client's Numero keeps its short name (C-1 twice), while
            // the order's Numero comes back qualified as k.Numero.
            _Contexte.Fill(jointure, "OrClient c, c.Commandes k where c.Nom = ?", "Alice");
            Assert.Equal(new[] { "C-1", "C-1" }, jointure.Rows.Cast<DataRow>().Select(r => (string)r["Numero"]));
            Assert.Equal(new[] { "A-1", "A-2" }, jointure.Rows.Cast<DataRow>().Select(r => (string)r["k.Numero"]).OrderBy(n => n));
            // Among Alice's orders only A-2 sorts after A-1, so the count is 1.
            Assert.Equal(1L, _Contexte.GetCount("OrCommande k, k.Client c where c.Nom = ? and k.Numero > ?", "Alice", "A-1"));
            Assert.Equal("Bruno", lecteur["Nom"]);
            Assert.Equal("B-1", ((OrCommande)Trouver<OrCommande>(3, "202")).Numero);
        }

        [Fact]
        public void Collecte_JointureCompteChaqueEntiteUneFois()
        {
            // Alice has two orders with Montant > 0, yet the join through c.Commandes is expected
            // to return her once, so the collection holds exactly two clients.
            ICollection clients = _Contexte.Collect("OrClient c, c.Commandes k where k.Montant > ?", 0);

            Assert.Equal(new[] { "Alice", "Bruno" }, clients.Cast<OrClient>().Select(c => c.Nom).OrderBy(n => n));
            Assert.Equal(2, clients.Count);
        }

        [Fact]
        public void Enregistrement_UneTransactionReessayee()
        {
            OrClient client = (OrClient)_Contexte.LocalStorage.Create(typeof(OrClient));
            client.Nom = "Denise";
            OrCommande commande = (OrCommande)_Contexte.LocalStorage.Create(typeof(OrCommande));
            commande.Numero = "D-1";
            commande.Montant = 12;
            commande.Client = client;
            int essais = 0;
            // Throws only on its first call; Update is expected to run the whole write again, so
            // essais ends at 2 and the new client and order are written once.
            UpdateEventHandler verrou = (s, e) =>
            {
                if (++essais == 1) throw new TransactionRetryException("verrou mortel", null);
            };
            EntityData donnees = ObjectDomain.Get(Mappage.Domaine).EntityInfos[typeof(OrCommande)];
            donnees.Update += verrou;
            try
            {
                _Contexte.Update();
            }
            finally
            {
                // Detached in finally so the handler does not outlive this test on the mapping
                // returned by ObjectDomain.Get.
                donnees.Update -= verrou;
            }
            commande.Montant = 15;
            _Contexte.LocalStorage.Delete(Trouver<OrCommande>(3, "202"));
            // This second Update writes the amount change on D-1 and deletes B-1, which is why the
            // final list is A-1, A-2, D-1 and the join gives Denise:15.
            _Contexte.Update();

            Assert.Equal(2, essais);
            Assert.Equal("Denise:15", Donnees.Scalar("SELECT CONCAT(c.Nom, ':', k.Montant) FROM OrCommande k JOIN OrClient c ON c.OID = k.IdClient WHERE k.Numero = 'D-1'"));
            Assert.Equal("A-1,A-2,D-1", Donnees.Scalar("SELECT GROUP_CONCAT(Numero ORDER BY Numero) FROM OrCommande"));
        }

        [Fact]
        public void Enregistrement_EssaisEpuises_Echoue()
        {
            ((OrClient)_Contexte.LocalStorage.Create(typeof(OrClient))).Nom = "Denise";
            int essais = 0;
            // Throws on every call, so Update is expected to give up after 5 attempts and let the
            // exception through.
            UpdateEventHandler verrou = (s, e) =>
            {
                essais++;
                throw new TransactionRetryException("verrou mortel", null);
            };
            EntityData donnees = ObjectDomain.Get(Mappage.Domaine).EntityInfos[typeof(OrClient)];
            donnees.Update += verrou;
            try
            {
                Assert.Throws<TransactionRetryException>(() => _Contexte.Update());
            }
            finally
            {
                donnees.Update -= verrou;
            }

            Assert.Equal(5, essais);
            // The failed write leaves only the seeded clients; Denise is never stored.
            Assert.Equal("Alice,Bruno", Donnees.Scalar("SELECT GROUP_CONCAT(Nom ORDER BY Nom) FROM OrClient"));
        }

        [Fact]
        public void AnnulerEtVider_LeStockageLocal()
        {
            OrClient alice = (OrClient)Trouver<OrClient>(1, "201");
            alice.Nom = "Alicia";
            ((OrClient)_Contexte.LocalStorage.Create(typeof(OrClient))).Nom = "Eve";
            // Cancel drops both the rename and the new client Eve before Update, so nothing is
            // written and alice.Nom reads back as Alice.
            _Contexte.LocalStorage.Cancel();
            _Contexte.Update();
            string nom = alice.Nom;
            _Contexte.LocalStorage.Clear();
            _Contexte.Disconnected = true;

            Assert.Equal("Alice", nom);
            Assert.Equal("Alice,Bruno", Donnees.Scalar("SELECT GROUP_CONCAT(Nom ORDER BY Nom) FROM OrClient"));
            // After Clear and Disconnected nothing remains locally, so Find is expected to return
            // null.
            Assert.Null(Trouver<OrClient>(1, "201"));
        }
    }
}
