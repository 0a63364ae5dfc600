/*
 * Builds the test trees (ScanQuery leaves with DataColumn schemas for three tables, parsed
 * expressions and conditions, single-key sorts and two UpdateQuery builders) and checks the SQL
 * that TransactSqlDriver, MySqlDriver and PlSql8Driver generate from them. Each argument appears
 * as a numbered {n} placeholder, and its number decides which argument it takes. The tests pin how
 * the dialects differ: bracketed, backquoted or bare names; join syntax; and TOP, LIMIT or ROWNUM.
 * They also pin the order in which markers of outer filters, subqueries and derived tables are
 * numbered. One test runs translated functions on MariaDB. The others only compare text.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Backend.Tests.Apps4;
using Mivirio.Expression;
using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;
using Xunit;

namespace Backend.Tests.Relational
{
    /// <summary>
    /// Les tables du schéma Norverex vues par les arbres de requêtes des tests.
    /// </summary>
    internal static class Arbres
    {
        public static ScanQuery Manifestations()
        {
            // The two columns are listed in the order in which an InsertQuery built from
            // DataColumns binds its two '?' values.
            return new ScanQuery("Manifestation", new[] { new DataColumn("IdManifestation", typeof(int)), new DataColumn("Libelle", typeof(string)) });
        }

        public static ScanQuery Representations()
        {
            // Only three of Representation's six columns are listed, so trees built on this scan
            // never select or write Debut, Fin or NbreAccesPossibles.
            return new ScanQuery("Representation", new[] { new DataColumn("CleNorverex", typeof(int)), new DataColumn("IdManifestation", typeof(int)), new DataColumn("LibelleSeance", typeof(string)) });
        }

        public static ScanQuery Liens()
        {
            return new ScanQuery("PointControleManifestation", new[] { new DataColumn("ClePointControl", typeof(int)), new DataColumn("IdManifestation", typeof(int)) });
        }

        public static ExpressionNode Expression(string pTexte)
        {
            // A new parser per call. ParseExpression handles value expressions such as "?",
            // "max(m.Libelle)" or function calls, while Condition uses ParseCondition for filters
            // and join conditions.
            return new ExpressionParser().ParseExpression(pTexte);
        }

        public static ExpressionNode Condition(string pTexte)
        {
            return new ExpressionParser().ParseCondition(pTexte);
        }

        public static SortExpression[] Tri(string pCorrelation, string pColonne, ScannerToken pSens)
        {
            // An empty correlation gives an unqualified name, which lets a sort target an output
            // alias such as Nombre.
            return new[] { new SortExpression(new ExpressionName(pCorrelation, pColonne), pSens) };
        }

        /// <summary>
        /// Ajout de liens (SET) ou retrait (SUBSTRACT) : le point de contrôle donné par l'argument pour chaque manifestation filtrée.
        /// </summary>
        public static UpdateQuery MiseAJourDesLiens(UpdateQuery.UpdateQueryTypes pType, string pFiltre)
        {
            // The expected T-SQL for SUBSTRACT shows how the two entries are read. The first, with
            // no value, supplies each filtered manifestation's IdManifestation. The second's '?'
            // becomes ClePointControl as marker {0}, and the filter's marker comes after it as
            // {1}.
            return new UpdateQuery("PointControleManifestation", new[]
            {
                new SetExpression(new ExpressionName("m", "IdManifestation"), null, SetExpressionModes.Assign),
                new SetExpression(new ExpressionName("IdManifestation", "ClePointControl"), Expression("?"), SetExpressionModes.Assign)
            }, pType, Manifestations().Rename("m").Filter(pFiltre));
        }

        /// <summary>
        /// Nouveau libellé (argument 0) des manifestations filtrées.
        /// </summary>
        public static UpdateQuery Renommage(string pFiltre)
        {
            // In the expected T-SQL, the first entry, with no value, names the key matched by IN
            // against the filtered subquery, and the second sets Libelle from marker {0}, ahead of
            // the filter's {1}.
            return new UpdateQuery("Manifestation", new[]
            {
                new SetExpression(new ExpressionName("Manifestation", "IdManifestation"), null, SetExpressionModes.Assign),
                new SetExpression(new ExpressionName("", "Libelle"), Expression("?"), SetExpressionModes.Assign)
            }, UpdateQuery.UpdateQueryTypes.UPDATE, Manifestations().Rename("m").Filter(pFiltre));
        }
    }

    /// <summary>
    /// Le texte SQL des arbres de requêtes et des commandes par table dans les trois dialectes.
    /// </summary>
    public class RelationalSqlTests
    {
        private readonly ISqlDriver _Tsql = new TransactSqlDriver();
        private readonly ISqlDriver _MySql = new MySqlDriver();
        private readonly ISqlDriver _PlSql = new PlSql8Driver(0);

        [Fact]
        public void SelectCommand_ProjectionTriFiltreEtJointure_DansLesTroisDialectes()
        {
            // Inner join (false) on IdManifestation, filtered and sorted on r. T-SQL writes "inner
            // join" followed by two spaces, and MySQL writes a plain join. PL/SQL lists both
            // tables after FROM and puts the join condition in WHERE ahead of the filter.
            // SelectCommand returns an array whose element 0 is the statement.
            RelationalQuery requete = Arbres.Manifestations().Rename("m")
                .Join(false, "IdManifestation", Arbres.Representations(), "IdManifestation", "m", "r", JoinHint.None)
                .Filter("r.CleNorverex > ?").Sort(Arbres.Tri("r", "LibelleSeance", ScannerToken.Desc))
                .Project(new SelectExpression("Seance", new ExpressionName("r", "LibelleSeance")));

            Assert.Equal("select [r].LibelleSeance [Seance] from Manifestation [m] inner join  Representation [r] on [r].IdManifestation = [m].IdManifestation"
                + " where [r].CleNorverex > {0} order by [r].LibelleSeance desc", _Tsql.SelectCommand(requete)[0]);
            Assert.Equal("select `r`.LibelleSeance `Seance` from Manifestation `m` join Representation `r` on `r`.IdManifestation = `m`.IdManifestation"
                + " where `r`.CleNorverex > {0} order by `r`.LibelleSeance desc", _MySql.SelectCommand(requete)[0]);
            Assert.Equal("SELECT r.LibelleSeance Seance FROM Manifestation m, Representation r WHERE r.IdManifestation = m.IdManifestation"
                + " AND r.CleNorverex > {0} ORDER BY r.LibelleSeance DESC", _PlSql.SelectCommand(requete)[0]);
        }

        [Fact]
        public void SelectCommand_GroupByEtHavingSurJointure_DansLesTroisDialectes()
        {
            RelationalOperator jointure = Arbres.Representations().Rename("r")
                .Join(false, "IdManifestation", Arbres.Manifestations(), "IdManifestation", "r", "m", JoinHint.None);
            SelectExpression[] champs = { new SelectExpression(new ExpressionName("m", "Libelle"), ""), new SelectExpression("Nombre", Arbres.Expression("count(r.CleNorverex)")) };
            // champs serves both as the GroupBy select list and as the final projection. The
            // sort's empty correlation leaves Nombre unqualified in every dialect.
            RelationalQuery requete = jointure.GroupBy(jointure, champs, new[] { new GroupByExpression(new ExpressionName("m", "Libelle")) },
                new HavingExpression(Arbres.Condition("count(r.CleNorverex) > ?"))).Sort(Arbres.Tri("", "Nombre", ScannerToken.Desc)).Project(champs);

            Assert.Equal("select [m].Libelle,count([r].CleNorverex) [Nombre] from Representation [r] inner join  Manifestation [m] on [m].IdManifestation = [r].IdManifestation"
                + " group by [m].Libelle having count([r].CleNorverex) > {0} order by Nombre desc", _Tsql.SelectCommand(requete)[0]);
            Assert.Equal("select `m`.Libelle,count(`r`.CleNorverex) `Nombre` from Representation `r` join Manifestation `m` on `m`.IdManifestation = `r`.IdManifestation"
                + " group by `m`.Libelle having count(`r`.CleNorverex) > {0} order by Nombre desc", _MySql.SelectCommand(requete)[0]);
            Assert.Equal("SELECT m.Libelle ,count(r.CleNorverex) Nombre FROM Representation r, Manifestation m WHERE m.IdManifestation = r.IdManifestation"
                + " GROUP BY m.Libelle HAVING count(r.CleNorverex) > {0} ORDER BY Nombre DESC", _PlSql.SelectCommand(requete)[0]);
        }

        [Fact]
        public void SelectEtCountCommand_TopEtDistinct_TopEnTsqlLimitEnMySql()
        {
            RelationalQuery requete = Arbres.Manifestations().Rename("m").Filter("m.Libelle like ?").AsQuery();
            requete.TopCount = 2;
            // T-SQL puts TOP after distinct. MySQL's count wraps the whole distinct, limited
            // select in count(*) from (...) C, so both settings shape the count.
            requete.Distinct = true;

            Assert.Equal("select distinct TOP 2 IdManifestation,Libelle from Manifestation [m] where [m].Libelle like {0}", _Tsql.SelectCommand(requete)[0]);
            Assert.Equal("select count(*) from (SELECT DISTINCT IdManifestation,Libelle from Manifestation `m` where `m`.Libelle like {0} LIMIT 2) C",
                _MySql.CountCommand(requete));
        }

        [Fact]
        public void CommandesParTable_MarqueursDansLOrdreDesColonnes_InsertSansEgal()
        {
            DataTable table = new DataTable("Manifestation");
            table.Columns.Add("IdManifestation", typeof(int));
            table.Columns.Add("Libelle", typeof(string));
            // The expression column Calcule appears in none of the four commands. Markers follow
            // column order, so the update sets Libelle from {0} and matches the key on {1}, and
            // all three drivers produce the same text.
            table.Columns.Add("Calcule", typeof(string), "Libelle + 'x'");
            table.PrimaryKey = new[] { table.Columns[0] };

            foreach (ISqlDriver driver in new[] { _Tsql, _MySql, _PlSql })
            {
                Assert.Equal("SELECT IdManifestation, Libelle FROM Manifestation", driver.GetSelectCommand(table, table.Columns));
                Assert.Equal("UPDATE Manifestation SET Libelle={0} WHERE IdManifestation={1}", driver.GetUpdateCommand(table, false, table.Columns, LockMode.Default));
                Assert.Equal("INSERT INTO Manifestation (IdManifestation,Libelle) VALUES ({0}, {1})", driver.GetInsertCommand(table, table.Columns, LockMode.Default));
                Assert.Equal("DELETE FROM Manifestation WHERE IdManifestation={0}", driver.GetDeleteCommand(table, false, table.Columns, LockMode.Default));
            }
        }

        [Fact]
        public void Jointures_RequeteEnSecondeSourceIndiceEtConditionsImbriquees()
        {
            // croisement avec une requête (et non un opérateur) : jointe sous son alias
            RelationalOperator croisement = new CrossOperator(Arbres.Manifestations().Rename("m"), Arbres.Representations(), "r",
                Arbres.Condition("r.IdManifestation = m.IdManifestation"), false, JoinHint.None);
            // Five columns: two from m and three from the Representations scan, which is joined
            // under alias r.
            Assert.Equal(5, croisement.Columns.Count);
            Assert.EndsWith(" from Manifestation [m] inner join  Representation [r] on [r].IdManifestation = [m].IdManifestation",
                _Tsql.SelectCommand(croisement.AsQuery())[0]);

            // T-SQL n'admet un indice qu'après INNER, LEFT, RIGHT ou FULL
            RelationalQuery indice = Arbres.Manifestations().Rename("m").Join(false, "IdManifestation", Arbres.Representations(), "IdManifestation", "m", "r", JoinHint.Merge).AsQuery();
            // The hint goes between inner and join.
            Assert.Contains(" from Manifestation [m] inner merge join  Representation [r] on ", _Tsql.SelectCommand(indice)[0]);

            // la condition d'une jointure ou d'un croisement imbriqués reste hors du FROM
            RelationalQuery imbrique = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation > ?")
                .Join(true, "IdManifestation", Arbres.Representations(), "IdManifestation", "m", "r", JoinHint.None)
                .Cross(Arbres.Liens().Rename("p").Filter("p.ClePointControl = ?"), "p", null, false, JoinHint.None).AsQuery();
            // The outer join (true) carries m's filter into its ON clause as {0}. The cross with a
            // null condition becomes on 1 = 1, and p's filter lands in WHERE as {1}.
            Assert.EndsWith(" from Manifestation `m` left outer join Representation `r` on `r`.IdManifestation = `m`.IdManifestation and `m`.IdManifestation > {0}"
                + " inner join PointControleManifestation `p` on 1 = 1 where `p`.ClePointControl = {1}", _MySql.SelectCommand(imbrique)[0]);
        }

        [Fact]
        public void SousRequetes_NumerotentLeursMarqueursApresCeuxDeLaRequete()
        {
            RelationalQuery croisement = Arbres.Manifestations().Rename("m")
                .CrossQuery(Arbres.Representations().Rename("r").Filter("r.CleNorverex = ?").AsQuery(), "x", Arbres.Condition("x.IdManifestation = m.IdManifestation"), false, JoinHint.None)
                .Filter("m.Libelle = ?").AsQuery();
            // The outer m.Libelle filter is {0} and the subquery's filter is {1}, so arguments go
            // outer first; the ODBC argument test binds "Concert" then 210 by this rule.
            Assert.Equal("select [m].IdManifestation [IdManifestation],[m].Libelle [Libelle] from Manifestation [m] inner join  (select CleNorverex,IdManifestation,LibelleSeance"
                + " from Representation [r] where [r].CleNorverex = {1} ) as x on [x].IdManifestation = [m].IdManifestation where [m].Libelle = {0}", _Tsql.SelectCommand(croisement)[0]);

            RelationalQuery sousSelection = new ScanQueryOperator(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation > ?").AsQuery(), "s").Filter("s.Libelle = ?").AsQuery();
            // The same holds for a derived table source: the outer s.Libelle is {0} and the inner
            // m filter is {1}.
            Assert.Equal("select `s`.IdManifestation `IdManifestation`,`s`.Libelle `Libelle` from (SELECT IdManifestation,Libelle from Manifestation `m`"
                + " where `m`.IdManifestation > {1} ) as s where `s`.Libelle = {0}", _MySql.SelectCommand(sousSelection)[0]);

            RelationalQuery difference = Arbres.Manifestations().Rename("m")
                .Minus("m", "IdManifestation", Arbres.Representations().Rename("r").Filter("r.CleNorverex > ?"), "r", "IdManifestation").Filter("m.Libelle <> ?").AsQuery();
            // Minus becomes a correlated not exists appended after the outer filter, whose {0}
            // comes before the subquery's {1}.
            Assert.Equal("select IdManifestation,Libelle from Manifestation [m] where [m].Libelle <> {0} and not exists (select 1 from Representation [r]"
                + " where [m].IdManifestation = [r].IdManifestation and [r].CleNorverex > {1})", _Tsql.SelectCommand(difference)[0]);
        }

        [Fact]
        public void NonQuery_SuppressionParLAliasEtMiseAJourParIn_EnTsql()
        {
            Assert.Equal("delete [m] from Manifestation [m] where [m].IdManifestation = {0}",
                _Tsql.DeleteCommand(Arbres.Manifestations().Rename("m").Filter("m.IdManifestation = ?").AsQuery()));
            // SUBSTRACT becomes a delete joined to derived table [subr], whose select carries {0}
            // as ClePointControl and the filter's {1}, matched with [mainr] on both columns. The
            // UPDATE then turns the filter into an IN over the key taken from the filtered
            // subquery.
            Assert.Equal("delete [mainr] from [PointControleManifestation] as [mainr] inner join (  select [m].IdManifestation as [IdManifestation],{0} as [ClePointControl]"
                + " from Manifestation [m] where [m].IdManifestation = {1} ) as [subr] on   [subr].IdManifestation = [mainr].IdManifestation and [subr].ClePointControl = [mainr].ClePointControl",
                _Tsql.NonQueryCommand(Arbres.MiseAJourDesLiens(UpdateQuery.UpdateQueryTypes.SUBSTRACT, "m.IdManifestation = ?"))[0]);
            Assert.Equal("update [Manifestation] set [Libelle] = {0} where [Manifestation].IdManifestation in ( select [subreq].IdManifestation"
                + " from ( select *  from Manifestation [m] where [m].IdManifestation = {1} ) [subreq] )", _Tsql.NonQueryCommand(Arbres.Renommage("m.IdManifestation = ?"))[0]);
        }

        [Fact]
        public void FonctionsTsql_EnMySqlSurMariaDb_RendentLesValeursDeSqlServer()
        {
            // Uses keys 390 and 3900, outside the range the ODBC tests clear, and deletes them
            // first so a rerun starts from the same rows.
            Donnees.Scalar("DELETE FROM Representation WHERE CleNorverex = 3900");
            Donnees.Scalar("DELETE FROM Manifestation WHERE IdManifestation = 390");
            Donnees.Scalar("INSERT INTO Manifestation VALUES (390, 'Concert')");
            Donnees.Scalar("INSERT INTO Representation VALUES (3900, 390, 'S1', '2026-12-05 20:00:00', '2026-12-20 23:00:00', 1)");
            // MySqlDriver translates these T-SQL style calls so that MariaDB returns the values
            // SQL Server would: convert to date drops the time, style 101 gives mm/dd/yyyy,
            // varchar keeps the text, and dateadd dayofyear 2 moves two days ahead at the same
            // hour.
            RelationalQuery requete = Arbres.Representations().Rename("r").Filter("r.CleNorverex = ?").Project(
                new SelectExpression("Jour", Arbres.Expression("convert('date', r.Debut)")),
                new SelectExpression("Texte", Arbres.Expression("convert('char', r.Debut, 101)")),
                new SelectExpression("Seance", Arbres.Expression("convert('varchar', r.LibelleSeance)")),
                new SelectExpression("Semaines", Arbres.Expression("datediff('week', r.Debut, r.Fin)")),
                new SelectExpression("Heures", Arbres.Expression("datediff('hour', r.Debut, r.Fin)")),
                new SelectExpression("Apres", Arbres.Expression("dateadd('dayofyear', 2, r.Debut)")));
            DataTable table = new DataTable();

            new OdbcRelationalSource(Donnees.ConnectionString, _MySql).Fill(requete, new object[] { 3900 }, table);

            DataRow ligne = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal(new DateTime(2026, 12, 5), ligne["Jour"]);
            Assert.Equal("12/05/2026", ligne["Texte"]);
            Assert.Equal("S1", ligne["Seance"]);
            // Debut to Fin spans 15 days and 3 hours, so datediff hour gives 15 × 24 + 3 = 363.
            // datediff week gives 3, the number of week boundaries crossed as SQL Server counts
            // them, rather than the 2 whole weeks elapsed.
            Assert.Equal(3L, Convert.ToInt64(ligne["Semaines"]));
            Assert.Equal(363L, Convert.ToInt64(ligne["Heures"]));
            Assert.Equal(new DateTime(2026, 12, 7, 20, 0, 0), ligne["Apres"]);
        }

        [Fact]
        public void Marqueurs_ApresUneSousRequeteOuUneTableDerivee_NeReprennentPasSesNumeros()
        {
            // A subquery inside a filter expression is numbered in text order, unlike a CrossQuery
            // or a derived table source: the IN subquery's marker is {0} and the Libelle marker
            // after it is {1}.
            ExpressionNode dans = new ExpressionBinary(ScannerToken.And, new ExpressionInSubquery(new ExpressionName("m", "IdManifestation"),
                Arbres.Representations().Rename("r").Filter("r.CleNorverex = ?").Project(new SelectExpression("IdManifestation", new ExpressionName("r", "IdManifestation")))),
                Arbres.Condition("m.Libelle = ?"));
            Assert.Equal("select IdManifestation,Libelle from Manifestation [m] where [m].IdManifestation IN (select [r].IdManifestation [IdManifestation] from Representation [r]"
                + " where [r].CleNorverex = {0} ) and [m].Libelle = {1}", _Tsql.SelectCommand(Arbres.Manifestations().Rename("m").Filter(dans).AsQuery())[0]);

            ExpressionNode existe = new ExpressionBinary(ScannerToken.And, new ExpressionExistsSubquery(Arbres.Representations().Rename("r")
                .Filter("r.IdManifestation = m.IdManifestation and r.CleNorverex = ?").AsQuery()), Arbres.Condition("m.Libelle = ?"));
            // An exists subquery behaves the same way: its inner marker is {0}, and the outer
            // Libelle marker that follows is {1}.
            Assert.EndsWith(" where [r].IdManifestation = [m].IdManifestation and [r].CleNorverex = {0} ) and [m].Libelle = {1}",
                _Tsql.SelectCommand(Arbres.Manifestations().Rename("m").Filter(existe).AsQuery())[0]);

            RelationalQuery derivee = Arbres.Representations().Rename("r").Filter("r.CleNorverex > ?").Project(new SelectExpression("IdManifestation", new ExpressionName("r", "IdManifestation")));
            RelationalQuery jointure = derivee.Rename("d").Join(false, "IdManifestation", Arbres.Manifestations().Rename("m").Filter("m.Libelle = ?").AsQuery(), "IdManifestation", "d", "m", JoinHint.None).AsQuery();
            // The derived table on the left of the join keeps {0} inside its parentheses. The
            // joined query's filter moves into the ON clause and takes the next number, {1}.
            Assert.EndsWith(" from (select [r].IdManifestation [IdManifestation] from Representation [r] where [r].CleNorverex > {0}) [d] inner join  Manifestation [m]"
                + " on [m].IdManifestation = [d].IdManifestation and [m].Libelle = {1}", _Tsql.SelectCommand(jointure)[0]);
        }

        [Fact]
        public void CroisementAvecRequete_ImbriqueSousUnCroisement_GardeSaConditionHorsDuFrom()
        {
            RelationalQuery requete = Arbres.Manifestations().Rename("m").Filter("m.Libelle = ?")
                .CrossQuery(Arbres.Representations().Rename("r").AsQuery(), "x", Arbres.Condition("x.IdManifestation = m.IdManifestation"), false, JoinHint.None)
                .Cross(Arbres.Liens().Rename("p"), "p", Arbres.Condition("p.IdManifestation = m.IdManifestation"), false, JoinHint.None).AsQuery();

            // m's filter stays in WHERE as {0} and is not moved into either ON clause.
            Assert.EndsWith(" from Manifestation `m` inner join  (SELECT CleNorverex,IdManifestation,LibelleSeance from Representation `r` ) as x on `x`.IdManifestation = `m`.IdManifestation"
                + " inner join PointControleManifestation `p` on `p`.IdManifestation = `m`.IdManifestation where `m`.Libelle = {0}", _MySql.SelectCommand(requete)[0]);
        }

        [Fact]
        public void ColonneFiltreeParCorrelation_SurUneUnionDeProjectionsFiltrees_SansException()
        {
            RelationalQuery a = Arbres.Manifestations().Rename("a").Filter("a.IdManifestation < 10").Project(new SelectExpression("IdManifestation", new ExpressionName("a", "IdManifestation")));
            RelationalQuery b = Arbres.Representations().Rename("b").Filter("b.CleNorverex < 10").Project(new SelectExpression("IdManifestation", new ExpressionName("b", "IdManifestation")));
            // The node maps the Manifestation source to a.Libelle and defaults to NULL. The
            // projected column becomes u.u_Nom aliased Nom, and the b branch selects NULL as
            // u_Nom. The test checks the two ends of the text and that generation does not throw.
            ExpressionCorrelationFilteredNode nom = new ExpressionCorrelationFilteredNode(new ExpressionName("u", "Nom"),
                new Hashtable { { "Manifestation", new ExpressionName("a", "Libelle") } }, new ExpressionPrimary(ScannerToken.Null, "NULL"));

            string sql = _Tsql.SelectCommand(new UnionQuery(a, b, Arbres.Manifestations().DataColumns).Rename("u")
                .Project(new SelectExpression(new ExpressionName("u", "IdManifestation"), ""), new SelectExpression("", nom)))[0];

            Assert.StartsWith("select [u].IdManifestation,[u].u_Nom [Nom] from (", sql);
            Assert.EndsWith(" union all select [b].IdManifestation [IdManifestation],NULL [u_Nom] from Representation [b] where [b].CleNorverex < 10) [u]", sql);
        }

        [Fact]
        public void Concat_EnTsql_SansTronquerA50Caracteres()
        {
            // Each operand is cast to varchar(max) before the + concatenation, so neither the
            // label nor the number is cut to a fixed length.
            Assert.Equal("select ( CAST( [m].Libelle as varchar(max) ) + CAST( [m].IdManifestation as varchar(max) ) ) [Nom] from Manifestation [m]",
                _Tsql.SelectCommand(Arbres.Manifestations().Rename("m").Project(new SelectExpression("Nom", Arbres.Expression("concat(m.Libelle, m.IdManifestation)"))))[0]);
        }

        [Fact]
        public void Top_EnPlSql_RendNLignesParRownumSansTop()
        {
            RelationalQuery lecture = Arbres.Manifestations().Rename("m").Filter("m.IdManifestation > ?").AsQuery();
            lecture.TopCount = 3;
            // PL/SQL gets no TOP keyword: the select is wrapped in SELECT * FROM (...) WHERE
            // ROWNUM <= 3, and a join keeps its comma form inside the wrapper.
            Assert.Equal("SELECT * FROM (select IdManifestation,Libelle from Manifestation m where m.IdManifestation > {0}) WHERE ROWNUM <= 3", _PlSql.SelectCommand(lecture)[0]);

            RelationalQuery jointure = Arbres.Manifestations().Rename("m").Join(false, "IdManifestation", Arbres.Representations(), "IdManifestation", "m", "r", JoinHint.None).AsQuery();
            jointure.TopCount = 3;
            Assert.EndsWith(" WHERE r.IdManifestation = m.IdManifestation) WHERE ROWNUM <= 3", _PlSql.SelectCommand(jointure)[0]);
        }
    }
}
