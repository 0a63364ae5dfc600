/*
 * Implements IDataSource over ODBC, making each new connection from the connection string given to
 * the constructor.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace Mivirio.Data.Odbc
{
	public class OdbcDataSource : IDataSource
	{
		protected string m_connectionString;
		public OdbcDataSource(string connectionString)
		{
			m_connectionString = connectionString;
		}
		public IDbConnection CreateConnection()
		{
			return new OdbcConnection(ConnectionString);
		}
		public IDbCommand CreateCommand(string commandText, IDbConnection connection)
		{
			// The casts require ODBC objects, so passing another provider's connection or command
			// throws InvalidCastException.
			return new OdbcCommand(commandText, (OdbcConnection)connection);
		}
		public DbDataAdapter CreateDataAdapter(string selectCommandText, IDbConnection connection)
		{
			return new OdbcDataAdapter(selectCommandText, (OdbcConnection)connection);
		}
		public DbDataAdapter CreateDataAdapter(string selectCommandText)
		{
			// The adapter gets a new, unopened connection; Fill opens and closes a closed
			// connection by itself.
			return CreateDataAdapter(selectCommandText, CreateConnection());
		}
		public DbDataAdapter CreateDataAdapter(IDbCommand command)
		{
			return new OdbcDataAdapter((OdbcCommand)command);
		}
		public string ConnectionString
		{
			get
			{
				return m_connectionString;
			}
		}
	}
}
