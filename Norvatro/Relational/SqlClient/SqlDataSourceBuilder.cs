/*
 * Builds SqlClient data sources through the base builder, but overrides CreateSqlDriver so each
 * one gets a Norvatro TransactSqlDriver.
 */
namespace Norvatro.Relational.SqlClient
{
    public class SqlDataSourceBuilder : Mivirio.Data.SqlClient.SqlDataSourceBuilder
    {
        public SqlDataSourceBuilder(string connectionString) : base(connectionString) { }

        protected override Mivirio.Relational.SqlDriver.ISqlDriver CreateSqlDriver()
        {
            return new Norvatro.Relational.Sql.TransactSqlDriver();
        }
    }
}
