/*
 * Core contract for running relational queries: deletes, non-queries, counts, data readers,
 * DataSet or DataTable fills and scalar results. Most operations come in pairs that take their
 * arguments either as an ordered ICollection or as a name-keyed IDictionary. Implementations
 * include IDbRelationalSource and IDataSetRelationalStore.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Data;
	
	public interface IRelationalSource
	{
		event QueryEventHandler OnQuery;
		
		/// <summary>
		/// Deletes take a RelationalOperator rather than a whole RelationalQuery.
		/// </summary>
		void ExecuteDelete(RelationalOperator op, ICollection args);
		
		void ExecuteDelete(RelationalOperator op, IDictionary args);
		
		void ExecuteNonQuery(RelationalQuery query, ICollection args);
		
		void ExecuteNonQuery(RelationalQuery query, IDictionary args);
				
		/// <summary>
		/// Counts are returned as long, not int.
		/// </summary>
		long ExecuteCount(RelationalQuery query, ICollection args);
		
		long ExecuteCount(RelationalQuery query, IDictionary args);
		
		IDataReader ExecuteReader(RelationalQuery query, ICollection args);
		
		IDataReader ExecuteReader(RelationalQuery query, IDictionary args);
		
		/// <summary>
		/// Fill overloads can target a whole DataSet, a named table inside one, or a single
		/// DataTable.
		/// </summary>
		void Fill(RelationalQuery query, ICollection args, DataSet dataset);

		void Fill(RelationalQuery query, ICollection args, DataSet dataset, string tablename);
		
		void Fill(RelationalQuery query, ICollection args, DataTable datatable);
		
		void Fill(RelationalQuery query, IDictionary args, DataTable datatable);
		
		/// <summary>
		/// This overload accepts its arguments as a plain object instead of a collection or
		/// dictionary.
		/// </summary>
		void Fill(RelationalQuery query, object args, DataTable datatable);
		
		object GetScalar(RelationalQuery query, ICollection args);
		
		object GetScalar(RelationalQuery query, IDictionary args);
	}
}
