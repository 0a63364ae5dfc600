/*
 * Abstracts a database provider: it makes connections, commands and data adapters, and exposes the
 * connection string they use.
 */
using System.Data;
using System.Data.Common;

namespace Mivirio.Data
{
	public interface IDataSource
	{
		IDbConnection CreateConnection();
		IDbCommand CreateCommand(string commandText, IDbConnection connection);
		DbDataAdapter CreateDataAdapter(string selectCommandText, IDbConnection connection);
		DbDataAdapter CreateDataAdapter(string selectCommandText);
		DbDataAdapter CreateDataAdapter(IDbCommand command);
		string ConnectionString
		{
			get;
		}
	}
}
