/*
 * Exercises two layers in turn. First, an expression parser and query builder produce one
 * relational query, render it as SQL for three dialects, and run it over ODBC. Second, an object
 * context creates, saves, queries and updates mapped objects. Both parts use the ODBC connection
 * string given as the first command-line argument, and the second part appends driver options to
 * it. The root context is reset before each OQL query, and the changes made in the first loop are
 * saved with Update before the second reset.
 */
using System;
using System.Data;
using System.Security.Principal;
using System.Threading;
using Exemple;
using Mivirio.Data.Odbc;
using Mivirio.Expression;
using Mivirio.Relational;
using Mivirio.Relational.SqlDriver;

/// <summary>
/// Exemple des bibliothèques Mivirio : une condition analysée puis réécrite en texte, une requête relationnelle sur la
/// table Manifestation, son SQL dans chaque dialecte, et son exécution sur la base MariaDB par ODBC ; puis le mappeur
/// objet : des salles et des spectacles (Spectacles.xml) créés, enregistrés, relus en OQL, modifiés et relus.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The ? is a positional parameter whose value is supplied only at execution, as the 1
        // passed to Fill below.
        ExpressionNode condition = new ExpressionParser().ParseCondition("m.IdManifestation >= ? and m.Libelle like 'C%'");
        Console.WriteLine("Condition : " + ExpressionStringizer.Evaluate(condition));

        DataColumn[] colonnes = { new DataColumn("IdManifestation", typeof(int)), new DataColumn("Libelle") };
        // Scans Manifestation with the two declared columns and aliases it as m, so the m-prefixed
        // names in the condition resolve. It then filters and sorts by Libelle descending.
        RelationalQuery requete = new ScanQuery("Manifestation", colonnes).Rename("m").Filter(condition)
            .Sort(SortExpression.ParseSortOrder(new Scanner("m.Libelle desc"))).AsQuery();
        foreach (ISqlDriver driver in new ISqlDriver[] { new TransactSqlDriver(), new MySqlDriver(), new PlSql8Driver(0) })
        {
            // SelectCommand returns an array, and only its first command is printed for each
            // dialect.
            Console.WriteLine(driver.GetType().Name + " : " + driver.SelectCommand(requete)[0]);
        }

        DataTable manifestations = new DataTable();
        // Throws IndexOutOfRangeException when no command-line argument is given. The single value
        // 1 binds to the ? in the condition.
        new OdbcDataSourceBuilder(args[0]).CreateRelationalSource().Fill(requete, new object[] { 1 }, manifestations);
        foreach (DataRow manifestation in manifestations.Rows)
        {
            Console.WriteLine(manifestation["IdManifestation"] + " " + manifestation["Libelle"]);
        }

        Thread.CurrentPrincipal = new Norvatro.Security.Principal.Principal(new GenericIdentity("exemple"));
        // TrimEnd drops any trailing semicolon so the appended options follow exactly one
        // separator: "DSN=x;" becomes "DSN=x;Option=2;InitStmt=...".
        Norvatro.ObjectContext.Initialize(new Norvatro.Relational.NamedConnection(args[0].TrimEnd(';') + ";Option=2;InitStmt=SET sql_mode='MSSQL';",
            "Exemple", typeof(Norvatro.Relational.Odbc.OdbcDataSourceBuilder)), false);
        Norvatro.ObjectDomain.AddObjectDomain(typeof(Salle).Assembly, "Exemple.Spectacles.xml");
        Norvatro.ObjectContext contexte = Norvatro.ObjectContext.Current;
        // Both objects are created in the context's local storage and linked in memory, then saved
        // together by the single Update call after the spectacle references the salle.
        Salle olympia = (Salle)contexte.LocalStorage.Create(typeof(Salle));
        olympia.Nom = "Olympia";
        olympia.Ville = "Paris";
        Spectacle spectacle = (Spectacle)contexte.LocalStorage.Create(typeof(Spectacle));
        spectacle.Titre = "Concert du soir";
        spectacle.Places = 2000;
        spectacle.Salle = olympia;
        contexte.Update();

        string oql = "Spectacle s, s.Salle l where l.Ville = ? and s.Places > ?";
        Norvatro.ObjectContext.ResetRootContext();
        // The two values fill the OQL placeholders in order: the city "Paris", then the minimum of
        // more than 100 places.
        foreach (Spectacle s in Norvatro.ObjectContext.Current.Collect(oql, "Paris", 100))
        {
            Console.WriteLine(s.Titre + " à " + s.Salle.Nom + " : " + s.Places + " places ; salle créée par " + s.Salle.CreePar + " le " + s.Salle.CreeLe);
            // This change is saved by the Update after the loop, so the second query reads 1800
            // for every spectacle it matches.
            s.Places = 1800;
        }
        Norvatro.ObjectContext.Current.Update();
        Norvatro.ObjectContext.ResetRootContext();
        foreach (Spectacle s in Norvatro.ObjectContext.Current.Collect(oql, "Paris", 100))
        {
            Console.WriteLine(s.Titre + " : " + s.Places + " places ; modifié par " + s.ModifiePar + " le " + s.ModifieLe);
        }
    }
}
