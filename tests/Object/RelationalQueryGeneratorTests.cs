/*
 * Translates object queries into SQL and runs them against MariaDB. xUnit builds a new instance
 * for each fact, so the constructor resets the author, book, theme, link and order tables and
 * inserts the same small data set before every test. Each test usually does three things: it
 * compares the exact text that Objets.MySql or Objets.TransactSql produces, runs the same query
 * through _Source with Lignes or Executer, and reads the result back with Valeurs or Lignes.
 * Placeholders {0}, {1} in the expected SQL mark where the positional ? arguments are bound, in
 * the order they appear in the object query.
 */
using System;
using System.Data;
using System.Linq;
using Backend.Tests.Apps4;
using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les requêtes objet traduites en requêtes relationnelles (RelationalQueryGenerator, stratégie Remote2), leur SQL
    /// (MySqlDriver, TransactSqlDriver) et leur exécution sur MariaDB : clé étrangère, son inverse, table de liens,
    /// entité abstraite (union de ses sous-types).
    /// </summary>
    public class RelationalQueryGeneratorTests
    {
        /// <summary>
        /// These OIDs are both inserted by the constructor and used as expected values, so
        /// assertions can be built by concatenating them.
        /// </summary>
        private const string Hugo = "a0000000-0000-0000-0000-000000000101";
        private const string Zola = "a0000000-0000-0000-0001-000000000101";
        private const string Miserables = "b0000000-0000-0000-0000-000000000102";
        private const string Germinal = "b0000000-0000-0000-0001-000000000102";

        /// <summary>
        /// Executes queries with the MySQL dialect. The SQL-text assertions cover the T-SQL form
        /// separately, but only the MySQL form is actually run.
        /// </summary>
        private readonly OdbcRelationalSource _Source = new OdbcRelationalSource(Donnees.ConnectionString, new MySqlDriver());

        public RelationalQueryGeneratorTests()
        {
            // Link rows and books are deleted before the themes and authors they point to.
            foreach (string table in new[] { "ObjetLivreTheme", "ObjetTheme", "ObjetLivre", "ObjetAuteur", "ObjetClient", "ObjetCommandeWeb", "ObjetCommandeMagasin" })
            {
                Donnees.Scalar("DELETE FROM " + table);
            }
            // The ? placeholders are bound in order, so the first author row gets Hugo and the
            // second gets Zola.
            Donnees.Scalar("INSERT INTO ObjetAuteur VALUES (?, 'Hugo'), (?, 'Zola')", Hugo, Zola);
            // Values are OID, title, page count and author OID: Misérables has 1500 pages by Hugo,
            // and Germinal has 600 pages by Zola.
            Donnees.Scalar("INSERT INTO ObjetLivre VALUES (?, 'Les Misérables', 1500, ?), (?, 'Germinal', 600, ?)", Miserables, Hugo, Germinal, Zola);
            Donnees.Scalar("INSERT INTO ObjetTheme VALUES (1, 'Roman'), (2, 'Histoire')");
            // Only Misérables is linked, to theme 1. Histoire has no book and Germinal has no
            // theme, which is why the link-table join yields a single row.
            Donnees.Scalar("INSERT INTO ObjetLivreTheme VALUES (?, 1)", Miserables);
        }

        /// <summary>
        /// Runs an object query and returns each row as its values joined with ':'. The rows are
        /// sorted so assertions don't depend on the order the database returns them in.
        /// </summary>
        private string[] Lignes(string pOql, params object[] pArguments)
        {
            DataTable table = new DataTable();
            _Source.Fill(Objets.Relationnelle(pOql), pArguments, table);
            // DBNull.ToString() is empty, so a null column leaves a trailing colon, for example
            // "Germinal:".
            return table.Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)).OrderBy(l => l).ToArray();
        }

        private void Executer(string pOql, params object[] pArguments)
        {
            _Source.ExecuteNonQuery(Objets.Relationnelle(pOql), pArguments);
        }

        private static string Valeurs(string pSql)
        {
            return Convert.ToString(Donnees.Scalar(pSql));
        }

        [Fact]
        public void Select_ReferenceParCleEtrangere_JointureSurLaColonne()
        {
            // Following the l.Auteur path becomes a join from the author's OID to the book's
            // IdAuteur column.
            const string oql = "select l.Titre, a.Nom from ObjetLivre l, l.Auteur a where a.Nom = ? order by l.Titre";

            Assert.Equal("select `l`.Titre,`a`.Nom from ObjetLivre `l` join ObjetAuteur `a` on `a`.OID = `l`.IdAuteur where `a`.Nom = {0} order by `l`.Titre",
                Objets.MySql(oql));
            // The T-SQL driver writes "inner join" followed by two spaces, and the comparison is
            // exact.
            Assert.Equal("select [l].Titre,[a].Nom from ObjetLivre [l] inner join  ObjetAuteur [a] on [a].OID = [l].IdAuteur where [a].Nom = {0} order by [l].Titre",
                Objets.TransactSql(oql));
            Assert.Equal(new[] { "Les Misérables:Hugo" }, Lignes(oql, "Hugo"));
        }

        [Fact]
        public void Select_ReferenceInverse_JointureDepuisLaCible()
        {
            const string oql = "select a.Nom, l.Titre from ObjetAuteur a, a.Livres l where l.Pages > ?";

            // The inverse role a.Livres joins in the opposite direction, and the property Pages
            // maps to the column NbPages. With 100 as the argument, both books pass.
            Assert.Equal("select `a`.Nom,`l`.Titre from ObjetAuteur `a` join ObjetLivre `l` on `l`.IdAuteur = `a`.OID where `l`.NbPages > {0}",
                Objets.MySql(oql));
            Assert.Equal(new[] { "Hugo:Les Misérables", "Zola:Germinal" }, Lignes(oql, 100));
        }

        [Fact]
        public void Select_TableDeLiens_DeuxJointures()
        {
            const string oql = "select l.Titre, t.Libelle from ObjetLivre l, l.Themes t";

            // A link-table path needs two joins, and the link alias l_t is built from both path
            // aliases.
            Assert.Equal("select `l`.Titre,`t`.Libelle from ObjetLivre `l` join ObjetLivreTheme `l_t` on `l_t`.IdLivre = `l`.OID join ObjetTheme `t` on `t`.IdTheme = `l_t`.IdTheme",
                Objets.MySql(oql));
            Assert.Equal(new[] { "Les Misérables:Roman" }, Lignes(oql));
        }

        [Fact]
        public void Select_JointureExterne_GardeLesLivresSansAuteur()
        {
            // Clearing Germinal's author lets the left outer join keep it with an empty name.
            Donnees.Scalar("UPDATE ObjetLivre SET IdAuteur = NULL WHERE OID = ?", Germinal);
            const string oql = "select l.Titre, a.Nom from ObjetLivre l left join l.Auteur a";

            Assert.Equal("select `l`.Titre,`a`.Nom from ObjetLivre `l` left outer join ObjetAuteur `a` on `a`.OID = `l`.IdAuteur", Objets.MySql(oql));
            Assert.Equal(new[] { "Germinal:", "Les Misérables:Hugo" }, Lignes(oql));
        }

        [Fact]
        public void Select_EntitesEtCondition_ColonnesDesProprietesEtOid()
        {
            // Without a select list, each entity contributes its property columns aliased by
            // property name, plus its OID. The comma between entities becomes "on 1 = 1", and
            // l.Auteur = a turns into an IdAuteur = OID condition in the where clause.
            Assert.Equal("select `a`.Nom `Nom`,`a`.OID,`l`.Titre `Titre`,`l`.NbPages `Pages`,`l`.OID from ObjetAuteur `a` inner join ObjetLivre `l` on 1 = 1 where `l`.IdAuteur = `a`.OID",
                Objets.MySql("ObjetAuteur a, ObjetLivre l where l.Auteur = a"));
            Assert.Equal(new[] { "Hugo:" + Hugo + ":Les Misérables:1500:" + Miserables }, Lignes("ObjetAuteur a, ObjetLivre l where l.Auteur = a and a.Nom = 'Hugo'"));
        }

        [Fact]
        public void Select_GroupByHavingTopEtUnionAll()
        {
            // In MySQL, top 1 becomes a trailing LIMIT 1, while T-SQL keeps "select top 1".
            // count(l) counts the book's OID.
            Assert.Equal("select `a`.Nom,count(`l`.OID) `N` from ObjetLivre `l` join ObjetAuteur `a` on `a`.OID = `l`.IdAuteur group by `a`.Nom having count(`l`.OID) > 0 LIMIT 1",
                Objets.MySql("select top 1 a.Nom, count(l) as N from ObjetLivre l, l.Auteur a group by a.Nom having count(l) > 0"));
            Assert.Equal("select top 1 [a].Nom,count([l].OID) [N] from ObjetLivre [l] inner join  ObjetAuteur [a] on [a].OID = [l].IdAuteur group by [a].Nom having count([l].OID) > 0",
                Objets.TransactSql("select top 1 a.Nom, count(l) as N from ObjetLivre l, l.Auteur a group by a.Nom having count(l) > 0"));
            // union all merges book titles and author names into one column, giving four sorted
            // values.
            Assert.Equal(new[] { "Germinal", "Hugo", "Les Misérables", "Zola" },
                Lignes("select l.Titre from ObjetLivre l union all select a.Nom from ObjetAuteur a"));
            // Only Misérables has more than 1000 pages (1500 against 600), so only Hugo passes the
            // exists subquery.
            Assert.Equal(new[] { "Hugo" }, Lignes("select a.Nom from ObjetAuteur a where exists (select l from ObjetLivre l where l.Auteur = a and l.Pages > 1000)"));
        }

        [Fact]
        public void Update_ProprieteEtCleEtrangere()
        {
            // The where condition is moved into an OID in (...) subselect over a derived table
            // named subreq. Parameters are numbered in the order set, set, where.
            Assert.Equal("update `ObjetLivre` set `NbPages` = NbPages + {0}, `IdAuteur` = {1} where `ObjetLivre`.OID in ( select `subreq`.OID from ( select *  from ObjetLivre `ObjetLivre` where `ObjetLivre`.Titre = {2} ) `subreq` )",
                Objets.MySql("update ObjetLivre set ObjetLivre.Pages = ObjetLivre.Pages + ?, ObjetLivre.Auteur = ? where ObjetLivre.Titre = ?"));

            Executer("update ObjetLivre set ObjetLivre.Pages = ObjetLivre.Pages + ?, ObjetLivre.Auteur = ? where ObjetLivre.Titre = ?", 11, Hugo, "Germinal");

            // Germinal goes from 600 to 600 + 11 = 611 pages, and its author is now Hugo.
            Assert.Equal("611:" + Hugo, Valeurs("SELECT CONCAT(NbPages, ':', IdAuteur) FROM ObjetLivre WHERE OID = '" + Germinal + "'"));
        }

        [Fact]
        public void Update_TableDeLiens_AjouteEtRetireUnLien()
        {
            // += on a link collection becomes an insert ... select that adds one link row for each
            // matching book.
            Assert.Equal("insert into `ObjetLivreTheme` ( `IdLivre`,`IdTheme` )  select `ObjetLivre`.OID,{0} from ObjetLivre `ObjetLivre` where `ObjetLivre`.Titre = {1}",
                Objets.MySql("update ObjetLivre set ObjetLivre.Themes += ? where ObjetLivre.Titre = ?"));

            Executer("update ObjetLivre set ObjetLivre.Themes += ? where ObjetLivre.Titre = ?", 2, "Germinal");
            Executer("update ObjetLivre set ObjetLivre.Themes -= ? where ObjetLivre.Titre = ?", 1, "Les Misérables");

            // Theme 2 is added to Germinal and theme 1 is removed from Misérables, so exactly one
            // link row is left.
            Assert.Equal(Germinal + ":2", Valeurs("SELECT GROUP_CONCAT(IdLivre, ':', IdTheme) FROM ObjetLivreTheme"));
        }

        [Fact]
        public void InsertEtDelete()
        {
            Assert.Equal("insert into `ObjetTheme` ( `IdTheme`, `Libelle` ) values ( {0}, {1}) ", Objets.MySql("insert into ObjetTheme (IdTheme, Libelle) values (?, ?)"));
            // The delete joins the table to a derived table named subr that holds the OIDs of the
            // matching rows.
            Assert.Equal("delete `mainr` from `ObjetLivre` as `mainr` inner join (  select `ObjetLivre`.`OID` from ObjetLivre `ObjetLivre` where `ObjetLivre`.NbPages < {0} ) as `subr` on   `subr`.OID = `mainr`.OID",
                Objets.MySql("delete ObjetLivre where ObjetLivre.Pages < ?"));

            Executer("insert into ObjetTheme (IdTheme, Libelle) values (?, ?)", 3, "Poésie");
            // Germinal (600 pages) is below 1000 and is deleted. Misérables (1500) stays.
            Executer("delete ObjetLivre where ObjetLivre.Pages < ?", 1000);

            // ORDER BY inside GROUP_CONCAT keeps the expected string independent of row order.
            Assert.Equal("1:Roman,2:Histoire,3:Poésie", Valeurs("SELECT GROUP_CONCAT(IdTheme, ':', Libelle ORDER BY IdTheme) FROM ObjetTheme"));
            Assert.Equal(Miserables, Valeurs("SELECT GROUP_CONCAT(OID) FROM ObjetLivre"));
        }

        [Fact]
        public void EntiteAbstraite_UnionDesSousTypesPourLireModifierEtSupprimer()
        {
            // One client aged 40, with web orders of 10 and 30 and a store order of 20.
            Donnees.Scalar("INSERT INTO ObjetClient VALUES ('c1', 'Durand', 40)");
            Donnees.Scalar("INSERT INTO ObjetCommandeWeb VALUES ('w1', 10, 'c1', 'rue'), ('w2', 30, 'c1', 'avenue')");
            Donnees.Scalar("INSERT INTO ObjetCommandeMagasin VALUES ('m1', 20, 'c1', 'Lyon')");

            // The abstract ObjetCommande is read as a union all of both subtype tables, with their
            // shared columns aliased, wrapped as the derived table o.
            Assert.Equal("select `c`.Nom,`o`.Montant from (SELECT OID `OID`,Montant `Montant`,IdClient `IdClient` from ObjetCommandeWeb `ObjetCommandeWeb` union all SELECT OID `OID`,Montant `Montant`,IdClient `IdClient` from ObjetCommandeMagasin `ObjetCommandeMagasin`) `o` join ObjetClient `c` on `c`.OID = `o`.IdClient where `c`.Age > {0}",
                Objets.MySql("select c.Nom, o.Montant from ObjetCommande o, o.Client c where c.Age > ?"));
            Assert.Equal(new[] { "Durand:10.00", "Durand:20.00", "Durand:30.00" }, Lignes("select c.Nom, o.Montant from ObjetCommande o, o.Client c where c.Age > ?", 18));
            // The !ObjetCommandeWeb qualifier narrows the collection to the web subtype, so only
            // w1 and w2 show up, with their addresses.
            Assert.Equal(new[] { "Durand:avenue", "Durand:rue" }, Lignes("select c.Nom, w.Adresse from ObjetClient c, c.Commandes!ObjetCommandeWeb w"));

            // The update sets w1 (10) and m1 (20) to 15. The delete then removes w2 (30), leaving
            // one row in each subtype table.
            Executer("update ObjetCommande set ObjetCommande.Montant = ? where ObjetCommande.Montant < 25", 15);
            Executer("delete ObjetCommande where ObjetCommande.Montant > 25");

            Assert.Equal("w1:15.00", Valeurs("SELECT GROUP_CONCAT(OID, ':', Montant) FROM ObjetCommandeWeb"));
            Assert.Equal("m1:15.00", Valeurs("SELECT GROUP_CONCAT(OID, ':', Montant) FROM ObjetCommandeMagasin"));
        }

        [Fact]
        public void Update_ReferenceMultipleSansPlusEgal_Echoue()
        {
            // Using a plain = on a multiple reference fails while the query is being generated,
            // before any SQL is produced.
            Exception erreur = Assert.Throws<Exception>(() => Objets.Relationnelle("update ObjetLivre set ObjetLivre.Themes = ? where ObjetLivre.Titre = ?"));

            Assert.Equal(" use += or -= for reference Themes", erreur.Message);
        }
    }
}
