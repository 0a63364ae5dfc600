/*
 * Runs object queries and statements straight against the database through a
 * RelationalObjectSource, then checks the results with raw SQL. The constructor seeds three
 * clients (Alice with a generated OID, Bruno 'c2' with a NULL Solde, Chloé 'c3' with Solde 2) and
 * three orders (A-1 20 and A-2 30 for Alice, B-1 5 for Bruno). Update transactions are keyed by a
 * Guid that BeginUpdate, UpdateTable, Commit, Rollback and GetTransaction all take.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Backend.Tests.Apps4;
using Mivirio.Object.Relational;
using Xunit;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// RelationalObjectSource sur MariaDB : requêtes et instructions objet exécutées directement, transaction de mise à jour.
    /// </summary>
    public class RelationalObjectSourceTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this source is created before
        /// Mappage.Initialiser and the seed inserts.
        /// </summary>
        private readonly RelationalObjectSource _Source = Mappage.Source();

        public RelationalObjectSourceTests()
        {
            Mappage.Initialiser();
            Donnees.Scalar("INSERT INTO OrClient (OID, Nom, Solde) VALUES (?, 'Alice', 10.5), ('c2', 'Bruno', NULL), ('c3', 'Chloé', 2)", Mappage.Oid(1, "201"));
            Donnees.Scalar("INSERT INTO OrCommande VALUES ('k1', 'A-1', 20, ?), ('k2', 'A-2', 30, ?), ('k3', 'B-1', 5, 'c2')", Mappage.Oid(1, "201"), Mappage.Oid(1, "201"));
        }

        private static object Scalaire(string pSql)
        {
            return Donnees.Scalar(pSql);
        }

        [Fact]
        public void LectureDirecte_FillCountScalarReader()
        {
            DataTable table = new DataTable();
            _Source.Fill(table, "OrCommande k, k.Client c where c.Nom = ? order by k.Numero", "Alice");
            DataSet donnees = new DataSet();
            // Solde > 1 matches Alice (10.5) and Chloé (2) but not Bruno's NULL, hence 2 rows in
            // the DataSet's first table.
            _Source.Fill(donnees, "OrClient c where c.Solde > ?", 1);
            string lu;
            // The using block disposes the reader once its current row has been copied to lu.
            using (IDataReader lecteur = _Source.GetDataReader("OrClient c where c.Solde is null"))
            {
                lecteur.Read();
                lu = lecteur["Nom"].ToString();
            }

            Assert.Equal(new[] { "A-1", "A-2" }, table.Rows.Cast<DataRow>().Select(r => r["Numero"].ToString()));
            Assert.Equal(2, donnees.Tables[0].Rows.Count);
            Assert.Equal(3L, _Source.GetCount(typeof(OrClient)));
            // Montant > 10 keeps A-1 (20) and A-2 (30).
            Assert.Equal(2L, _Source.GetCount("OrCommande k where k.Montant > ?", 10));
            Assert.Equal(2L, _Source.GetCount("OrCommande k, k.Client c where c.Nom = ?", "Alice"));
            Assert.Equal(50.0, Convert.ToDouble(_Source.GetScalar("select sum(k.Montant) from OrCommande k, k.Client c where c.Nom = ?", "Alice")));
            Assert.Equal("Bruno", lu);
        }

        [Fact]
        public void EcritureDirecte_InstructionsObjet()
        {
            _Source.ExecuteNonQuery("update OrClient set OrClient.Solde = ? where OrClient.Nom = ?", 42, "Chloé");
            _Source.ExecuteNonQuery("insert into OrEtiquette (OID, Libelle) values (?, ?)", "e1", "Fidèle");
            // Bruno is deleted here and his order B-1 through DeleteAll below (5 < 10); deleting
            // Alice then leaves Chloé as the only client, while A-1 and A-2 are still present
            // afterwards.
            _Source.ExecuteNonQuery("delete OrClient where OrClient.Nom = ?", "Bruno");
            _Source.DeleteAll("OrCommande k where k.Montant < ?", 10);
            // The object is loaded through a separate context from Mappage.Contexte and then
            // handed to this source's Delete.
            _Source.Delete(Mappage.Contexte().Find(typeof(OrClient), Mappage.Oid(1, "201")));

            // 42m: the Solde column reads back as a decimal.
            Assert.Equal(42m, Scalaire("SELECT Solde FROM OrClient WHERE OID = 'c3'"));
            Assert.Equal("Fidèle", Scalaire("SELECT Libelle FROM OrEtiquette WHERE OID = 'e1'"));
            Assert.Equal("Chloé", Scalaire("SELECT GROUP_CONCAT(Nom) FROM OrClient"));
            Assert.Equal("A-1,A-2", Scalaire("SELECT GROUP_CONCAT(Numero ORDER BY Numero) FROM OrCommande"));
        }

        /// <summary>
        /// Builds a table named OrEtiquette keyed on OID with one row per label, the OID being "e-"
        /// plus the label (e.g. "Or" gives e-Or), and writes it under pTransaction, passing every
        /// column of the table as the last argument.
        /// </summary>
        private void Ecrire(Guid pTransaction, params string[] pLibelles)
        {
            DataTable table = new DataTable("OrEtiquette");
            table.PrimaryKey = new[] { table.Columns.Add("OID") };
            table.Columns.Add("Libelle");
            foreach (string libelle in pLibelles)
            {
                table.Rows.Add("e-" + libelle, libelle);
            }
            _Source.UpdateTable(pTransaction, table, false, null, null, null, table.Columns);
        }

        [Fact]
        public void TransactionDeMiseAJour_ImbriqueeAnnuleePuisValidee()
        {
            Guid annulee = Guid.NewGuid();
            _Source.BeginUpdate(annulee);
            // A second BeginUpdate on the same key nests; the first Commit only closes the inner
            // level, so GetTransaction still returns it and the Rollback undoes the Neuve row.
            _Source.BeginUpdate(annulee);
            Ecrire(annulee, "Neuve");
            _Source.Commit(annulee);
            Assert.NotNull(_Source.GetTransaction(annulee));
            _Source.Rollback(annulee);
            Guid validee = Guid.NewGuid();
            _Source.BeginUpdate(validee);
            Ecrire(validee, "Or", "Argent");
            _Source.Commit(validee);

            Assert.Null(_Source.GetTransaction(annulee));
            Assert.Equal("Argent,Or", Scalaire("SELECT GROUP_CONCAT(Libelle ORDER BY Libelle) FROM OrEtiquette"));
            // The validee transaction is already committed, so a further Commit fails with this
            // message.
            Assert.Equal("no transaction started", Assert.Throws<Exception>(() => _Source.Commit(validee)).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnexionImpossible_ReessaiPuisAbandon(bool pGere)
        {
            // Port=1 makes every connection attempt fail.
            RelationalObjectSource source = Mappage.Source(Regex.Replace(Donnees.ConnectionString, "Port=[0-9]+", "Port=1"));
            int appels = 0;
            source.ObjectSourceRetry += (s, e) =>
            {
                // Asks for a retry on the first call only; on the second call, marking it handled
                // when pGere is true is expected to turn the final error into a CancelException.
                e.Retry = ++appels == 1;
                e.Handled = pGere && appels == 2;
            };

            Exception erreur = Assert.ThrowsAny<Exception>(() => source.BeginUpdate(Guid.NewGuid()));

            Assert.Equal(2, appels);
            Assert.Equal(pGere, erreur is CancelException);
        }
    }
}
