/*
 * Implements IDataSource over SqlClient, building connections, commands and adapters from a stored
 * connection string. Unlike OleDbDataSource, that string can be replaced through the public
 * setter. Commands and adapters made from text get CommandTimeout 0, meaning no time limit.
 * CreateDataAdapter(IDbCommand) keeps whatever timeout the given command has.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Mivirio.Data.SqlClient
{
	/// <summary>
	/// Summary description for SqlDataSource.
	/// </summary>
	public class SqlDataSource : IDataSource
	{
		protected string m_connectionString;

		public SqlDataSource(string connectionString)
		{
			m_connectionString = connectionString;
		}

		#region IDataSource Members

		public IDbConnection CreateConnection()
		{
			return new SqlConnection(ConnectionString);
		}

		public IDbCommand CreateCommand(string commandText, IDbConnection connection)
		{
			SqlCommand command = new SqlCommand(commandText, (SqlConnection)connection);
			command.CommandTimeout = 0;
			return command;
		}

		public DbDataAdapter CreateDataAdapter(string selectCommandText, IDbConnection connection)
		{
			SqlDataAdapter adapter = new SqlDataAdapter(selectCommandText, (SqlConnection)connection);
			adapter.SelectCommand.CommandTimeout = 0;
			return adapter;
		}

		public DbDataAdapter CreateDataAdapter(string selectCommandText)
		{
			IDbConnection connection = CreateConnection();
			return CreateDataAdapter(selectCommandText, connection);
		}

		public DbDataAdapter CreateDataAdapter(IDbCommand command)
		{
			SqlDataAdapter adapter = new SqlDataAdapter((SqlCommand)command);
			return adapter;
		}

		/// <summary>
		/// The explicit interface member reads the same field as the public read-write property, so
		/// both report whatever value was set last.
		/// </summary>
		string IDataSource.ConnectionString
		{
			get { return m_connectionString; }
		}

		public string ConnectionString
		{
			get { return m_connectionString; }
			set { m_connectionString = value; }
		}

		#endregion
	}
}
