/*
 * Builds ODBC data sources through the base builder, but overrides CreateSqlDriver so each one
 * gets a Norvatro TransactSqlDriver.
 */
namespace Norvatro.Relational.Odbc
{
    public class OdbcDataSourceBuilder : Mivirio.Data.Odbc.OdbcDataSourceBuilder
    {
        public OdbcDataSourceBuilder(string connectionString) : base(connectionString) { }

        protected override Mivirio.Relational.SqlDriver.ISqlDriver CreateSqlDriver()
        {
            return new Norvatro.Relational.Sql.TransactSqlDriver();
        }
    }
}
