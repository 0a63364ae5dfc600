/*
 * Runs query trees against a MariaDB database through OdbcRelationalSource and MySqlDriver, then
 * checks the rows that come back or stay in the tables. xUnit builds a new instance for each test,
 * so the constructor's delete and insert of the 200–299 keys gives every test the same seed, and
 * any handler a test adds to _Source lives only as long as that test. Tests build their trees with
 * Arbres and run them through Fill, ExecuteReader, ExecuteCount, GetScalar, ExecuteNonQuery,
 * ExecuteDelete or UpdateTable. They compare the results through Lignes, Manifestations or Liens.
 * The last two tests point sources at unreachable servers to observe the retry event and the
 * SqlClient trace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Backend.Tests.Apps4;
using Mivirio.Expression;
using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;
using Xunit;

namespace Backend.Tests.Relational
{
    /// <summary>
    /// Les arbres de requêtes exécutés sur MariaDB par OdbcRelationalSource et MySqlDriver (clés 200 à 299).
    /// </summary>
    public class OdbcRelationalSourceTests
    {
        /// <summary>
        /// Each call in a test uses this one source, so its connection string and driver are shared
        /// across that test's calls.
        /// </summary>
        private readonly OdbcRelationalSource _Source = new OdbcRelationalSource(Donnees.ConnectionString, new MySqlDriver());

        /// <summary>
        /// Deletes run dependents first: link rows and representations, which hold an
        /// IdManifestation, go before the manifestations they name, and the control points go last.
        /// </summary>
        public OdbcRelationalSourceTests()
        {
            Donnees.Scalar("DELETE FROM PointControleManifestation WHERE ClePointControl BETWEEN 200 AND 299 OR IdManifestation BETWEEN 200 AND 299");
            Donnees.Scalar("DELETE FROM Representation WHERE CleNorverex BETWEEN 200 AND 299");
            Donnees.Scalar("DELETE FROM Manifestation WHERE IdManifestation BETWEEN 200 AND 299");
            Donnees.Scalar("DELETE FROM PointControle WHERE ClePointControl BETWEEN 200 AND 299");
            // The seed every assertion relies on: manifestations 201 Concert, 202 Théâtre and 203
            // Cirque; representations 210 and 211 under 201 and 212 under 202; control point 220
            // with no links yet.
            Donnees.Scalar("INSERT INTO Manifestation VALUES (201, 'Concert'), (202, 'Théâtre'), (203, 'Cirque')");
            Donnees.Scalar("INSERT INTO Representation VALUES (210, 201, 'S1', NOW(), NOW(), 1), (211, 201, 'S2', NOW(), NOW(), 1), (212, 202, 'S3', NOW(), NOW(), 1)");
            Donnees.Scalar("INSERT INTO PointControle (ClePointControl, Libelle, AdresseIp) VALUES (220, 'Porte 220', '10.2.20.1')");
        }

        /// <summary>
        /// Joins each row's values with ':' in column order, so the row (201, 'Concert') reads
        /// "201:Concert"; rows keep the table's order.
        /// </summary>
        private static string[] Lignes(DataTable pTable)
        {
            return pTable.Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)).ToArray();
        }

        /// <summary>
        /// Because of params, passing 211 and "Concert" binds two arguments, an object[] passed
        /// alone becomes the argument array itself, and an int[] is not an object[], so it is
        /// wrapped as one argument.
        /// </summary>
        private string[] Lignes(RelationalQuery pRequete, params object[] pArguments)
        {
            DataTable table = new DataTable();
            _Source.Fill(pRequete, pArguments, table);
            return Lignes(table);
        }

        /// <summary>
        /// Reads the 200–299 manifestations straight from the database as id:Libelle pairs, ordered
        /// by id and separated by GROUP_CONCAT's default comma, without going through the source
        /// under test.
        /// </summary>
        private static string Manifestations()
        {
            return Convert.ToString(Donnees.Scalar("SELECT GROUP_CONCAT(IdManifestation, ':', Libelle ORDER BY IdManifestation) FROM Manifestation WHERE IdManifestation BETWEEN 200 AND 299"));
        }

        /// <summary>
        /// Counts the links of control point 220, the only point the link tests touch.
        /// </summary>
        private static long Liens()
        {
            return Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM PointControleManifestation WHERE ClePointControl = 220"));
        }

        [Fact]
        public void Fill_FiltreEtTri_RendLesLignes()
        {
            RelationalOperator manifestations = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation > ? and m.Libelle like ? and m.IdManifestation < 300");
            DataSet donnees = new DataSet();

            // 200 binds to the first marker and "%e%" to the like, and every seeded label contains
            // an e, so all three rows come back. Fill creates table "M" in the DataSet, and the
            // descending sort on Libelle puts Théâtre before Concert before Cirque.
            _Source.Fill(manifestations.Sort(Arbres.Tri("m", "Libelle", ScannerToken.Desc)).AsQuery(), new object[] { 200, "%e%" }, donnees, "M");

            Assert.Equal(new[] { "202:Théâtre", "201:Concert", "203:Cirque" }, Lignes(donnees.Tables["M"]));
        }

        [Fact]
        public void ExecuteReaderCountEtScalar_SurLaMemeSelection()
        {
            RelationalOperator manifestations = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation >= ? and m.IdManifestation < 300");
            List<string> lues = new List<string>();

            // The reader is disposed before the count and the scalar run. With 202 bound, columns
            // 0 and 1 hold the id and label of 202 and then 203.
            using (IDataReader lecteur = _Source.ExecuteReader(manifestations.Sort(Arbres.Tri("m", "IdManifestation", ScannerToken.Asc)).AsQuery(), new object[] { 202 }))
            {
                while (lecteur.Read())
                {
                    lues.Add(lecteur.GetInt32(0) + ":" + lecteur.GetString(1));
                }
            }

            Assert.Equal(new[] { "202:Théâtre", "203:Cirque" }, lues);
            // The same filter without the sort counts 2 rows. Binding 203 for the scalar leaves
            // Cirque as the only label, and therefore the maximum.
            Assert.Equal(2L, _Source.ExecuteCount(manifestations.AsQuery(), new object[] { 202 }));
            Assert.Equal("Cirque", _Source.GetScalar(manifestations.Project(new SelectExpression("L", Arbres.Expression("max(m.Libelle)"))), new object[] { 203 }));
        }

        [Fact]
        public void ExecuteNonQuery_InsertionPuisMiseAJour_EtExecuteDelete()
        {
            // Inserts 204 Opéra through the two '?' values. The rename then takes "Ballet" as
            // argument 0 and 203 as the filter's argument 1, so both 203 and 204 change. Deleting
            // 203 then leaves 201, 202 and 204:Ballet.
            _Source.ExecuteNonQuery(new InsertQuery("Manifestation", Arbres.Manifestations().DataColumns, new[] { Arbres.Expression("?"), Arbres.Expression("?") }), new object[] { 204, "Opéra" });
            _Source.ExecuteNonQuery(Arbres.Renommage("m.IdManifestation >= ? and m.IdManifestation < 300"), new object[] { "Ballet", 203 });
            _Source.ExecuteDelete(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = ?"), new object[] { 203 });

            Assert.Equal("201:Concert,202:Théâtre,204:Ballet", Manifestations());
        }

        [Fact]
        public void ExecuteNonQuery_LiensAjoutesPuisRetires_EtSuppressionParRequete()
        {
            // SET links point 220 (argument 0) to each manifestation above 200 (argument 1): 201,
            // 202 and 203 give three links. SUBSTRACT then removes the 202 link, and the
            // DeleteQuery keyed on p.ClePointControl removes the last two.
            _Source.ExecuteNonQuery(Arbres.MiseAJourDesLiens(UpdateQuery.UpdateQueryTypes.SET, "m.IdManifestation > ? and m.IdManifestation < 300"), new object[] { 220, 200 });
            Assert.Equal(3L, Liens());

            _Source.ExecuteNonQuery(Arbres.MiseAJourDesLiens(UpdateQuery.UpdateQueryTypes.SUBSTRACT, "m.IdManifestation = ?"), new object[] { 220, 202 });
            Assert.Equal(2L, Liens());

            RelationalOperator liens = Arbres.Liens().Rename("p").Filter("p.ClePointControl = ?");
            _Source.ExecuteNonQuery(new DeleteQuery("PointControleManifestation", liens, new ExpressionName("p", "ClePointControl")), new object[] { 220 });
            Assert.Equal(0L, Liens());
        }

        /// <summary>
        /// Modifie 201, ajoute 205, supprime 203 et enregistre dans une transaction de l'appelant validée ou annulée.
        /// </summary>
        private void Enregistrer(bool pValider)
        {
            DataTable table = new DataTable("Manifestation");
            _Source.Fill(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation > ? and m.IdManifestation < 300").AsQuery(), new object[] { 200 }, table);
            // The key is set after Fill because Rows.Find needs a primary key. The edits leave one
            // Modified, one Added and one Deleted row for UpdateTable to write.
            table.PrimaryKey = new[] { table.Columns["IdManifestation"] };
            table.Rows.Find(201)["Libelle"] = "Récital";
            table.Rows.Add(205, "Nouveau");
            table.Rows.Find(203).Delete();

            using (IDbConnection connexion = _Source.CreateNewConnection())
            {
                connexion.Open();
                IDbTransaction transaction = connexion.BeginTransaction();
                // The commands run inside the caller's transaction, so whether the three changes
                // persist depends on Commit or Rollback.
                _Source.UpdateTable(transaction, table, false, null, null, null, table.Columns);
                if (pValider)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
            }
        }

        [Fact]
        public void UpdateTable_DansLaTransactionDeLAppelant_CommandesGenereesParLeDriver()
        {
            Enregistrer(true);

            Assert.Equal("201:Récital,202:Théâtre,205:Nouveau", Manifestations());
        }

        [Fact]
        public void UpdateTable_TransactionAnnulee_NeLaisseRien()
        {
            Enregistrer(false);

            Assert.Equal("201:Concert,202:Théâtre,203:Cirque", Manifestations());
        }

        [Fact]
        public void UpdateTable_ColonneEnLectureSeule_NiLieeNiEcrite()
        {
            // Unlike Arbres.Representations, this scan lists all six columns, so the table can
            // take a complete new row for 213.
            ScanQuery representations = new ScanQuery("Representation", new[] { new DataColumn("CleNorverex", typeof(int)), new DataColumn("IdManifestation", typeof(int)),
                new DataColumn("LibelleSeance", typeof(string)), new DataColumn("Debut", typeof(DateTime)), new DataColumn("Fin", typeof(DateTime)), new DataColumn("NbreAccesPossibles", typeof(int)) });
            DataTable table = new DataTable("Representation");
            _Source.Fill(representations.Rename("r").Filter("r.CleNorverex = ?").AsQuery(), new object[] { 210 }, table);
            table.PrimaryKey = new[] { table.Columns["CleNorverex"] };
            // ReadOnly is set only after Fill. Row 213 is added with 5, yet both rows read back
            // with 1, which shows the column is neither bound nor written in the update or the
            // insert.
            table.Columns["NbreAccesPossibles"].ReadOnly = true;
            table.Rows[0]["LibelleSeance"] = "S1 bis";
            table.Rows.Add(213, 203, "S4", DateTime.Now, DateTime.Now, 5);

            using (IDbConnection connexion = _Source.CreateNewConnection())
            {
                connexion.Open();
                IDbTransaction transaction = connexion.BeginTransaction();
                _Source.UpdateTable(transaction, table, false, null, null, null, table.Columns);
                transaction.Commit();
            }

            Assert.Equal("210:201:S1 bis:1,213:203:S4:1", Donnees.Scalar("SELECT GROUP_CONCAT(CleNorverex, ':', IdManifestation, ':', LibelleSeance, ':', NbreAccesPossibles"
                + " ORDER BY CleNorverex) FROM Representation WHERE CleNorverex IN (210, 213)"));
        }

        [Fact]
        public void Arguments_LiesSelonLeurNumero_EtNonSelonLOrdreDuTexte()
        {
            // le filtre du dessus est numéroté {0} mais écrit après celui du croisement imbriqué
            RelationalQuery requete = Arbres.Manifestations().Rename("m").Filter("m.Libelle = ?")
                .Cross(Arbres.Representations().Rename("r"), "r", Arbres.Condition("r.IdManifestation = m.IdManifestation"), false, JoinHint.None)
                .Cross(Arbres.Liens().Rename("p"), "p", Arbres.Condition("p.IdManifestation = m.IdManifestation"), true, JoinHint.None)
                .Filter("r.CleNorverex = ?").Project(new SelectExpression("Seance", new ExpressionName("r", "LibelleSeance")));
            // The upper filter r.CleNorverex is marker {0} and takes 211. The nested m.Libelle is
            // {1} and takes "Concert", even though it comes first in the text. Only session S2
            // matches.
            Assert.Equal(new[] { "S2" }, Lignes(requete, 211, "Concert"));

            RelationalQuery croisement = Arbres.Manifestations().Rename("m")
                .CrossQuery(Arbres.Representations().Rename("r").Filter("r.CleNorverex = ?").AsQuery(), "x", Arbres.Condition("x.IdManifestation = m.IdManifestation"), false, JoinHint.None)
                .Filter("m.Libelle = ?").AsQuery();
            // The subquery's marker is numbered after the outer filter, so "Concert" binds to
            // m.Libelle and 210 to r.CleNorverex; only Concert's own columns come back.
            Assert.Equal(new[] { "201:Concert" }, Lignes(croisement, "Concert", 210));
        }

        [Fact]
        public void Arguments_TableauNommesEtNul()
        {
            // un tableau donne une valeur par marqueur, les arguments suivants restent à leur place
            RelationalQuery liste = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation in (?) and m.Libelle <> ?").AsQuery();
            // The array {201, 203} fills the in list, and "Concert" still binds to the next
            // marker, so Concert is excluded and Cirque remains.
            Assert.Equal(new[] { "203:Cirque" }, Lignes(liste, new object[] { 201, 203 }, "Concert"));

            // un argument nommé sert chaque fois que son nom paraît, quel que soit l'ordre du dictionnaire
            Hashtable nommes = new Hashtable { { "@libelle", "Cirque" }, { "@id", 201 } };
            DataTable table = new DataTable();
            // @id serves twice, as 201 and as 201 + 1 = 202, and @libelle selects 203. The rows
            // are sorted before comparing because the or-filter fixes no order.
            _Source.Fill(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = @id or m.Libelle = @libelle or m.IdManifestation = @id + 1").AsQuery(), nommes, table);
            Assert.Equal(new[] { "201:Concert", "202:Théâtre", "203:Cirque" }, Lignes(table).OrderBy(l => l));

            // The null still takes marker {0}, so 203 reaches the id marker and only Cirque comes
            // back.
            Assert.Equal("Cirque", _Source.GetScalar(Arbres.Manifestations().Rename("m").Filter("m.Libelle = ? or m.IdManifestation = ?")
                .Project(new SelectExpression("L", new ExpressionName("m", "Libelle"))), new object[] { null, 203 }));
        }

        [Fact]
        public void Arguments_TableauDEntiers_UnMarqueurParValeur()
        {
            RelationalQuery liste = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation in (?)").AsQuery();

            // The int[] arrives as a single argument and is expanded into one marker per value,
            // selecting 201 and 203.
            Assert.Equal(new[] { "201:Concert", "203:Cirque" }, Lignes(liste, new[] { 201, 203 }).OrderBy(l => l));
        }

        [Fact]
        public void Evenements_OnQueryCommandCreatedEtQueryTrace()
        {
            List<string> evenements = new List<string>();
            // Replacing e.Query on the Count event makes the count run on 201's representations,
            // 210 and 211. That is why 2 comes back instead of 1. The delete keeps its own query.
            _Source.OnQuery += (s, e) =>
            {
                evenements.Add(e.Kind.ToString());
                if (e.Kind == ExpressionKind.Count)
                {
                    e.Query = Arbres.Representations().Rename("r").Filter("r.IdManifestation = ?").AsQuery();
                }
            };
            _Source.CommandCreated += (s, e) => evenements.Add(e.Cmd.GetType().Name);
            _Source.QueryTrace += (s, e) => evenements.Add(e.Query);

            Assert.Equal(2L, _Source.ExecuteCount(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = ?").AsQuery(), new object[] { 201 }));
            _Source.ExecuteDelete(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = ?"), new object[] { 299 });

            // Each call raises OnQuery, then CommandCreated, then QueryTrace. The trace shows ODBC
            // '?' markers with the bound values appended. Deleting 299 touches no seeded row.
            Assert.Equal(new[]
            {
                "Count", "OdbcCommand", "select count(*) from (SELECT 1 from Representation `r` where `r`.IdManifestation = ?) C (@p1 = '201')",
                "Delete", "OdbcCommand", "delete `m` from Manifestation `m` where `m`.IdManifestation = ? (@p1 = '299')"
            }, evenements);
        }

        [Fact]
        public void DbRelationSourceRetry_OuvertureRatee_RejoueTantQueLAbonneLeDemande()
        {
            // Port 1 makes opening fail. The first failure arrives with Retry false. The handler
            // asks for a replay while fewer than three attempts are recorded: attempts 1 and 2 set
            // true, attempt 3 sets false, and the OdbcException surfaces.
            OdbcRelationalSource source = new OdbcRelationalSource(Regex.Replace(Donnees.ConnectionString, @"Port=\d+", "Port=1"), new MySqlDriver());
            List<bool> essais = new List<bool>();
            source.DbRelationSourceRetry += (s, e) =>
            {
                Assert.IsType<OdbcException>(e.Exception);
                essais.Add(e.Retry);
                e.Retry = essais.Count < 3;
            };

            Assert.Throws<OdbcException>(() => source.GetScalar(Arbres.Manifestations(), new object[0]));
            Assert.Equal(new[] { false, true, true }, essais);
        }

        [Fact]
        public void Trace_SqlClient_DeclareLesParametresDuTexte()
        {
            // The server at port 1, with a one-second timeout, cannot be reached, yet the trace is
            // captured before the SqlException surfaces. SqlClient text declares and sets @p1
            // where ODBC shows '?'.
            SqlRelationalSource source = new SqlRelationalSource("Server=127.0.0.1,1;Database=norverex;User Id=norverex;Password=norverex;Connect Timeout=1", new TransactSqlDriver());
            string trace = null;
            source.QueryTrace += (s, e) => trace = e.Query;

            Assert.Throws<SqlException>(() => source.ExecuteCount(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = ?").AsQuery(), new object[] { 201 }));

            Assert.StartsWith("declare @p1 int" + Environment.NewLine + "set @p1 = '201'", trace);
            Assert.EndsWith("[m].IdManifestation = @p1) C", trace);
        }
    }
}
