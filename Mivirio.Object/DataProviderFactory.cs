using System.Data.Common;

namespace Mivirio.Object
{
	/// <summary>
	/// Connexion ADO.NET d'une ObjectDataBase : une connexion donnée, ou créée par le fournisseur
	/// enregistré dans DbProviderFactories sous son nom invariant.
	/// </summary>
	public class DataProviderFactory
	{
		/// <summary>
		/// The connection is never disposed here, so its lifetime stays with whoever owns this
		/// object.
		/// </summary>
		private readonly DbConnection connection;

		private DataProviderFactory(DbConnection connection)
		{
			this.connection = connection;
		}

		public static DataProviderFactory GetFactory(DbConnection connection)
		{
			return new DataProviderFactory(connection);
		}

		public static DataProviderFactory GetFactory(string connectionString, string dbProviderFactory)
		{
			// Throws if no provider is registered under that invariant name. The connection comes
			// back closed, so Open must be called first.
			DbConnection connection = DbProviderFactories.GetFactory(dbProviderFactory).CreateConnection();
			connection.ConnectionString = connectionString;
			return new DataProviderFactory(connection);
		}

		public DbConnection Connection
		{
			get
			{
				return connection;
			}
		}

		public void Open()
		{
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}
	}
}
