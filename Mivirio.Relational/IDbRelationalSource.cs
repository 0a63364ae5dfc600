/*
 * Relational source backed by database connections, adding write-back of changed tables and three
 * events that report retries, created commands and query traces.
 */
namespace Mivirio.Relational
{
	using System.Data;
	using System.Collections;

	public interface IDbRelationalSource : IRelationalSource
	{
		/// <summary>
		/// Writes the table back inside the caller's transaction, using the given update, insert
		/// and delete command texts.
		/// </summary>
		void UpdateTable(IDbTransaction transaction, DataTable table, bool identity, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns);
		
		IDbConnection CreateNewConnection();
		
		event DbRelationSourceRetryEventHandler DbRelationSourceRetry;
		
		event CommandEventHandler CommandCreated;
		
		event QueryTraceEventHandler QueryTrace;
	}
}
