/*
 * Implements IDataSource over the OLE DB provider, using a connection string fixed at
 * construction. It builds OleDb connections, commands and data adapters from that string. Methods
 * that take an IDbConnection or IDbCommand cast it to the OleDb type, so passing another
 * provider's object throws InvalidCastException.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;

namespace Mivirio.Data.OleDb
{
	/// <summary>
	/// Summary description for OleDbDataSource.
	/// </summary>
	public class OleDbDataSource : IDataSource
	{
		protected string m_connectionString;

		public OleDbDataSource(string connectionString)
		{
			m_connectionString = connectionString;
		}

		#region IDataSource Members

		public string ConnectionString
		{
			get { return m_connectionString; }
		}

		public IDbConnection CreateConnection()
		{
			return new OleDbConnection(ConnectionString);
		}

		public IDbCommand CreateCommand(string commandText, IDbConnection connection)
		{
			return new OleDbCommand(commandText, (OleDbConnection)connection);
		}

		public DbDataAdapter CreateDataAdapter(string selectCommandText, IDbConnection connection)
		{
			return new OleDbDataAdapter(selectCommandText, (OleDbConnection)connection);
		}

		/// <summary>
		/// The adapter gets a new, unopened connection. A data adapter opens and closes such a
		/// connection itself around Fill.
		/// </summary>
		public DbDataAdapter CreateDataAdapter(string selectCommandText)
		{
			IDbConnection connection = CreateConnection();
			return CreateDataAdapter(selectCommandText, connection);
		}

		public DbDataAdapter CreateDataAdapter(IDbCommand command)
		{
			return new OleDbDataAdapter((OleDbCommand) command);
		}

		#endregion
	}
}
