/*
 * Builds an in-memory DataSetRelationalStore with three clients and four orders and checks both
 * its table management and the relational operators evaluated against its DataSet. Rows enter
 * through CreateRow or FillTable into entity tables whose keys come from the column definitions.
 * Queries start from ScanQuery, renamed to the correlations c and o, then are combined with
 * Filter, Join, Sort, GroupBy and Project and run with Fill, ExecuteCount, GetScalar or
 * ExecuteReader. Remplir and Colonne turn each result into a table and a string column for the
 * asserts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Mivirio.Expression;
using Mivirio.Relational;
using Xunit;

namespace Backend.Tests.Relational
{
    /// <summary>
    /// Le magasin en mémoire (DataSetRelationalStore) : tables d'entités, index, import, et requêtes évaluées sur le DataSet.
    /// </summary>
    public class DataSetRelationalStoreTests
    {
        /// <summary>
        /// Id is marked Unique, and the GetTable tests expect it to become the entity table's
        /// primary key; with no unique column the key spans every column.
        /// </summary>
        private static readonly DataColumn[] ColClient =
        {
            new DataColumn("Id", typeof(int)) { Unique = true },
            new DataColumn("Nom", typeof(string)),
            new DataColumn("Ville", typeof(string)),
        };

        private static readonly DataColumn[] ColCommande =
        {
            new DataColumn("Id", typeof(int)) { Unique = true },
            new DataColumn("ClientId", typeof(int)),
            new DataColumn("Montant", typeof(int)),
        };

        /// <summary>
        /// Empty argument array for queries without placeholders; Remplir substitutes it when pArgs
        /// is null.
        /// </summary>
        private static readonly object[] SansArgument = new object[0];

        /// <summary>
        /// Clients 1 Dupont Lyon, 2 Martin Paris, 3 Durand Lyon ; commandes 10 (1, 100), 11 (1, 50), 12 (2, 70), 13 (9, 5).
        /// </summary>
        private static DataSetRelationalStore Magasin()
        {
            DataSetRelationalStore magasin = new DataSetRelationalStore();
            Ajouter(magasin, "Client", ColClient, 1, "Dupont", "Lyon");
            Ajouter(magasin, "Client", ColClient, 2, "Martin", "Paris");
            Ajouter(magasin, "Client", ColClient, 3, "Durand", "Lyon");
            Ajouter(magasin, "Commande", ColCommande, 10, 1, 100);
            Ajouter(magasin, "Commande", ColCommande, 11, 1, 50);
            Ajouter(magasin, "Commande", ColCommande, 12, 2, 70);
            // Order 13 points to client 9, which has no row, so inner joins drop it and the outer
            // join keeps it with a null Nom.
            Ajouter(magasin, "Commande", ColCommande, 13, 9, 5);
            return magasin;
        }

        private static void Ajouter(DataSetRelationalStore pMagasin, string pTable, ICollection pColonnes, params object[] pValeurs)
        {
            // Values are assigned by position, so they must follow the order of pColonnes.
            pMagasin.CreateRow(pTable, pColonnes).ItemArray = pValeurs;
        }

        private static RelationalOperator Clients()
        {
            // Renaming to c lets filters and projections qualify Client columns as c.Nom, c.Ville
            // and so on.
            return new ScanQuery("Client", ColClient).Rename("c");
        }

        private static RelationalOperator Commandes()
        {
            return new ScanQuery("Commande", ColCommande).Rename("o");
        }

        /// <summary>
        /// Commandes "o" jointes à leur client "c".
        /// </summary>
        private static RelationalOperator CommandesClients(bool pExterne = false)
        {
            // Joins o.ClientId to Id on an unrenamed Client scan, naming the sides o and c; inner
            // by default, so order 13 is dropped, while pExterne true keeps it.
            return Commandes().Join(pExterne, "ClientId", new ScanQuery("Client", ColClient), "Id", "o", "c", JoinHint.None);
        }

        /// <summary>
        /// Runs pRequete through any IRelationalSource into a fresh table; a null pArgs becomes the
        /// empty array.
        /// </summary>
        private static DataTable Remplir(IRelationalSource pSource, RelationalQuery pRequete, object pArgs = null)
        {
            DataTable resultat = Mivirio.Data.DataUtils.CreateCaseInsesitiveDataTable();
            pSource.Fill(pRequete, pArgs ?? SansArgument, resultat);
            return resultat;
        }

        private static string[] Colonne(DataTable pTable, string pNom)
        {
            // Select() with no filter returns current rows only, so deleted rows are left out, and
            // orders them by primary key when the table has one; Convert.ToString turns DBNull
            // into an empty string.
            return pTable.Select().Select(r => Convert.ToString(r[pNom])).ToArray();
        }

        private static SelectExpression Champ(string pQualifiant, string pNom, string pAlias = "")
        {
            // An empty qualifier names an unqualified column, and an empty alias keeps the
            // column's own name.
            return new SelectExpression(new ExpressionName(pQualifiant, pNom), pAlias);
        }

        // ---- le magasin

        [Fact]
        public void GetTable_CreeLaTableDEntitesUneFoisAvecSaCle()
        {
            DataSetRelationalStore magasin = Magasin();
            // The first GetTable with columns creates the table and its Id key; later calls with
            // null columns return the same instance, and an unknown name with null columns returns
            // null instead of creating a table.
            EntityDataTable table = magasin.GetTable("Client", ColClient);

            Assert.Same(table, magasin.GetTable("Client", null));
            Assert.Equal(new[] { "Id" }, table.PrimaryKey.Select(c => c.ColumnName));
            Assert.Equal(3, table.Rows.Count);
            Assert.IsType<EntityRow>(table[0]);
            // The lowercase "nom" resolves through ADO.NET's case-insensitive column lookup.
            Assert.Equal("Martin", table.Rows.Find(2)["nom"]);
            Assert.Null(magasin.GetTable("Inconnue", null));
        }

        [Fact]
        public void GetIndex_VueTrieeGardeeEtLignesSupprimees()
        {
            DataSetRelationalStore magasin = Magasin();
            // The index is a sorted DataView cached per table and column list: on (ClientId,
            // Montant) the rows come as 11 (1, 50), 10 (1, 100), 12 (2, 70), 13 (9, 5).
            DataView index = magasin.GetIndex("Commande", "ClientId, Montant");

            Assert.Same(index, magasin.GetIndex("Commande", "ClientId, Montant"));
            Assert.Equal(new object[] { 11, 10, 12, 13 }, index.Cast<DataRowView>().Select(v => v["Id"]));
            // AcceptChanges comes first so that Delete marks row 10 as Deleted instead of removing
            // an added row; the view is expected to keep it, still with 4 rows and (1, 100) at
            // position 1.
            magasin.GetTable("Commande", null).AcceptChanges();
            magasin.GetTable("Commande", null).Rows.Find(10).Delete();
            Assert.Equal(4, index.Count);
            Assert.Equal(1, index.Find(new object[] { 1, 100 }));
            Assert.Null(magasin.GetIndex("Inconnue", "Id"));
        }

        [Fact]
        public void Clone_MagasinSurUnAutreDataSet()
        {
            DataSetRelationalStore magasin = Magasin();
            DataSet autre = new DataSet();

            // The clone works on the given DataSet: a row created through it lands in that
            // DataSet's Client table, and the original store keeps its 3 clients.
            IDataSetRelationalStore clone = magasin.Clone(autre);
            clone.CreateRow("Client", ColClient)["Id"] = 7;

            Assert.Same(autre, clone.DataSet);
            Assert.Equal(1, autre.Tables["Client"].Rows.Count);
            Assert.Equal(3, magasin.GetTable("Client", null).Rows.Count);
        }

        [Fact]
        public void ExtendedProperty_RangeeDansLaTableOmbreParCle()
        {
            DataSetRelationalStore magasin = Magasin();
            EntityRow dupont = magasin.GetTable("Client", null)[0];
            EntityRow martin = magasin.GetTable("Client", null)[1];

            // An unset extended property reads as 0, as for Martin below.
            Assert.Equal(0, dupont.GetExtendedProperty("Commandes"));
            dupont.SetExtendedProperty("Commandes", 3);

            Assert.Equal(3, dupont.GetExtendedProperty("Commandes"));
            Assert.Equal(0, martin.GetExtendedProperty("Commandes"));
            // The value is not a column of Client; it is stored in a shadow table named Client
            // plus "pls", keyed like the entity, so row 1 there holds Dupont's 3.
            Assert.Equal(3, magasin.DataSet.Tables["Clientpls"].Rows.Find(1)["Commandes"]);
        }

        [Fact]
        public void CreateRow_ApresDispose_ContextePerdu()
        {
            DataSetRelationalStore magasin = Magasin();
            magasin.Dispose();

            // After Dispose, CreateRow throws ContextPerduException and GetIndex returns null
            // instead of building a view.
            ContextPerduException ex = Assert.Throws<ContextPerduException>(() => magasin.CreateRow("Client", ColClient));
            Assert.Equal("Contexte perdu", ex.Message);
            Assert.Null(magasin.GetIndex("Client", "Id"));
        }

        // ---- les requêtes sur le DataSet

        [Fact]
        public void Fill_FiltreAvecArgument_RendLesLignesQualifieesSansAlias()
        {
            // The ? is bound to Lyon; the result columns keep their short names Id, Nom and Ville
            // even though the scan is renamed c.
            DataTable lyon = Remplir(Magasin(), Clients().Filter("c.Ville = ?").AsQuery(), new object[] { "Lyon" });

            Assert.Equal(new[] { "Id", "Nom", "Ville" }, lyon.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Dupont", "Durand" }, Colonne(lyon, "Nom"));
        }

        [Fact]
        public void Fill_JointureTriee_RendLesLignes()
        {
            // Descending by amount: 100 Dupont, 70 Martin, 50 Dupont; order 13 (5) is gone because
            // client 9 does not exist.
            RelationalOperator jointure = CommandesClients()
                .Sort(new[] { new SortExpression(new ExpressionName("o", "Montant"), ScannerToken.Desc) });

            DataTable lignes = Remplir(Magasin(), jointure.Project(Champ("c", "Nom"), Champ("o", "Montant")));

            Assert.Equal(new[] { "Dupont", "Martin", "Dupont" }, Colonne(lignes, "Nom"));
            Assert.Equal(new[] { "100", "70", "50" }, Colonne(lignes, "Montant"));
        }

        [Fact]
        public void Fill_JointureCommeRequete_LaPremiereColonneDeMemeNomGardeLeNomCourt()
        {
            DataTable lignes = Remplir(Magasin(), CommandesClients().AsQuery());

            // With no projection both sides' columns are returned; Id exists on both, so only the
            // second one is qualified as c.Id, while Nom and Ville keep their short names.
            Assert.Equal(new[] { "Id", "ClientId", "Montant", "c.Id", "Nom", "Ville" }, lignes.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "10", "11", "12" }, Colonne(lignes, "Id"));
            Assert.Equal(new[] { "1", "1", "2" }, Colonne(lignes, "c.Id"));
        }

        [Fact]
        public void Fill_GroupByTrieSurLAgregat_SommeEtNombreParVille()
        {
            RelationalOperator jointure = CommandesClients();
            SelectExpression[] champs =
            {
                Champ("c", "Ville"),
                new SelectExpression(new ExpressionFunction("sum", new ExpressionName("o", "Montant")), "Total"),
                new SelectExpression(new ExpressionFunction("count", new ExpressionName("", "*")), "Nombre"),
            };
            // Grouping by c.Ville over the inner join: Lyon gets orders 10 and 11 (100 + 50 = 150,
            // count 2; Durand has none) and Paris gets 12 (70, count 1); the ascending sort on the
            // Total alias, named with an empty qualifier, puts Paris first.
            RelationalOperator parVille = jointure.GroupBy(jointure, champs, new[] { new GroupByExpression(new ExpressionName("c", "Ville")) }, null)
                .Sort(new[] { new SortExpression(new ExpressionName("", "Total"), ScannerToken.Asc) });

            DataTable lignes = Remplir(Magasin(), parVille.Project(champs));

            Assert.Equal(new[] { "Paris", "Lyon" }, Colonne(lignes, "Ville"));
            Assert.Equal(new[] { "70", "150" }, Colonne(lignes, "Total"));
            Assert.Equal(new[] { "1", "2" }, Colonne(lignes, "Nombre"));
        }

        [Fact]
        public void Fill_GroupByHavingAvecArgument_EvalueSurLesGroupes()
        {
            RelationalOperator jointure = CommandesClients();
            SelectExpression[] champs =
            {
                Champ("c", "Ville"),
                new SelectExpression(new ExpressionFunction("sum", new ExpressionName("o", "Montant")), "Total"),
                new SelectExpression(new ExpressionFunction("count", new ExpressionName("o", "Id")), "Nombre"),
            };
            // The ? in the having condition is bound from the Fill arguments (100) and evaluated
            // per group: Lyon's 150 passes, Paris's 70 does not.
            HavingExpression plusDeCent = new HavingExpression(Arbres.Condition("sum(o.Montant) > ?"));

            DataTable lignes = Remplir(Magasin(), jointure.GroupBy(jointure, champs, new[] { new GroupByExpression(new ExpressionName("c", "Ville")) }, plusDeCent).Project(champs), new object[] { 100 });

            // count(o.Id) counts Lyon's two orders, giving Lyon:150:2.
            Assert.Equal(new[] { "Lyon:150:2" }, lignes.Select().Select(r => string.Join(":", r.ItemArray)));
        }

        [Fact]
        public void Fill_Union_AjouteLesLignesDesDeuxRequetes()
        {
            RelationalQuery lyon = Clients().Filter("c.Ville = 'Lyon'").AsQuery();
            RelationalQuery paris = Clients().Filter("c.Ville = 'Paris'").AsQuery();

            // Rows of the first query come first: Martin from paris, then Dupont and Durand from
            // lyon.
            DataTable lignes = Remplir(Magasin(), new UnionQuery(paris, lyon, ColClient));

            Assert.Equal(new[] { "Martin", "Dupont", "Durand" }, Colonne(lignes, "Nom"));
        }

        [Fact]
        public void Fill_DansUnDataSet_TableNommeeReprisePuisTableAjoutee()
        {
            DataSetRelationalStore magasin = Magasin();
            DataSet resultat = new DataSet();
            RelationalQuery paris = Clients().Filter("c.Ville = 'Paris'").AsQuery();

            magasin.Fill(paris, SansArgument, resultat, "Clients");
            // With a table name the second Fill reuses the Clients table and appends to it, giving
            // Martin twice; the unnamed Fill adds a new table, for 2 in all.
            magasin.Fill(paris, SansArgument, resultat, "Clients");
            magasin.Fill(paris, SansArgument, resultat);

            Assert.Equal(2, resultat.Tables.Count);
            Assert.Equal(new[] { "Martin", "Martin" }, Colonne(resultat.Tables["Clients"], "Nom"));
            Assert.Equal(new[] { "Martin" }, Colonne(resultat.Tables[1], "Nom"));
        }

        [Fact]
        public void ExecuteCountEtGetScalar_SurLaRequeteProjetee()
        {
            DataSetRelationalStore magasin = Magasin();
            // Montant >= 70 matches orders 10 (100) and 12 (70): the count is 2, and GetScalar
            // returns the first column of the first row, 100.
            RelationalQuery grosses = Commandes().Filter("o.Montant >= ?").Project(Champ("o", "Montant"));

            Assert.Equal(2L, magasin.ExecuteCount(grosses, new object[] { 70 }));
            Assert.Equal(100, magasin.GetScalar(grosses, new object[] { 70 }));
            // With 1000 nothing matches, and GetScalar returns null rather than DBNull.
            Assert.Null(magasin.GetScalar(grosses, new object[] { 1000 }));
        }

        [Fact]
        public void Fill_OnQueryRemplaceLaRequete()
        {
            DataSetRelationalStore magasin = Magasin();
            // The handler swaps the query before it runs, so asking for every client returns only
            // Martin from the Paris filter.
            magasin.OnQuery += (sender, e) => e.Query = Clients().Filter("c.Ville = 'Paris'").AsQuery();

            Assert.Equal(new[] { "Martin" }, Colonne(Remplir(magasin, Clients().AsQuery()), "Nom"));
        }

        [Fact]
        public void ExecuteReaderEtExecuteCount_OnQueryLeveUneSeuleFois()
        {
            DataSetRelationalStore magasin = Magasin();
            RelationalQuery clients = Clients().AsQuery();
            List<RelationalQuery> vues = new List<RelationalQuery>();
            // Records the query it receives and swaps in the Lyon filter; each of the three calls
            // below is expected to raise it exactly once with the caller's original query.
            magasin.OnQuery += (sender, e) =>
            {
                vues.Add(e.Query);
                e.Query = Clients().Filter("c.Ville = 'Lyon'").AsQuery();
            };

            using (IDataReader lecteur = magasin.ExecuteReader(clients, SansArgument))
            {
                // The Lyon filter yields exactly two rows, so the third Read returns false.
                Assert.True(lecteur.Read() && lecteur.Read() && !lecteur.Read());
            }
            Assert.Equal(2L, magasin.ExecuteCount(clients, SansArgument));
            // A Hashtable is accepted as the argument container, like an object array.
            Assert.Equal(2L, magasin.ExecuteCount(clients, new Hashtable()));
            Assert.Equal(new[] { clients, clients, clients }, vues);
        }

        [Fact]
        public void Fill_Projection_NomCourtAliasEtAmbiguite()
        {
            DataSetRelationalStore magasin = Magasin();
            RelationalOperator jointure = CommandesClients();

            // The unqualified lowercase "nom" is found on the c side and renamed Client.
            DataTable lignes = Remplir(magasin, jointure.Project(Champ("o", "Montant"), Champ("", "nom", "Client")));

            Assert.Equal(new[] { "Montant", "Client" }, lignes.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Dupont", "Dupont", "Martin" }, Colonne(lignes, "Client"));
            // Id exists on both sides of the join, so an unqualified Id must fail as ambiguous;
            // c.Age is no column and fails as not found.
            Assert.Contains("ambiguous", Assert.Throws<Exception>(() => Remplir(magasin, jointure.Project(Champ("", "Id")))).Message);
            Assert.Contains("not found", Assert.Throws<Exception>(() => Remplir(magasin, jointure.Project(Champ("c", "Age")))).Message);
        }

        [Fact]
        public void Fill_Projection_ColonnesDansLOrdreDeLaSelection()
        {
            // Columns follow the order of the selection, and the alias Somme replaces Montant;
            // rows follow the order of the orders.
            DataTable lignes = Remplir(Magasin(), CommandesClients().Project(Champ("c", "Nom"), Champ("o", "Montant", "Somme")));

            Assert.Equal(new[] { "Nom", "Somme" }, lignes.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Dupont:100", "Dupont:50", "Martin:70" }, lignes.Select().Select(r => string.Join(":", r.ItemArray)));
        }

        [Fact]
        public void Fill_TopDistinctEtArgumentsInconnus()
        {
            DataSetRelationalStore magasin = Magasin();
            RelationalQuery clients = Clients().AsQuery();
            // TopCount 2 keeps the first two clients, Dupont and Martin.
            clients.TopCount = 2;

            Assert.Equal(new[] { "Dupont", "Martin" }, Colonne(Remplir(magasin, clients), "Nom"));
            clients.Distinct = true;
            // Distinct is not implemented here, and a bare int as the argument container throws
            // NotSupportedException.
            Assert.Throws<NotImplementedException>(() => Remplir(magasin, clients));
            Assert.Throws<NotSupportedException>(() => magasin.Fill(Clients().AsQuery(), 42, new DataTable()));
        }

        [Fact]
        public void Fill_JointureExterne_GardeLesOrphelinsEtToutesLesCorrespondances()
        {
            DataSetRelationalStore magasin = Magasin();
            RelationalOperator externe = CommandesClients(true);
            RelationalOperator parClient = Clients()
                .Join(false, "Id", new ScanQuery("Commande", ColCommande), "ClientId", "c", "o", JoinHint.None);

            // The outer join keeps all four orders; order 13 gets DBNull as Nom.
            DataTable orphelins = Remplir(magasin, externe.Project(Champ("o", "Id"), Champ("c", "Nom")));
            DataTable commandes = Remplir(magasin, parClient.Project(Champ("c", "Nom"), Champ("o", "Id", "Commande")));

            Assert.Equal(new[] { "10", "11", "12", "13" }, Colonne(orphelins, "Id"));
            Assert.Equal(DBNull.Value, orphelins.Rows[3]["Nom"]);
            Assert.Equal(new[] { "Dupont", "Dupont", "Martin" }, Colonne(commandes, "Nom"));
            // Starting from clients, Durand has no order and is dropped; the order ids are sorted
            // before comparing because their order within a client is not asserted.
            Assert.Equal(new[] { "10", "11", "12" }, Colonne(commandes, "Commande").OrderBy(n => n));
            // Naming the right side Parent is expected to throw.
            Assert.Throws<Exception>(() => Remplir(magasin, Clients().Join(false, "Id", new ScanQuery("Commande", ColCommande), "ClientId", "c", "Parent", JoinHint.None).AsQuery()));
        }

        [Fact]
        public void Fill_GroupBy_MinEtMaxIgnorentLesMontantsNuls()
        {
            DataSetRelationalStore magasin = Magasin();
            // Order 14 for client 2 has a null Montant; min and max skip it, so client 2 gets 70
            // for both, client 1 gets 50 and 100, and client 9 gets 5 for both.
            Ajouter(magasin, "Commande", ColCommande, 14, 2, null);
            SelectExpression[] champs =
            {
                Champ("o", "ClientId"),
                new SelectExpression(new ExpressionFunction("min", new ExpressionName("o", "Montant")), "Mini"),
                new SelectExpression(new ExpressionFunction("max", new ExpressionName("o", "Montant")), "Maxi"),
            };
            RelationalOperator commandes = Commandes();

            DataTable lignes = Remplir(magasin, commandes.GroupBy(commandes, champs, new[] { new GroupByExpression(new ExpressionName("o", "ClientId")) }, null).Project(champs));

            Assert.Equal(new[] { "1", "2", "9" }, Colonne(lignes, "ClientId"));
            Assert.Equal(new[] { "50", "70", "5" }, Colonne(lignes, "Mini"));
            Assert.Equal(new[] { "100", "70", "5" }, Colonne(lignes, "Maxi"));
        }

        /// <summary>
        /// Values chosen to match client ids, Bas 1 and Haut 3, so enum arguments are expected to
        /// compare by their numeric value.
        /// </summary>
        private enum Niveau { Bas = 1, Haut = 3 }

        [Fact]
        public void Fill_Filtre_ArgumentsEcritsSelonLeurTypeEnCultureFrancaise()
        {
            DataColumn[] colonnes =
            {
                new DataColumn("Id", typeof(int)) { Unique = true },
                new DataColumn("Libelle", typeof(string)),
                new DataColumn("Jour", typeof(DateTime)),
                new DataColumn("Taux", typeof(decimal)),
                new DataColumn("Code", typeof(Guid)),
            };
            Guid code = Guid.NewGuid();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // fr-FR uses a comma as decimal separator; the previous culture is restored in finally
            // so later tests on this thread keep their own.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                DataSetRelationalStore magasin = new DataSetRelationalStore();
                // Row 1 uses 1 March while rows 2 and 3 use 3 January, so a date read with day and
                // month swapped would match the wrong rows; the apostrophe in D'Artagnan must
                // still match.
                Ajouter(magasin, "Mesure", colonnes, 1, "D'Artagnan", new DateTime(2024, 3, 1), 1234.5m, code);
                Ajouter(magasin, "Mesure", colonnes, 2, "Autre", new DateTime(2024, 1, 3), 2m, Guid.NewGuid());
                Ajouter(magasin, "Mesure", colonnes, 3, "Autre", new DateTime(2024, 1, 3), 2m, Guid.NewGuid());
                RelationalOperator mesures = new ScanQuery("Mesure", colonnes).Rename("m");
                Func<string, object, string[]> ids = (pFiltre, pArgs) => Colonne(Remplir(magasin, mesures.Filter(pFiltre).AsQuery(), pArgs), "Id");

                Assert.Equal(new[] { "1" }, ids("m.Libelle = ? and m.Jour = ? and m.Taux = ? and m.Code = ?", new object[] { "D'Artagnan", new DateTime(2024, 3, 1), 1234.5m, code }));
                // The array fills the in list with 1 and 3, and Niveau.Bas compares as 1, so ids 1
                // and 3 match.
                Assert.Equal(new[] { "1", "3" }, ids("m.Id in (?) or m.Id = ?", new object[] { new object[] { 1, 3 }, Niveau.Bas }));
                // Named arguments come from a Hashtable keyed by the placeholder, here @haut bound
                // to Haut, which is 3.
                Assert.Equal(new[] { "3" }, ids("m.Id = @haut", new Hashtable { { "@haut", Niveau.Haut } }));
                // Two placeholders with only one argument fail with too few arguments.
                Assert.Equal("too few arguments", Assert.Throws<Exception>(() => ids("m.Id = ? or m.Id = ?", new object[] { 1 })).Message);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GetTable_CleSurToutesLesColonnesSansColonneUnique_EtTableCreeeParUnScan()
        {
            DataSetRelationalStore magasin = new DataSetRelationalStore();
            DataColumn[] sansCle = { new DataColumn("Code", typeof(string)), new DataColumn("Rang", typeof(int)) };

            // Lien has no unique column, so its key is expected to span both Code and Rang.
            magasin.CreateRow("Lien", sansCle).ItemArray = new object[] { "A", 1 };
            // The store has no Client table yet, so the scan returns no rows but creates the table
            // from ColClient, with an int Id as key.
            DataTable vide = Remplir(magasin, Clients().AsQuery());

            Assert.Equal(new[] { "Code", "Rang" }, magasin.GetTable("Lien", null).PrimaryKey.Select(c => c.ColumnName));
            Assert.Equal(0, vide.Rows.Count);
            Assert.Equal(typeof(int), magasin.GetTable("Client", null).Columns["Id"].DataType);
            Assert.Equal(new[] { "Id" }, magasin.GetTable("Client", null).PrimaryKey.Select(c => c.ColumnName));
        }

        [Fact]
        public void Fill_FiltreAvecArgumentNul_ComparaisonANulSansLigne()
        {
            // A null argument makes c.Ville = ? match nothing, so only the c.Id = 2 branch returns
            // Martin.
            DataTable lignes = Remplir(Magasin(), Clients().Filter("c.Ville = ? or c.Id = ?").AsQuery(), new object[] { null, 2 });

            Assert.Equal(new[] { "Martin" }, Colonne(lignes, "Nom"));
        }

        [Fact]
        public void Xml_RenommageRelu_TypesColonnesEtParentRetablis()
        {
            XmlSerializer serialiseur = new XmlSerializer(typeof(AliasOperator));
            StringWriter texte = new StringWriter();
            // Round-trips the renamed scan through XmlSerializer; after reading, the scan's Parent
            // must point back to the alias, the column types and the c correlation must be
            // restored, and a filter must still run on it.
            serialiseur.Serialize(texte, Clients());

            AliasOperator relu = (AliasOperator)serialiseur.Deserialize(new StringReader(texte.ToString()));

            Assert.Same(relu, relu.Source.Parent);
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(string) }, ((ScanQuery)relu.Source).DataColumnInfos.Select(c => c.Type));
            Assert.Equal(new[] { "c" }, relu.Correlations.Cast<string>());
            Assert.Equal(new[] { "Dupont", "Durand" }, Colonne(Remplir(Magasin(), relu.Filter("c.Ville = 'Lyon'").AsQuery()), "Nom"));
        }

        [Fact]
        public void FillTable_ImporteSeulementLesLignesDontLaCleManque()
        {
            DataSetRelationalStore magasin = Magasin();
            DataColumn[] colPays = { new DataColumn("Code", typeof(string)) { Unique = true }, new DataColumn("Nom", typeof(string)) };
            magasin.CreateRow("Pays", colPays).ItemArray = new object[] { "33", "France" };
            magasin.DataSet.AcceptChanges();
            // After AcceptChanges, deleting Durand leaves a Deleted row with key 3 rather than
            // removing it.
            magasin.GetTable("Client", null).Rows.Find(3).Delete();
            DataTable lus = new DataTable();
            lus.Columns.Add("Id", typeof(int));
            lus.Columns.Add("Code", typeof(int));
            lus.Columns.Add("Nom", typeof(string));
            // Id 2 and 3 already exist in Client (3 only as a deleted row), the third row has no
            // Id, and 5 is new; for Pays, Code 33 exists while 41 and 44 do not.
            lus.Rows.Add(2, 33, "Relu");
            lus.Rows.Add(3, 33, "Relu");
            lus.Rows.Add(null, 44, "SansCle");
            lus.Rows.Add(5, 41, "Suisse");

            // Only rows whose key is missing are expected to be imported: Client gains Suisse (5)
            // while 2, 3 and the null Id are skipped; Pays gains 41 and 44, the int 33 matching
            // the string key 33.
            magasin.FillTable("Client", ColClient, new DataView(lus));
            magasin.FillTable("Pays", colPays, new DataView(lus));

            // Colonne reads current rows in key order, so Durand stays deleted and Pays lists 33,
            // 41, 44 as France, Suisse, SansCle.
            Assert.Equal(new[] { "Dupont", "Martin", "Suisse" }, Colonne(magasin.GetTable("Client", null), "Nom"));
            Assert.Equal(new[] { "France", "Suisse", "SansCle" }, Colonne(magasin.GetTable("Pays", null), "Nom"));
        }
    }
}
