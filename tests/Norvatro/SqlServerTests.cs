/*
 * Builds the SqlClient data source builder from a connection string and checks that its driver,
 * data source and relational source, and those of SqlObjectSource, are of the expected types. No
 * connection is opened, so no server is needed.
 */
using Mivirio.Data;
using Mivirio.Object.Relational;
using Mivirio.Relational.RelationalSource;
using Norvatro.Relational;
using Xunit;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Le builder SqlClient de Norvatro et SqlObjectSource, joints jusqu'à SqlRelationalSource (seul SQL Server y répondrait).
    /// </summary>
    public class SqlServerTests
    {
        [Fact]
        public void CheminsSqlClient_JointsJusquALaSourceRelationnelle()
        {
            const string chaine = "Data Source=srv;Initial Catalog=db;User ID=u;Password=p";
            // The third NamedConnection argument chooses the builder type whose DataSourceBuilder
            // is returned.
            IDataSourceBuilder builder = new NamedConnection(chaine, "Sql", typeof(global::Norvatro.Relational.SqlClient.SqlDataSourceBuilder)).DataSourceBuilder;

            Assert.IsType<global::Norvatro.Relational.Sql.TransactSqlDriver>(builder.SqlDriver);
            Assert.IsType<Mivirio.Data.SqlClient.SqlDataSource>(builder.DataSource);
            Assert.IsType<SqlRelationalSource>(builder.CreateRelationalSource());
            Assert.IsType<SqlRelationalSource>(new SqlObjectSource { ConnectionString = chaine }.RelationalSource);
        }
    }
}
