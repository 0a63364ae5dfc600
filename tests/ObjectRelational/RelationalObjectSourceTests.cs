using System;
using System.Collections.Generic;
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
        private readonly RelationalObjectSource _Source;

        public RelationalObjectSourceTests()
        {
            Mappage.Initialiser();
            _Source = Mappage.Source();
            Donnees.Scalar("INSERT INTO OrClient (OID, Nom, Solde, Points) VALUES ('c1', 'Alice', 10.5, 3), ('c2', 'Bruno', NULL, 7), ('c3', 'Chloé', 2, NULL)");
            Donnees.Scalar("INSERT INTO OrCommande VALUES ('k1', 'A-1', 20, 'c1'), ('k2', 'A-2', 30, 'c1'), ('k3', 'B-1', 5, 'c2')");
        }

        private static string Clients()
        {
            return Convert.ToString(Donnees.Scalar("SELECT GROUP_CONCAT(Nom ORDER BY Nom) FROM OrClient"));
        }

        [Fact]
        public void LectureDirecte_FillCountScalarReader()
        {
            DataTable table = new DataTable();
            _Source.Fill(table, "OrCommande k, k.Client c where c.Nom = ? order by k.Numero", "Alice");
            DataSet donnees = new DataSet();
            _Source.Fill(donnees, "OrClient c where c.Points > ?", 1);
            List<string> lues = new List<string>();
            using (IDataReader lecteur = _Source.GetDataReader("OrClient c where c.Solde is null"))
            {
                while (lecteur.Read())
                {
                    lues.Add(lecteur["Nom"].ToString());
                }
            }

            Assert.Equal(new[] { "A-1", "A-2" }, table.Rows.Cast<DataRow>().Select(r => r["Numero"].ToString()));
            Assert.Equal(2, donnees.Tables[0].Rows.Count);
            Assert.Equal(3L, _Source.GetCount(typeof(OrClient)));
            Assert.Equal(2L, _Source.GetCount("OrCommande k where k.Montant > ?", 10));
            Assert.Equal(50.0, Convert.ToDouble(_Source.GetScalar("select sum(k.Montant) from OrCommande k, k.Client c where c.Nom = ?", "Alice")));
            Assert.Equal(new[] { "Bruno" }, lues);
        }

        [Fact]
        public void EcritureDirecte_InstructionsObjet()
        {
            _Source.ExecuteNonQuery("update OrClient set OrClient.Points = ? where OrClient.Nom = ?", 42, "Chloé");
            _Source.ExecuteNonQuery("insert into OrEtiquette (OrEtiquette, OrEtiquette as Libelle) values (?, ?)", "e1", "Fidèle");
            _Source.ExecuteNonQuery("delete OrClient where OrClient.Nom = ?", "Bruno");
            _Source.DeleteAll("OrCommande k where k.Montant < ?", 10);

            Assert.Equal(42, Convert.ToInt32(Donnees.Scalar("SELECT Points FROM OrClient WHERE OID = 'c3'")));
            Assert.Equal(2L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM OrCommande")));
            Assert.Equal("Fidèle", Donnees.Scalar("SELECT Libelle FROM OrEtiquette WHERE OID = 'e1'"));
            Assert.Equal("Alice,Chloé", Clients());
        }

        private static DataTable Etiquettes(params string[] pLibelles)
        {
            DataTable table = new DataTable("OrEtiquette");
            table.Columns.Add("OID");
            table.Columns.Add("Libelle");
            table.PrimaryKey = new[] { table.Columns[0] };
            foreach (string libelle in pLibelles)
            {
                table.Rows.Add("e-" + libelle, libelle);
            }
            return table;
        }

        private static string Libelles()
        {
            return Convert.ToString(Donnees.Scalar("SELECT GROUP_CONCAT(Libelle ORDER BY Libelle) FROM OrEtiquette"));
        }

        [Fact]
        public void TransactionDeMiseAJour_ImbriqueeAnnuleePuisValidee()
        {
            Guid annulee = Guid.NewGuid();
            _Source.BeginUpdate(annulee);
            _Source.BeginUpdate(annulee);
            DataTable table = Etiquettes("Neuve");
            _Source.UpdateTable(annulee, table, false, null, null, null, table.Columns);
            _Source.Commit(annulee);
            Assert.NotNull(_Source.GetTransaction(annulee));
            _Source.Rollback(annulee);
            Guid validee = Guid.NewGuid();
            _Source.BeginUpdate(validee);
            table = Etiquettes("Or", "Argent");
            _Source.UpdateTable(validee, table, false, null, null, null, table.Columns);
            _Source.Commit(validee);

            Assert.Null(_Source.GetTransaction(annulee));
            Assert.Equal("Argent,Or", Libelles());
            Assert.Equal("no transaction started", Assert.Throws<Exception>(() => _Source.Commit(validee)).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnexionImpossible_ReessaiPuisAbandon(bool pGere)
        {
            RelationalObjectSource source = Mappage.Source(Regex.Replace(Donnees.ConnectionString, "Port=[0-9]+", "Port=1"));
            int appels = 0;
            source.ObjectSourceRetry += (s, e) =>
            {
                appels++;
                e.Retry = appels == 1;
                e.Handled = pGere && appels == 2;
            };

            Exception erreur = Assert.ThrowsAny<Exception>(() => source.BeginUpdate(Guid.NewGuid()));

            Assert.Equal(2, appels);
            Assert.Equal(pGere, erreur is CancelException);
        }
    }
}
