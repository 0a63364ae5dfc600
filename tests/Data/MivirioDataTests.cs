/*
 * Exercises the Mivirio.Data sources and source builders. An ODBC source opens a connection, runs
 * a command and fills a table on MariaDB, and an ODBC builder picks a MySQL driver and relational
 * source. The SQL Server builder control rebuilds its connection string from the fields the user
 * edits. The tests also open the OLE DB connection and progress forms, and cancel the OLE DB link
 * dialog by closing it from the Application.Idle event. The form tests show real windows, so they
 * need a display.
 */
using System;
using System.Data;
using Mivirio.Data.SqlClient;
using System.Windows.Forms;
using Backend.Tests.Apps4;
using Mivirio.Data;
using Mivirio.Data.Odbc;
using Mivirio.Data.OleDb;
using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;
using SqlConnectionStringBuilder = System.Data.SqlClient.SqlConnectionStringBuilder;
using Xunit;

namespace Backend.Tests.Data
{
    /// <summary>
    /// Sources de données et constructeurs de sources de Mivirio.Data ; les formulaires s'ouvrent sous Xvfb.
    /// </summary>
    public class MivirioDataTests
    {
        [Fact]
        public void OdbcDataSource_ConnexionCommandeEtAdaptateurSurMariaDB()
        {
            Donnees.Scalar("INSERT INTO Manifestation VALUES (301, 'Opéra')");
            IDataSource source = new OdbcDataSource(Donnees.ConnectionString);

            // The command runs on a connection the test opens and disposes itself; the adapter
            // below is given only the query text.
            using (IDbConnection connection = source.CreateConnection())
            {
                connection.Open();
                Assert.Equal("Opéra", source.CreateCommand("SELECT Libelle FROM Manifestation WHERE IdManifestation = 301", connection).ExecuteScalar());
            }
            DataTable table = new DataTable();
            source.CreateDataAdapter("SELECT IdManifestation, Libelle FROM Manifestation WHERE IdManifestation = 301").Fill(table);
            Assert.Equal("Opéra", table.Rows[0]["Libelle"]);
        }

        [Fact]
        public void OdbcDataSourceBuilder_SourceRelationnelleMySqlSurMariaDB()
        {
            Donnees.Scalar("INSERT INTO Manifestation VALUES (302, 'Ballet'), (303, 'Marionnettes')");
            IDataSourceBuilder builder = new OdbcDataSourceBuilder(Donnees.ConnectionString);
            IDbRelationalSource source = builder.CreateRelationalSource();

            Assert.IsType<MySqlDriver>(builder.SqlDriver);
            Assert.IsType<OdbcRelationalSource>(source);
            ScanQuery manifestations = new ScanQuery("Manifestation", new[] { new DataColumn("IdManifestation", typeof(int)), new DataColumn("Libelle") });
            // The scan is aliased m and filtered to keys 302 through 303, so the count is the two
            // rows inserted above. The empty array means the query has no parameters.
            Assert.Equal(2L, source.ExecuteCount(manifestations.Rename("m").Filter("m.IdManifestation >= 302 and m.IdManifestation <= 303").AsQuery(), new object[0]));
        }

        [Fact]
        public void SqlDataSourceBuilder_LesChampsEditesDonnentLaChaineDeConnexion()
        {
            SqlDataSourceBuilder builder = new SqlDataSourceBuilder("Data Source=srv;Initial Catalog=db;User ID=u;Password=p");
            string chaine = null;
            // The handler copies the builder's connection string on every change, and the
            // assertions read that copy. They therefore only see edits that raised
            // ConnectionStringChanged.
            builder.ConnectionStringChanged += (s, e) => chaine = builder.DataSource.ConnectionString;
            using (Form form = new Form())
            {
                form.Controls.Add(builder.Builder);
                form.Show();
                // Find also searches nested controls; indexing with [0] throws if no control has
                // that name.
                TextBox serveur = (TextBox)builder.Controls.Find("textBoxServer", true)[0];
                Assert.Equal("srv", serveur.Text);

                serveur.Text = "autre";
                // ValidateChildren validates the edited field. The assertions show that this
                // pushes the new server name into the connection string, while the catalog keeps
                // its earlier value.
                form.ValidateChildren();
                Assert.Equal("autre", new SqlConnectionStringBuilder(chaine).DataSource);
                Assert.Equal("db", new SqlConnectionStringBuilder(chaine).InitialCatalog);

                // la sécurité intégrée désactive l'identifiant et le mot de passe
                CheckBox securiteIntegree = (CheckBox)builder.Controls.Find("checkBoxIntegratedSecurity", true)[0];
                securiteIntegree.Checked = true;
                form.ValidateChildren();
                // Checking integrated security disables the authentication group and sets
                // IntegratedSecurity in the rebuilt string.
                Assert.False(builder.Controls.Find("groupBoxAuthentication", true)[0].Enabled);
                Assert.True(new SqlConnectionStringBuilder(chaine).IntegratedSecurity);
            }
            Assert.IsType<SqlRelationalSource>(builder.CreateRelationalSource());
            Assert.IsType<TransactSqlDriver>(builder.SqlDriver);
        }

        [Fact]
        public void SqlDataSourceBuilder_NomAfficheEtChaineVideEnSecuriteIntegree()
        {
            // The DataSourceBuilder attribute on the class gives the name shown for this builder.
            DataSourceBuilderAttribute attribut = (DataSourceBuilderAttribute)Attribute.GetCustomAttribute(typeof(SqlDataSourceBuilder), typeof(DataSourceBuilderAttribute));
            Assert.Equal("SQL Server", attribut.Name);

            // With a null connection string, the builder starts with integrated security checked.
            SqlDataSourceBuilder builder = new SqlDataSourceBuilder(null);
            using (Form form = new Form())
            {
                form.Controls.Add(builder);
                form.Show();
                Assert.True(((CheckBox)builder.Controls.Find("checkBoxIntegratedSecurity", true)[0]).Checked);
            }
        }

        [Fact]
        public void FormulairesOleDbEtProgression_SOuvrent()
        {
            using (FrmOleDBConnexion connexion = new FrmOleDBConnexion())
            using (FrmProgressBar progression = new FrmProgressBar())
            {
                connexion.Show();
                progression.Show();
                progression.progressBar1.Value = 3;

                Assert.True(connexion.Visible && connexion.Txt_Schema.Visible && connexion.tbxConnectionString.Visible);
                Assert.True(progression.Visible);
            }
        }

        [Fact]
        public void OleDbParser_AnnulerLaSaisieDeLaConnexion_NeRendRien()
        {
            // Ferme la fenêtre modale « Data Link » dès qu'elle attend : la saisie est annulée.
            EventHandler annuler = (s, e) =>
            {
                // Idle is raised whenever a message loop runs out of messages, including the loop
                // of a modal dialog. The handler closes the first modal form it finds, which ends
                // that loop.
                foreach (Form fenetre in Application.OpenForms)
                {
                    if (fenetre.Modal) { fenetre.Close(); break; }
                }
            };
            // The handler is attached before the call because GetXmlFromOleDB does not return
            // while the dialog is open.
            Application.Idle += annuler;
            try
            {
                // Cancelling the dialog makes the call return null.
                Assert.Null(new OleDbParser().GetXmlFromOleDB(null, null, "", false));
            }
            finally
            {
                // The handler is removed in finally, so it cannot close modal forms opened later
                // by other tests.
                Application.Idle -= annuler;
            }
        }
    }
}
