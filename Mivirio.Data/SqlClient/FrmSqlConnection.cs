using System.Windows.Forms;

namespace Mivirio.Data.SqlClient
{
	/// <summary>
	/// Boîte de connexion à SQL Server : le SqlDataSourceBuilder, OK et Annuler.
	/// </summary>
	public class FrmSqlConnection : Form
	{
		/// <summary>
		/// The builder starts with no connection string and is edited through its own control.
		/// </summary>
		private SqlDataSourceBuilder builder = new SqlDataSourceBuilder(null);

		public FrmSqlConnection()
		{
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Dock = DockStyle.Bottom;
			Button cancel = new Button();
			cancel.Text = "Annuler";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.Dock = DockStyle.Bottom;

			builder.Dock = DockStyle.Fill;
			// The Fill control is added before the bottom-docked buttons so that it takes the
			// space they leave.
			Controls.Add(builder);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
			Text = "Connexion SQL Server";
		}

		/// <summary>
		/// Base de données choisie.
		/// </summary>
		public string Catalog
		{
			// The builder's string is parsed on each call. An empty string gives an empty
			// Database.
			get { return new SqlConnectionStringBuilder(ConnectionString).Database; }
		}

		public string ConnectionString
		{
			get { return builder.DataSource.ConnectionString; }
		}
	}
}
