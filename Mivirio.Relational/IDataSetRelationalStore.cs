/*
 * Adds to IRelationalSource a store that works over an in-memory DataSet. It exposes the DataSet's
 * tables and keyed DataViews, creates rows, fills a table from a view, and clones itself onto
 * another DataSet. As an IDisposable, it should be disposed by its owner.
 */
namespace Mivirio.Relational
{
	using System;
	using System.Collections;
	using System.Data;

	public interface IDataSetRelationalStore : IRelationalSource, IDisposable
	{
		DataSet DataSet
		{
			get;
		}
		
		EntityDataTable GetTable(string tableName, ICollection dataColumns);
		
		DataView GetIndex(string tableName, string key);
		
		EntityRow CreateRow(string tableName, ICollection dataColumns);
		
		IDataSetRelationalStore Clone(DataSet cache);
		
		void FillTable(string tableName, ICollection dataColumns, DataView view);
	}
}
