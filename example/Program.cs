using System;
using System.Data;
using Mivirio.Data.Odbc;
using Mivirio.Expression;
using Mivirio.Relational;
using Mivirio.Relational.SqlDriver;

/// <summary>
/// Exemple des bibliothèques Mivirio : une condition analysée puis réécrite en texte, une requête relationnelle sur la
/// table Manifestation, son SQL dans chaque dialecte, et son exécution sur la base MariaDB par ODBC.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        ExpressionNode condition = new ExpressionParser().ParseCondition("m.IdManifestation >= ? and m.Libelle like 'C%'");
        Console.WriteLine("Condition : " + ExpressionStringizer.Evaluate(condition));

        DataColumn[] colonnes = { new DataColumn("IdManifestation", typeof(int)), new DataColumn("Libelle") };
        RelationalQuery requete = new ScanQuery("Manifestation", colonnes).Rename("m").Filter(condition)
            .Sort(SortExpression.ParseSortOrder(new Scanner("m.Libelle desc"))).AsQuery();
        foreach (ISqlDriver driver in new ISqlDriver[] { new TransactSqlDriver(), new MySqlDriver(), new PlSql8Driver(0) })
        {
            Console.WriteLine(driver.GetType().Name + " : " + driver.SelectCommand(requete)[0]);
        }

        DataTable manifestations = new DataTable();
        new OdbcDataSourceBuilder(args[0]).CreateRelationalSource().Fill(requete, new object[] { 1 }, manifestations);
        foreach (DataRow manifestation in manifestations.Rows)
        {
            Console.WriteLine(manifestation["IdManifestation"] + " " + manifestation["Libelle"]);
        }
    }
}
