/*
 * Builds SQL text from relational queries and from DataTable schemas. Select and non-query
 * translation return arrays, so one query can produce several statements. The Get*Command methods
 * build per-table statements over the given columns, and the update, insert and delete forms also
 * take a LockMode.
 */
namespace Mivirio.Relational.SqlDriver
{
	using System.Collections;
	using System.Data;

	public interface ISqlDriver
	{
		string[] SelectCommand(RelationalQuery query);

		string CountCommand(RelationalQuery query);

		string DeleteCommand(RelationalQuery query);

		string UpdateCommand(RelationalQuery query);

		string[] NonQueryCommand(RelationalQuery query);

		string GetSelectCommand(DataTable table, ICollection dataColumns);
				
		string GetUpdateCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode);
		
		string GetInsertCommand(DataTable table, ICollection dataColumns, LockMode lockMode);

		string GetDeleteCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode);

		/// <summary>
		/// Exposed as a property, so callers read the isolation-level statement without passing a
		/// query.
		/// </summary>
		string DefaultSelectIsolationLevelQuery
		{
			get;
		}
	}
}
