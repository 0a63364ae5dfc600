/*
 * Wraps the framework SQL Server connection-string builder so each field can be bound to a
 * WinForms control. Every setter writes through to the inner builder and raises PropertyChanged
 * with the bound property's name. ConnectionString reads back the text assembled from the current
 * values.
 */
using System.ComponentModel;

namespace Mivirio.Data.SqlClient
{
	/// <summary>
	/// Chaîne de connexion SQL Server éditée champ par champ par SqlDataSourceBuilder (liaison de données WinForms).
	/// </summary>
	public class SqlConnectionStringBuilder : INotifyPropertyChanged
	{
		private System.Data.SqlClient.SqlConnectionStringBuilder builder;

		public SqlConnectionStringBuilder(string connectionString)
		{
			// A null connection string is replaced by an empty one, which gives a builder with no
			// keys set.
			builder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString ?? string.Empty);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public bool IntegratedSecurity
		{
			get { return builder.IntegratedSecurity; }
			set
			{
				builder.IntegratedSecurity = value;
				// Both names are raised because TrustedConnection reads this same value, so
				// controls bound to either one refresh.
				OnPropertyChanged("IntegratedSecurity");
				OnPropertyChanged("TrustedConnection");
			}
		}

		/// <summary>
		/// Trusted_Connection : le même réglage que Integrated Security.
		/// </summary>
		public bool TrustedConnection
		{
			get { return IntegratedSecurity; }
			set { IntegratedSecurity = value; }
		}

		public string Database
		{
			get { return builder.InitialCatalog; }
			set
			{
				// The Database field is stored under the framework's InitialCatalog key.
				builder.InitialCatalog = value;
				OnPropertyChanged("Database");
			}
		}

		public string DataSource
		{
			get { return builder.DataSource; }
			set
			{
				builder.DataSource = value;
				OnPropertyChanged("DataSource");
			}
		}

		public string User
		{
			get { return builder.UserID; }
			set
			{
				builder.UserID = value;
				OnPropertyChanged("User");
			}
		}

		public string Password
		{
			get { return builder.Password; }
			set
			{
				builder.Password = value;
				OnPropertyChanged("Password");
			}
		}

		public string ConnectionString
		{
			get { return builder.ConnectionString; }
		}
	}
}
