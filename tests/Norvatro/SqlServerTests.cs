using System;
using System.Data;
using System.Security.Principal;
using System.Threading;
using Mivirio.Data;
using Mivirio.Object.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;
using Norvatro.Relational;
using Xunit;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Ce qui ne vise que SQL Server : le builder SqlClient de Norvatro, SqlObjectSource et les verrous du pilote d'audit.
    /// </summary>
    public class SqlServerTests
    {
        [Fact]
        public void CheminsSqlClient_JointsJusquALaSourceRelationnelle()
        {
            const string chaine = "Data Source=srv;Initial Catalog=db;User ID=u;Password=p";
            IDataSourceBuilder builder = new NamedConnection(chaine, "Sql", typeof(global::Norvatro.Relational.SqlClient.SqlDataSourceBuilder)).DataSourceBuilder;

            Assert.IsType<global::Norvatro.Relational.Sql.TransactSqlDriver>(builder.SqlDriver);
            Assert.IsType<Mivirio.Data.SqlClient.SqlDataSource>(builder.DataSource);
            Assert.IsType<SqlRelationalSource>(builder.CreateRelationalSource());
            Assert.IsType<SqlRelationalSource>(new SqlObjectSource { ConnectionString = chaine }.RelationalSource);
        }

        [Theory]
        [InlineData(LockMode.RecordLock, "")]
        [InlineData(LockMode.PageLock, " WITH (ROWLOCK) ")]
        public void TransactSqlDriver_VerrouDeLignesEtTampons(LockMode pMode, string pVerrou)
        {
            Thread.CurrentPrincipal = new global::Norvatro.Security.Principal.Principal(new GenericIdentity("o'neil"));
            DataTable table = new DataTable("NvClient");
            DataColumn oid = table.Columns.Add("OID");
            DataColumn nom = table.Columns.Add("Nom");
            table.Columns.Add("ModifiePar").ReadOnly = true;
            table.PrimaryKey = new[] { oid };
            global::Norvatro.Relational.Sql.TransactSqlDriver driver = new global::Norvatro.Relational.Sql.TransactSqlDriver();

            Assert.Equal("INSERT INTO NvClient" + pVerrou + " (Nom, ModifiePar, ModifieLe)  VALUES ({0}, 'o''neil', GETDATE() )",
                driver.GetInsertCommand(table, new[] { nom }, pMode));
            Assert.Equal("UPDATE NvClient" + pVerrou + " SET Nom = {0}, ModifiePar='o''neil', ModifieLe=GETDATE()  WHERE OID = {1}",
                driver.GetUpdateCommand(table, false, new[] { oid, nom }, pMode));
            Assert.Equal("DELETE FROM NvClient" + pVerrou + " WHERE OID = {0}", driver.GetDeleteCommand(table, false, new[] { oid }, pMode));
        }
    }
}
