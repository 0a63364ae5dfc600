/*
 * Answers relational queries against an in-memory DataSet rather than a database. The query entry
 * points (Fill, ExecuteReader, ExecuteCount, GetScalar) first let OnQuery handlers swap the query.
 * They then hand it to a nested evaluator, which walks the operator tree as a visitor and builds
 * the answer in a DataTable, evaluating child nodes into temporary tables as needed. Scans read
 * store tables through GetTable, which can create a table from column definitions, and FillTable
 * merges outside rows into those tables by primary key. Filter and having conditions become
 * DataTable filter strings with arguments inlined as literals, and grouping is done by a helper
 * over sorted rows.
 */
using System;
using 
System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime;
using Mivirio.Expression;
using Mivirio.Data;
using System.Reflection;

namespace Mivirio.Relational
{
    /// <summary>
    /// Holds the DataSet that backs every query; after Dispose the set is null, so GetTable throws
    /// ContextPerduException and GetIndex returns null.
    /// </summary>
    public class DataSetRelationalStore : IDataSetRelationalStore, IRelationalSource, IDisposable

		{
			
			/// <summary>
			/// One logger shared by the store and its nested evaluator; every debug message is
			/// built only when IsDebugEnabled, so string concatenation costs nothing with debug
			/// logging off.
			/// </summary>
			protected static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
			
			/// <summary>
			/// Backing delegate for OnQuery; each query entry point raises it before evaluating and
			/// goes on with whatever query the handlers leave in QueryEventArgs.Query.
			/// </summary>
			private QueryEventHandler onQuery;

            private DataSet dataSet;

			public DataSet DataSet
			{
				get
				{
					return dataSet;
				}
			}

			/// <summary>
			/// Keeps a reference to the given set, so tables created or filled later land in the
			/// caller's DataSet.
			/// </summary>
			public DataSetRelationalStore(DataSet dataSet)
			{
				this.dataSet = dataSet;
			}

			public DataSetRelationalStore()
				: this(new DataSet())
			{
			}


			/// <summary>
			/// Add and remove are synchronized on the store instance, so concurrent subscriptions
			/// do not lose handlers; the raising sites below take no lock.
			/// </summary>
			public event QueryEventHandler OnQuery
			{
				[MethodImpl(MethodImplOptions.Synchronized)]
				add
				{
					onQuery += value;
				}
				[MethodImpl(MethodImplOptions.Synchronized)]
				remove
				{
					onQuery -= value;
				}
			}

			/// <summary>
			/// Merges the rows of view into the store table tableName, creating it from dataColumns
			/// if absent. A row is imported only when its full primary key is non-null and not
			/// already present. Presence is checked through a DataView sorted on the key columns,
			/// so a row with key (1, 'A') is skipped when the table already holds (1, 'A').
			/// </summary>
			public void FillTable(string tableName, ICollection dataColumns, DataView view)
			{
				DataTable dtTable = GetTable(tableName, dataColumns);

				// Load mode is ended in the finally block, so an exception during the merge still
				// restores notifications and constraints.
				dtTable.BeginLoadData();

				//create indexes with sort equivalent to PrimaryKey 
				StringBuilder columns = new StringBuilder();
				// Builds a sort string such as "Id, Code" for a two-column key; Find below takes
				// the key values in this same column order.
				for(int col=0;col<dtTable.PrimaryKey.Length;col++)
				{
					columns.Append(dtTable.PrimaryKey[col].ColumnName);
					if(col != dtTable.PrimaryKey.Length-1)
						columns.Append(", ");
				}

				DataView indexFinder = new DataView(dtTable);

				try
				{
					indexFinder.Sort = columns.ToString();
					// Including Deleted lets Find see rows deleted locally, so such rows are not
					// imported again from the view.
					indexFinder.RowStateFilter = DataViewRowState.Unchanged | DataViewRowState.Added |DataViewRowState.Deleted |DataViewRowState.ModifiedCurrent;

					//Foreach row in view, find the PK is index
					foreach (DataRowView viewRow in view)
					{
						//Test if all values from primary key is not null
						bool hasnull = false;
						// One slot per key column, filled in key order to match the sort of
						// indexFinder.
						object[] values = new object[dtTable.PrimaryKey.Length];
						for(int col=0;col<dtTable.PrimaryKey.Length;col++)
						{
							string ColumnName = dtTable.PrimaryKey[col].ColumnName;
							// A null in any key column abandons the row: it cannot be located by
							// key and is never imported.
							if(viewRow.Row.IsNull(ColumnName))
							{
								hasnull = true;
								break;
							}
							
							values[col] = viewRow[ColumnName];
							// Non-string values headed for a string key column are turned into
							// text, so a numeric 42 is looked up as "42" and matches the stored
							// key.
							if(dtTable.PrimaryKey[col].DataType == typeof(String) && !(values[col] is String))
							{
								values[col] = values[col].ToString();
							}

						}

						// Find returns -1 when no row with these key values exists; ImportRow then
						// copies the row with its values and row state.
						if(!hasnull && indexFinder.Find(values) == -1)
						{
							dtTable.ImportRow(viewRow.Row);
						}
					}
				
				}
				finally
				{
					dtTable.EndLoadData();
					// Drops the lookup view's link to the table once the merge is over.
					indexFinder.Table = null;
				}
			}

			public void ExecuteDelete(RelationalOperator op, ICollection args)
			{
				throw new NotImplementedException();
			}

			public void ExecuteDelete(RelationalOperator op, IDictionary args)
			{
				throw new NotImplementedException();
			}


			public void ExecuteUpdate(RelationalQuery query, ICollection args)
			{
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

				throw new NotImplementedException();
			}

			
			public IDataReader ExecuteReader(RelationalQuery query, ICollection args)
            {
				if( onQuery != null )
				{
					// Every handler sees the same args, and the query left in e.Query after they
					// run replaces the caller's, so a handler can rewrite or swap it. The kind
					// passed is Aggregate at every entry point.
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                // The whole result is materialized in a case-insensitive table, and the reader
                // returned reads that table, not the store.
                DataTable dtTempo = DataUtils.CreateCaseInsesitiveDataTable();
                DataSetEvaluator.ExecuteDataSet(this, query, args, dtTempo);
                return dtTempo.CreateDataReader();
			}

			public IDataReader ExecuteReader(RelationalQuery query, IDictionary args)
            {
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                throw new NotImplementedException();
			}

			public long ExecuteCount(RelationalQuery query, ICollection args)
			{
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                // Counts by evaluating the full query and taking the row count, so TopCount caps
                // it: with 10 matches and TopCount 3 the count is 3.
                DataTable dtTempo = DataUtils.CreateCaseInsesitiveDataTable();
                DataSetEvaluator.ExecuteDataSet(this, query, args, dtTempo);
                return dtTempo.Rows.Count;
			}

			public long ExecuteCount(RelationalQuery query, IDictionary args)
			{
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                DataTable dtTempo = DataUtils.CreateCaseInsesitiveDataTable();
                DataSetEvaluator.ExecuteDataSet(this, query, args, dtTempo);
                return dtTempo.Rows.Count;
			}

            
            /// <summary>
            /// Creates a row in tableName, creating the table from dataColumns if needed, and adds
            /// it at once. The row is therefore in the Added state when returned, and the caller
            /// fills its values afterwards.
            /// </summary>
            public EntityRow CreateRow(string tableName, ICollection dataColumns)
            {
                EntityDataTable table = GetTable(tableName, dataColumns);
                EntityRow row = (EntityRow)table.NewRow();

                // Constraint checking is switched off for the whole owning DataSet and left off.
                // Adding the still-empty row therefore does not fail on key or not-null rules, and
                // later adds to any table of the set are not checked either.
                if (table.DataSet != null)
                    table.DataSet.EnforceConstraints = false;

                table.Rows.Add(row);
                return row;
            }

            /// <summary>
            /// Returns the named store table cast to EntityDataTable. When the table is missing and
            /// dataColumns is given, a new table is built from the definitions and added to the
            /// DataSet; when both are missing, the result is null.
            /// </summary>
            public EntityDataTable GetTable(string tableName, ICollection dataColumns)
			{
                if (DataSet == null)
                    throw new ContextPerduException("Contexte perdu");

				EntityDataTable table = (EntityDataTable) DataSet.Tables[tableName];

                // support for dynamic table creation
                if (table == null)
                {
                    if (dataColumns != null)
                    {
                        table = new EntityDataTable();
                        table.BeginInit();
                        table.TableName = tableName;
                        // Each entry is either a DataColumn or a DataColumnInfo; anything else
                        // fails the cast below with InvalidCastException.
                        foreach (object o in dataColumns)
                        {
                            if (o is DataColumn)
                            {
                                DataColumn column_init = (DataColumn)o;
                                DataColumn column = table.Columns.Add();

                                column.AllowDBNull = column_init.AllowDBNull;
                                column.Caption = column_init.Caption;
                                column.ColumnName = column_init.ColumnName;
                                column.DataType = column_init.DataType;
                                column.DefaultValue = column_init.DefaultValue;
                                column.Expression = column_init.Expression;
                                column.MaxLength = column_init.MaxLength;
                                column.Unique = column_init.Unique;

                                // Each unique column replaces the key in turn, so with Id and Code
                                // both unique, the key ends up as Code alone.
                                if (column.Unique)
                                    table.PrimaryKey = new DataColumn[] { column };
                            }
                            else
                            {
                                DataColumnInfo column_init = (DataColumnInfo)o;
                                DataColumn column = table.Columns.Add();

                                column.AllowDBNull = column_init.AllowDBNull;
                                column.Caption = column_init.Caption;
                                column.ColumnName = column_init.ColumnName;
                                // With no Type, the column keeps the DataColumn default type,
                                // string.
                                if (column_init.Type != null) column.DataType = column_init.Type;
                                column.DefaultValue = column_init.DefaultValue;
                                column.Expression = column_init.Expression;
                                column.MaxLength = column_init.MaxLength;
                                column.Unique = column_init.Unique;

                                if (column.Unique)
                                    table.PrimaryKey = new DataColumn[] { column };
                            }

                        }

                        table.EndInit();
                       
                        //PATCH: if no primary key -> set all columns
                        if (table.PrimaryKey.Length == 0 )
                        {
                            DataColumn[] PK = new DataColumn[table.Columns.Count];

                            foreach (DataColumn column in table.Columns)
                                PK[column.Ordinal] = column;

                            table.PrimaryKey = PK;
                        }

                        DataSet.Tables.Add(table);
                    }

                }
				

				return table;
			}


			/// <summary>
			/// Returns a DataView of the table sorted on key and caches it in the table's
			/// ExtendedProperties under the same string, so later calls with "Id" reuse one view.
			/// Returns null when the DataSet is disposed or the table does not exist.
			/// </summary>
			public DataView GetIndex(string tableName, string key)
			{
                if (DataSet == null)
                    return null;

                DataTable table = DataSet.Tables[tableName];

                if (table == null)
                    return null;

				DataView view = (DataView) table.ExtendedProperties[key];

				if (view == null)
				{
					view = new DataView(table);
					// Deleted rows stay visible in the view alongside current rows, so lookups
					// still find rows marked for deletion.
					view.RowStateFilter |= DataViewRowState.Deleted;
					view.Sort = key;
					table.ExtendedProperties[key] = view;
				}

				return view;
			}

			
			/// <summary>
			/// The new table is added to result before filling, so the evaluator builds its schema
			/// in place.
			/// </summary>
			public void Fill(RelationalQuery query, ICollection args, DataSet result)
			{
                DataTable dataTable = DataUtils.CreateCaseInsesitiveDataTable();
                result.Tables.Add(dataTable);
                Fill(query, args, dataTable);
			}

			public void Fill(RelationalQuery query, ICollection args, DataSet result, string tableName)
			{
				// An existing table of that name is reused as the target; otherwise a plain
				// DataTable with that name is created and added.
				DataTable dataTable = result.Tables[tableName];

				if (dataTable == null)
				{
					dataTable = new DataTable(tableName);
					result.Tables.Add(dataTable);
				}
				
				Fill(query, args, dataTable);
			}

			public void Fill(RelationalQuery query, IDictionary args, DataTable result)
			{
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                DataSetEvaluator.ExecuteDataSet(this, query, args, result);           
               
            }

            /// <summary>
            /// IDictionary is tested first because every IDictionary is also an ICollection, and a
            /// Hashtable must take the named-argument path. Any other type, including null, throws
            /// NotSupportedException.
            /// </summary>
            public void Fill(RelationalQuery query, object args, DataTable result)
            {
                if (args is IDictionary)
                    Fill(query, (IDictionary) args, result);
                else if (args is ICollection)
                    Fill(query, (ICollection)args, result);
                else
                    throw new NotSupportedException();
            }

			public void Fill(RelationalQuery query, ICollection args, DataTable result)
			{
				if( onQuery != null )
				{
					QueryEventArgs e = new QueryEventArgs(query, ExpressionKind.Aggregate);
					onQuery(this, e);

					query = e.Query;				
				}

                DataSetEvaluator.ExecuteDataSet(this, query, args, result);           
			}

			/// <summary>
			/// Returns the value of the first column of the first row, or null when the query
			/// yields no rows; a null cell comes back as DBNull.Value, not null.
			/// </summary>
			public object GetScalar(RelationalQuery query, ICollection args)
			{
				DataTable tempDataTable = DataUtils.CreateCaseInsesitiveDataTable();
				this.Fill(query, args, tempDataTable);
				
				if(tempDataTable.Rows.Count==0)
					return null;
				else
					return tempDataTable.Rows[0][0];
			}

			public object GetScalar(RelationalQuery query, IDictionary args)
			{
				DataTable tempDataTable = DataUtils.CreateCaseInsesitiveDataTable();
				this.Fill(query, args, tempDataTable);
				
				if(tempDataTable.Rows.Count==0)
					return null;
				else
					return tempDataTable.Rows[0][0];
			}

			public void ExecuteNonQuery(RelationalQuery query, ICollection args)
			{
				throw new NotImplementedException();
			}
			
			public void ExecuteNonQuery(RelationalQuery query, IDictionary args)
			{
				throw new NotImplementedException();
			}

            /// <summary>
            /// Builds a store over another DataSet; handlers attached to OnQuery are not carried
            /// over to the new store.
            /// </summary>
            public virtual IDataSetRelationalStore Clone(DataSet dataSet)
			{
                return new DataSetRelationalStore(dataSet);
			}

			/// <summary>
			/// Disposes the owned DataSet and clears the reference, so a second call does nothing.
			/// </summary>
			public void Dispose()
			{
				if (dataSet != null)
				{
					dataSet.Dispose();
					dataSet = null;
				}
			}

			/// <summary>
			/// Visitor that evaluates the query tree bottom-up, with result as the table the
			/// current node writes into. Nodes that need separate inputs (join, sort, group by,
			/// union) point result at a fresh table while a child runs and restore it afterwards.
			/// Positional arguments come from one enumerator shared by every condition in the tree,
			/// so '?' placeholders are consumed in evaluation order.
			/// </summary>
			private class DataSetEvaluator : IRelationalOperatorEvaluator, IRelationalQueryEvaluator
			{
                protected IEnumerator args;
                /// <summary>
                /// Named arguments; null when the positional constructor was used.
                /// </summary>
                protected IDictionary dicargs;

				protected IDataSetRelationalStore context;
				protected DataTable result;
                private const string ParamPlaceHolder = "?";


			    /// <summary>
			    /// Evaluates the tree into result, strips qualifiers where the bare name is free,
			    /// then keeps only the first TopCount rows; long.MaxValue means no limit. A query
			    /// marked Distinct is refused before anything runs.
			    /// </summary>
			    public static void ExecuteDataSet(IDataSetRelationalStore context, RelationalQuery query, ICollection args, DataTable result)
				{
					if (query.Distinct)
						throw new NotImplementedException("distinct not implemented on local store");

					DataSetEvaluator dataSetEvaluator = new DataSetEvaluator(result, context, args);
					query.EvaluateFrom(dataSetEvaluator);

					UnqualifyColumnNames(dataSetEvaluator.result);

					if (query.TopCount != long.MaxValue)
					{
						result.BeginLoadData();
						DataRowCollection result_rows = result.Rows;

						// Deletes from the end down to index TopCount: with 10 rows and TopCount
						// 3, indexes 9 through 3 go and 0 to 2 remain. Walking backwards keeps
						// lower indexes stable if a deleted row leaves the collection at once, and
						// AcceptChanges then removes rows still marked deleted.
						for (int i = result_rows.Count-1; i >= query.TopCount; i--)
						{
							result_rows[i].Delete();
						}
						result.EndLoadData();
						result.AcceptChanges();
					}
				}

                public static void ExecuteDataSet(IDataSetRelationalStore context, RelationalQuery query, IDictionary args, DataTable result)
                {
                    if (query.Distinct)
                        throw new NotImplementedException("distinct not implemented on local store");

                    DataSetEvaluator dataSetEvaluator = new DataSetEvaluator(result, context, args);
                    query.EvaluateFrom(dataSetEvaluator);

                    UnqualifyColumnNames(dataSetEvaluator.result);

                    if (query.TopCount != long.MaxValue)
                    {
                        result.BeginLoadData();
                        DataRowCollection result_rows = result.Rows;

                        for (int i = result_rows.Count - 1; i >= query.TopCount; i--)
                        {
                            result_rows[i].Delete();
                        }
                        result.EndLoadData();
                        result.AcceptChanges();
                    }
                }

                protected DataSetEvaluator(DataTable result, IDataSetRelationalStore context, ICollection args)
				{
					// Enumerator over the positional arguments; a null collection fails here with
					// NullReferenceException.
					this.args = args.GetEnumerator();
					this.context = context;
					this.result = result;
				}

                protected DataSetEvaluator(DataTable result, IDataSetRelationalStore context, IDictionary args)
                {
                    this.dicargs = args;
                    this.context = context;
                    this.result = result;
                }

				/// <summary>
				/// Evaluates the source into result, then removes every row the filter string does
				/// not select. With 5 rows of which 2 match, the other 3 are deleted, and
				/// AcceptChanges drops them, leaving the 2 matches in place.
				/// </summary>
				void IRelationalOperatorEvaluator.EvaluateFilter(FilterOperator f)
				{
					// evaluate the lower node
					f.Source.EvaluateFrom(this);

                    try
                    {
                        DataRow[] actual = new DataRow[0];
                        string q = string.Empty;

                        // Builds a DataTable filter expression with arguments inlined as literals,
                        // formatted using the result table's locale.
                        q = FilterStringizer.Evaluate(result.Locale, f.Condition, args, dicargs);
                        actual = result.Select(q);

                        if (log.IsDebugEnabled)
                        {
                            log.Debug("DataSetEvaluator.EvaluateFilter: filter = " + q);
                        }

                        // The rows to drop are all rows minus those returned by Select, compared
                        // by row reference.
                        List<DataRow> remain = new List<DataRow>();

                        foreach (DataRow dr in result.Rows)
                            remain.Add(dr);

                        foreach (DataRow dr in actual)
                            remain.Remove(dr);


                        result.BeginLoadData();
                        for (int i = remain.Count - 1; i >= 0; i--)
                            remain[i].Delete();

                        result.EndLoadData();
                        result.AcceptChanges();

                        if (log.IsDebugEnabled)
                            log.Debug("Filter: count = " + result.Rows.Count);
                    }
                    catch
                    {
                        throw;
                    }
                }

				/// <summary>
				/// The child is evaluated into a separate source table because the grouped output
				/// must go into the current table; result is restored before the helper writes the
				/// groups.
				/// </summary>
				void IRelationalOperatorEvaluator.EvaluateGroupBy(GroupByOperator g)
				{
					DataTable workingTable = this.result;
					DataTable sourceTable = DataUtils.CreateCaseInsesitiveDataTable();
					this.result = sourceTable;
					// evaluate the lower node
					g.Source.EvaluateFrom(this);
					this.result = workingTable;

					// build groupby data table
					DataSetHelper helper = new DataSetHelper();
					// Output columns must exist before rows are inserted. The having clause, if
					// any, is turned into a filter string with its arguments inlined and is
					// applied to the finished groups.
					helper.CreateColumns(sourceTable, workingTable, g.SelectColumns) ;
					helper.InsertGroupByInto(workingTable, sourceTable, g.SelectColumns, g.Having == null ? string.Empty : FilterStringizer.Evaluate(workingTable.Locale, g.Having.Expr, args, dicargs), g.GroupByColumns);
				}

                /// <summary>
                /// Strips everything up to the first dot of a column name unless the stripped name
                /// is already taken. With columns "a.Id" and "b.Id", "a.Id" becomes "Id" and "b.Id"
                /// then keeps its qualifier; "x.y.z" becomes "y.z".
                /// </summary>
                private static void UnqualifyColumnNames(DataTable table)
                {
                    // simply remove Alias for Columns with DotNotation
                    foreach (DataColumn column in table.Columns)
                    {
                        string name = column.ColumnName;
                        int sep = name.IndexOf('.');
                        if (sep != -1 && !table.Columns.Contains(name.Substring(sep + 1)))
                        {
                            column.ColumnName = name.Substring(sep + 1);
                        }
                    }
                }

				void IRelationalQueryEvaluator.EvaluateInsert(InsertQuery i)
				{
					EvaluateInsert(i);
				}

				protected virtual void EvaluateInsert(InsertQuery i)
				{
					throw new NotImplementedException();
				}

				void IRelationalQueryEvaluator.EvaluateUpdate(UpdateQuery u)
				{
					EvaluateUpdate(u);
				}

				protected virtual void EvaluateUpdate(UpdateQuery u)
				{
					throw new NotImplementedException();
				}

				void IRelationalQueryEvaluator.EvaluateDelete(DeleteQuery d)
				{
					EvaluateDelete(d);
				}

				protected virtual void EvaluateDelete(DeleteQuery i)
				{
					throw new NotImplementedException();
				}
				
				/// <summary>
				/// Evaluates both inputs into their own tables and prefixes the right side's
				/// columns with the join alias. It then rebuilds the current table with the left
				/// columns followed by the right ones. Each left row's key is looked up in the
				/// right side, sorted on the alias-qualified join column.
				/// </summary>
				void IRelationalOperatorEvaluator.EvaluateJoin(JoinOperator j)
				{
					string alias = j.Alias + ".";

					// The correlation name Parent, in any letter case, is rejected before anything
					// is evaluated, since DataTable expressions read a Parent. prefix as a
					// reference to a parent relation.
					if (String.Equals("Parent.", alias, StringComparison.InvariantCultureIgnoreCase))
					{
						throw new Exception
							("internal restriction : " + j.Alias + " is an invalid correlation name" );
					}

					// The caller's table is kept to receive the joined rows; its columns are
					// cleared and redefined below.
					DataTable table1 = this.result;
					
					this.result = DataUtils.CreateCaseInsesitiveDataTable();

					j.Source1.EvaluateFrom(this);
					DataView view1 = new DataView(this.result);
					
					this.result = DataUtils.CreateCaseInsesitiveDataTable();

					j.Source2.EvaluateFrom(this);

					DataColumnCollection columns = this.result.Columns;
					
					foreach(DataColumn c in columns)
					{
						c.ColumnName = alias + c.ColumnName;
					}

					DataView view2 = new DataView(this.result);
					string column2 = alias + j.Column2;

					this.result = table1;
					columns = this.result.Columns;
					// Column names from both sides must be distinct for these adds to succeed; the
					// right side's names carry the alias prefix.
					columns.Clear();

					foreach (DataColumn c in view1.Table.Columns)
					{
						columns.Add(c.ColumnName, c.DataType);
					}

					foreach (DataColumn c in view2.Table.Columns)
					{
						columns.Add(c.ColumnName, c.DataType);
					}


					view2.Sort = column2;

					DataRowCollection rows = this.result.Rows;
					this.result.BeginLoadData();

					DataRow row;
					string columnName;
					foreach (DataRowView r1 in view1) 
					{
						// The left key is read as Correlation.Column1, so the left input must
						// carry columns qualified by that correlation name.
						object k = r1[j.Correlation + "." + j.Column1];

						// Find returns the index of some row with a matching key, not necessarily
						// the first, so the loop walks back to the first one. With right keys 5,
						// 7, 7, 9 and a left key 7, Find may land on either 7, the walk moves to
						// the first, and two joined rows are produced.
						int i = view2.Find(k);
						if (i != -1) 
						{
							while (i > 0 && k.Equals(view2[i-1][column2])) 
							{
								i--;
							}

							do 
							{
								row = this.result.NewRow();

								foreach (DataColumn c in view1.Table.Columns) 
								{
									columnName = c.ColumnName;
									row[columnName] = r1[columnName];
								}

								DataRowView r2 = view2[i];

								foreach (DataColumn c in view2.Table.Columns) 
								{
									columnName = c.ColumnName;
									row[columnName] = r2[columnName];
								}

								rows.Add(row);

								i++;
							} while (i < view2.Count && k.Equals(view2[i][column2]));
						} 
						else if (j.IsOuterJoin) 
						{
							// Outer join: an unmatched left row is kept once, with every
							// right-hand column left null.
							row = this.result.NewRow();

							foreach (DataColumn c in view1.Table.Columns) 
							{
								columnName = c.ColumnName;
								row[columnName] = r1[columnName];
							}
							rows.Add(row);
						}
					}

					this.result.EndLoadData();

					if (log.IsDebugEnabled)
					{
						log.Debug("Join: count = " + this.result.Rows.Count);
					}
				}

				void IRelationalOperatorEvaluator.EvaluateCrossQuery(CrossQueryOperator c)
				{
					throw new NotImplementedException();
				}

				void IRelationalOperatorEvaluator.EvaluateScanQueryOperator(ScanQueryOperator s)
				{
					throw new NotImplementedException();
				}

				void IRelationalOperatorEvaluator.EvaluateCross(CrossOperator c)
				{
					throw new NotImplementedException();
				}

				/// <summary>
				/// Evaluates the source, then prefixes every column with the alias, so "Id" under
				/// alias c becomes "c.Id"; the name Parent is refused as in joins.
				/// </summary>
				void IRelationalOperatorEvaluator.EvaluateAlias(AliasOperator a)
				{
					string alias = a.Alias + ".";

					if (String.Equals("Parent.", alias, StringComparison.InvariantCultureIgnoreCase))
					{
						throw new Exception
							("internal restriction : " + a.Alias + " is an invalid correlation name" );
					}

					a.Source.EvaluateFrom(this);

					foreach (DataColumn c in this.result.Columns) 
					{
						c.ColumnName = alias + c.ColumnName;
					}

					if (log.IsDebugEnabled)
					{
						log.Debug("Alias: " + a.Alias);
					}
				}

				
				//for dataset the scan method is a bit different as the result 
				//datatable got filled
				void IRelationalQueryEvaluator.EvaluateScan(ScanQuery f)
				{
					// Reads the store table, creating it from the scan's column definitions if
					// needed, and copies all its rows into result.
					DataTable filledDataTable = this.context.GetTable(f.SourceName, f.DataColumns);

                    //PATCH for column : copy because result datatable are sometimes uses direct (GroupByOperator)
                    DataColumnCollection resultCols = this.result.Columns;

                    // Columns are rebuilt from the store table only when the counts differ; with
                    // equal counts the existing columns stay as they are, and ImportRow below
                    // copies values into them.
                    if (resultCols.Count != filledDataTable.Columns.Count)
                    {
                        this.result.BeginInit();
                        resultCols.Clear();

                        DataColumn dc_import;

                        foreach (DataColumn dc in filledDataTable.Columns)
                        {
                            dc_import = new DataColumn(dc.ColumnName, dc.DataType);

                            resultCols.Add(dc_import);
                        }

                        this.result.EndInit();
                    }

                    this.result.BeginLoadData();
                    foreach (DataRow dr in filledDataTable.Rows)
                    {
                        // ImportRow copies values and row state, so rows pending change or
                        // deletion in the store keep that state in the result.
                        this.result.ImportRow(dr);
                    }

                    this.result.EndLoadData();

                    if (log.IsDebugEnabled)
					{
						log.Debug("Scan " + f.SourceName + ": count = " + this.result.Rows.Count);
					}
				}


				/// <summary>
				/// Evaluates the source, then finds the column for each select expression. Each
				/// found column is renamed to its alias or bare name and moved to its select-list
				/// position, and finally every column not selected is removed.
				/// </summary>
				void IRelationalQueryEvaluator.EvaluateProject(ProjectQuery p)
				{
					p.Source.EvaluateFrom(this);

					DataColumnCollection columns = this.result.Columns;
					Dictionary<string, object> returnedColumns = new Dictionary<string, object>();
					DataColumn thisDataColumn = null;

					string columnName;
					ExpressionName en;

					string qName;
					string uqName;
					int seperatorIndex;

					foreach (SelectExpression s in p.Columns)
					{
						thisDataColumn = null;
						columnName = s.Alias;
						en = (s.Expr as ExpressionName);

						//If not ExpressionName => the column must be already defined in the datatable
						if (en == null)
						{
							thisDataColumn = columns[columnName];

							if (thisDataColumn == null)
							{
								throw new Exception("Column '" + columnName + "' not found");
							}
						}
						else
						{
							if (!string.IsNullOrEmpty(en.Qualifier))
							{
								qName = en.Qualifier + "." + en.Value;
								thisDataColumn = columns[qName];
							}
							else
							{
								// Unqualified names match case-insensitively on the part after the
								// first dot, and a name without a dot has IndexOf -1 and is
								// compared whole. Selecting Id over "a.Id" and "b.Id" matches both
								// and throws as ambiguous, while the qualified a.Id finds one.
								uqName = en.Value.ToLower();

								foreach (DataColumn col in columns)
								{
									qName = col.ColumnName.ToLower();

									seperatorIndex = qName.IndexOf('.');

									if (uqName.Equals(qName.Substring(seperatorIndex + 1)))
									{
										if (thisDataColumn != null)
										{
											throw new Exception("Expression '" + en + "' is ambiguous");
										}

										thisDataColumn = col;
									}
								}
							}

							if (thisDataColumn == null)
							{
								throw new Exception("Column from SelectExpression '" + en.Value + "' not found");
							}

							if (String.IsNullOrEmpty(columnName))
							{
								columnName = en.Value;
							}
							if (!columns.Contains(columnName)) // a later column whose name is taken keeps its qualified name
							{
								thisDataColumn.ColumnName = columnName;
							}
						}

						// Ordinals follow the select list: the first expression goes to 0, the
						// second to 1. Recording a name already present throws ArgumentException,
						// so the same output name cannot be selected twice.
						thisDataColumn.SetOrdinal(returnedColumns.Count);
						returnedColumns.Add(thisDataColumn.ColumnName, null);
					}

					// clean unused column
                    for (int i = columns.Count - 1; i >= 0; i--)
                    {
                        // Removal runs from the last column down, so removing one does not shift
                        // the indexes still to be checked; the selected columns now sit at the
                        // front and survive.
                        if (returnedColumns.ContainsKey(columns[i].ColumnName) == false)
                        {
                            if (log.IsDebugEnabled)
                                log.Debug("DataSetEvaluator.EvaluateProject : remove " + columns[i].ColumnName);

                            columns.RemoveAt(i);
                        }
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("DataSetEvaluator.EvaluateProject : Columns.Count " + columns.Count);
                        log.Debug("DataSetEvaluator.EvaluateProject : Rows.Count " + this.result.Rows.Count);
                    }

					if (log.IsDebugEnabled)
						log.Debug("Project");
				}

				/// <summary>
				/// Evaluates the source into a fresh table, sorts it through a DataView, and
				/// imports the rows in sorted order into the current table, whose row collection
				/// then keeps that order.
				/// </summary>
				void IRelationalOperatorEvaluator.EvaluateSort(SortOperator s)
				{
					DataTable workingTable = this.result;
					this.result = DataUtils.CreateCaseInsesitiveDataTable();

					s.Source.EvaluateFrom(this);

					StringBuilder sortExpr = new StringBuilder();
					// Only plain column names can be sorted on: ORDER BY a.Name DESC, Id becomes
					// "a.Name DESC, Id", and any other expression throws.
					foreach (SortExpression se in s.SortOrder)
					{
						ExpressionName ex = se.Expr as ExpressionName;
					
						if (ex == null)
						{
							throw new Exception("Expression too complex");
						}


						if (sortExpr.Length > 0)
						{
							sortExpr.Append(", ");
						}
						sortExpr.Append(ex.Qualifier);
						if (!string.IsNullOrEmpty(ex.Qualifier)) sortExpr.Append(".");
						sortExpr.Append(ex.Value);

						if (se.SortType == ScannerToken.DESC)
						{
							sortExpr.Append(" DESC");
						}
					}

					DataView view = new DataView(this.result);
					view.Sort = sortExpr.ToString();

					
					// An empty target gets the source's column definitions, without their
					// Expression or Unique settings; a target that already has columns receives
					// the rows by ImportRow as it is.
					if (workingTable.Columns.Count == 0)
					{
						workingTable.BeginInit();

						foreach (DataColumn column in this.result.Columns)
						{
							DataColumn newCol = new DataColumn();
							newCol.ColumnMapping = column.ColumnMapping;
							newCol.AllowDBNull = column.AllowDBNull;
							newCol.AutoIncrement = column.AutoIncrement;
							newCol.AutoIncrementSeed = column.AutoIncrementSeed;
							newCol.AutoIncrementStep = column.AutoIncrementStep;
							newCol.Caption = column.Caption;
							newCol.ColumnName = column.ColumnName;
							newCol.Namespace = column.Namespace;
							newCol.DataType = column.DataType;
							newCol.DefaultValue = column.DefaultValue;
							newCol.ReadOnly = column.ReadOnly;
							newCol.MaxLength = column.MaxLength;
							workingTable.Columns.Add(newCol);
						}
						workingTable.EndInit();
					}

					workingTable.BeginLoadData();
					foreach (DataRowView rowView in view)
					{
						workingTable.ImportRow(rowView.Row);
					}

					workingTable.EndLoadData();
					this.result = workingTable;

					if (log.IsDebugEnabled)
						log.Debug("Sort");
				}

				void IRelationalOperatorEvaluator.EvaluateIntersect(IntersectOperator i)
				{
					throw new NotImplementedException();
				}

				/// <summary>
				/// The first source evaluates straight into the current table, and each later
				/// source evaluates into a fresh table whose rows are appended to the first one's.
				/// No duplicate removal takes place, so the result holds every row of every source.
				/// </summary>
				void IRelationalQueryEvaluator.EvaluateUnion(UnionQuery u)
				{
					bool first = true;
					foreach (RelationalQuery q in u.Sources)
					{
						if (!first)
						{
							DataTable dt = this.result;

							this.result = DataUtils.CreateCaseInsesitiveDataTable();

							q.EvaluateFrom(this);

							dt.BeginLoadData();
							foreach (DataRow r in this.result.Rows)
							{
								dt.ImportRow(r);
							}
							dt.EndLoadData();

							this.result = dt;
						}
						else
						{
							q.EvaluateFrom(this);
							first = false;
						}
					}

					if (log.IsDebugEnabled)
					{
                        log.Debug("Union: count = " + this.result.Rows.Count);
					}
				}

                /// <summary>
                /// Strips qualifiers at an inner level of the tree, using the same rule as the
                /// final pass in ExecuteDataSet.
                /// </summary>
                void IRelationalQueryEvaluator.EvaluateUnqualifier(UnqualifierQuery q)
                {
                    q.Source.EvaluateFrom(this);

                    UnqualifyColumnNames(this.result);

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("Unqualifier");
                    }
                }
				
                #region Private Classe DataSetHelper

				/// <summary>
				/// Turns a condition tree into DataTable filter text, replacing named parameters
				/// and '?' placeholders with literal values; all other nodes are written by the
				/// base stringizer.
				/// </summary>
				private class FilterStringizer : ExpressionStringizer
				{
					/// <summary>
					/// Shared with the evaluator, so positions consumed here stay consumed for the
					/// rest of the query.
					/// </summary>
					private IEnumerator args;
                    /// <summary>
                    /// Set from the evaluator or pulled from the enumerator. A dictionary pulled
                    /// here lives only in this instance, so the next condition that uses named
                    /// parameters pulls the next element.
                    /// </summary>
                    private IDictionary dicArgs;
					private CultureInfo locale;

                    public static string Evaluate(CultureInfo locale, ExpressionNode n, IEnumerator args, IDictionary dicArgs)
					{
						FilterStringizer v = new FilterStringizer(locale, args, dicArgs);
						n.Accept(v);

						return v.Result.ToString();
					}

				public FilterStringizer(CultureInfo locale, IEnumerator args, IDictionary dicArgs)
				{
					this.locale = locale;
					this.args = args;
                    this.dicArgs = dicArgs;
				}

				public override void VisitPrimary(ExpressionPrimary p)
				{
					object o;
					string s;
					// For a named parameter with no dictionary given, the next positional argument
					// is taken as the dictionary, so a list whose element is a dictionary serves
					// for named lookup. The value is then found under p.Value as written in the
					// condition.
					if (p.Type == ScannerToken.Parameter)
					{
                        if (dicArgs == null && args != null)
                        {
                            if (args.MoveNext())
                            {
                                dicArgs = args.Current as IDictionary;
                            }
                        }

                        o = dicArgs[p.Value];
                        s = getStringArgs(o);
                        Result.Append(s);
					}
                    else if (p.Value == ParamPlaceHolder)
                    {
                        // Each '?' takes the next positional argument in order; running out throws
                        // "too few arguments".
                        if (!args.MoveNext())
                            throw new Exception("too few arguments");

                        o = args.Current;
                        s = getStringArgs(o);

                        Result.Append(s);
                    }
                    else
						base.VisitPrimary(p);
				}

                /// <summary>
                /// Arrays become a comma-separated list of literals: {1, 2, 3} gives "1, 2, 3", and
                /// an empty array gives an empty string.
                /// </summary>
                private string getStringArgs(object o)
                {
                    Array arr = o as Array;
                    string s = string.Empty;

                    if (arr != null)
                    {
                        bool needSep = false;
                        foreach (object o1 in arr)
                        {
                            if (needSep) s += ", ";
                            s += getStringFromPrimary(o1);
                            needSep = true;
                        }
                    }
                    else
                    {
                        s = getStringFromPrimary(o);
                    }
                    return s;
                }

                private string getStringFromPrimary(object o)
				{
					string s;

					// A null argument is written as the filter keyword null.
					if (o == null)
						return "null";

                    // The table's culture is cloned because a culture can be read-only, and only
                    // the copy is changed: it drops group separators and the currency symbol
                    // before values are formatted.
                    CultureInfo locale = (CultureInfo) this.locale.Clone();
                    locale.NumberFormat.NumberGroupSeparator = "";
                    locale.NumberFormat.CurrencyGroupSeparator = "";
                    locale.NumberFormat.CurrencySymbol = "";              

					Type t = o.GetType();

					if (o is DateTime)
					{
						s = ((DateTime) o).ToString(locale);
					}
                    else if (o is Guid)
                    {
                        // Guids are written as a Convert call, so the filter compares them as Guid
                        // values rather than as text.
                        s = "Convert('" + o.ToString() + "', 'System.Guid')";
                    }                  
					else if (t.IsEnum)
					{
                        // Enums are written as their numeric value; the unboxing cast works only
                        // for int-based enums and throws InvalidCastException for others.
                        s = Convert.ToString((int)o);
					}
					else
					{
						// Other values are formatted with the cloned culture. Afterwards, strings,
						// dates and float, double and decimal values are wrapped in single quotes
						// with embedded quotes doubled, so O'Brien becomes 'O''Brien'; integers
						// and booleans stay unquoted.
						s = Convert.ToString(o, locale);
					}

                    // Support of DateTime + Float + double + decimal
                    if (o is string || o is DateTime || o is float || o is double || o is decimal)
						s = "'" + s.Replace("'", "''") + "'";

					return s;
				}



			} //END


			/// <summary>
			/// Builds grouped rows: CreateColumns defines the output columns, and InsertGroupByInto
			/// walks the source sorted on the group columns, folding adjacent rows with equal keys
			/// into one output row.
			/// </summary>
			private class DataSetHelper
			{
				public DataSetHelper()
				{
				}


				/// <summary>
				/// Makes a new case-insensitive table holding, for each field, the plain source
				/// columns it refers to; aggregate functions contribute the columns of their
				/// parameters rather than a column of their own.
				/// </summary>
				public DataTable CreateGroupByTable(string TableName, DataTable SourceTable, SelectExpression[] FieldList)
				{
					if (FieldList == null || FieldList.Length == 0)
						throw new ArgumentException("You must specify at least one field in the field list.");

					DataTable dt = DataUtils.CreateCaseInsesitiveDataTable();
					dt.BeginInit();

					//Create the resulting columns, based on the columns in the FieldList
					foreach (SelectExpression se in FieldList)
					{
						addColumn(SourceTable, dt, se.Expr);
					}

					dt.EndInit();
					return dt;
				}

				/// <summary>
				/// Recurses through function arguments down to names; each name is looked up in the
				/// source by its stringized form and added once, with the source column's type.
				/// </summary>
				private void addColumn(DataTable source, DataTable dt, ExpressionNode node)
				{
					if (node is ExpressionFunction)
					{
						ExpressionFunction f = (ExpressionFunction) node;
						foreach (ExpressionNode param in f.Parameters)
							addColumn(source, dt, param);
						return;
					}

					string name = ExpressionStringizer.Evaluate(node);
					DataColumn sourceCol = source.Columns[name];
					DataColumn tmp = dt.Columns[name];

						if (tmp == null)
							dt.Columns.Add(sourceCol.ColumnName, sourceCol.DataType);
				}


				/// <summary>
				/// Source rows are sorted on the group columns so that equal keys are adjacent, and
				/// each run becomes one row in a schema copy of DestTable. Aggregates accumulate as
				/// the run grows, and only groups passing RowFilter are imported into DestTable.
				/// </summary>
				public void InsertGroupByInto(DataTable DestTable,
					DataTable SourceTable,
					SelectExpression[] FieldList,
					string RowFilter,
					GroupByExpression[] GroupBy)
				{
					//Populates the rows with grouped and aggregated   
					if (FieldList == null || FieldList.Length == 0)
						throw new ArgumentException("You must specify at least one field in the field list.");

					// the having is evaluated on the grouped rows, where each aggregate of the field list is its alias column
					foreach (SelectExpression se in FieldList)
						if (se.Expr is ExpressionFunction) RowFilter = RowFilter.Replace(ExpressionStringizer.Evaluate(se.Expr), se.Alias);
					// Clone copies the schema only, so groups are built apart from DestTable and
					// filtered before any reach it.
					DataTable groups = DestTable.Clone();

					StringBuilder sort = new StringBuilder();
					bool appendCommaNeeded = false;
					ArrayList groupByColumns = new ArrayList();

					// With no group expressions the sort string is empty and every row joins the
					// first group, so the whole source becomes one row.
					foreach (GroupByExpression g in GroupBy)
					{
						if (appendCommaNeeded)
							sort.Append(",");
						appendCommaNeeded = true;
						string colName = ExpressionStringizer.Evaluate(g.Expr);
						groupByColumns.Add(colName);
						sort.Append(colName);
					}

					// produce a sorted subset that contains all the rows we need for the processing.
					DataRow[] rows = SourceTable.Select(string.Empty, sort.ToString());

					DataRow newRow = null;
					DataRow prevRow = null;

					int distinctRowCount = 0;
					foreach (DataRow row in rows)
					{
						// isNewRow ends true when the row equals the previous row on every group
						// column, meaning it continues the current group. A difference closes that
						// group by adding it and starts another: keys A, A, B give a group of two
						// A rows, then one for B.
						bool isNewRow = false;
						if (prevRow != null)
						{
							isNewRow = true;
							foreach (string column in groupByColumns)
							{
								if (!ColumnEqual(prevRow[column], row[column]))
								{
									isNewRow = false;
									break;
								}
							}
							if (!isNewRow) groups.Rows.Add(newRow);
						}

						if (!isNewRow)
						{
							newRow = groups.NewRow();
							distinctRowCount = 0;
						}
						// Running row count of the current group, also used as the value of the
						// count aggregate.
						distinctRowCount++;

						foreach (SelectExpression se in FieldList)
						{
							//la fonction ne s'applique que sur les agregattes
							if (se.Expr is ExpressionFunction)
							{
								ExpressionFunction f = (ExpressionFunction)se.Expr;
								switch (f.Name.ToLower())
								{
									case "count":
										newRow[se.Alias] = distinctRowCount;
										break;
									case "sum":
										string sumExpr = ExpressionStringizer.Evaluate(f.Parameters[0]);
										// A fresh row holds DBNull in every column, so Add and Max
										// return the first value as it is and combine values from
										// the second row on.
										newRow[se.Alias] = Add(newRow[se.Alias], row[sumExpr]);
										break;
									case "max":
										string maxExpr = ExpressionStringizer.Evaluate(f.Parameters[0]);
										newRow[se.Alias] = Max(newRow[se.Alias], row[maxExpr]);
										break;
									case "min":
										string minExpr = ExpressionStringizer.Evaluate(f.Parameters[0]);
										// Min takes the first row's value directly to start each
										// group.
										if (distinctRowCount == 1)
										{
											newRow[se.Alias] = row[minExpr];
										}
										else
										{
											newRow[se.Alias] = Min(newRow[se.Alias], row[minExpr]);
										}
										break;
								}
							}
							else
							{
								// Plain fields are copied from each row, so the group row holds
								// the values of the run's last source row; on group columns these
								// are equal across the run.
								string colName = ExpressionStringizer.Evaluate(se.Expr);
								newRow[colName] = row[colName];
							}
						}

						prevRow = row;
					}

					// The last run is never closed inside the loop and is added here; an empty
					// source leaves newRow null and adds nothing.
					if (newRow != null) groups.Rows.Add(newRow);
					// An empty RowFilter shows every group.
					foreach (DataRowView group in new DataView(groups, RowFilter, string.Empty, DataViewRowState.CurrentRows))
						DestTable.ImportRow(group.Row);

				}


				/// <summary>
				/// DBNull equals DBNull here, so rows with null group keys form one group.
				/// </summary>
				private bool ColumnEqual(object a, object b)
				{
					if (a is DBNull && b is DBNull)   //All nulls match
						return true;
					if (a is DBNull || b is DBNull)   //Only one is null
						return false;

					return Equals(a, b);
				}

				/// <summary>
				/// DBNull on either side yields the other value, so nulls are skipped by the
				/// aggregate.
				/// </summary>
				private object Min(object a, object b)
				{
					if (a is DBNull) return b;
					if (b is DBNull) return a;
					if (((IComparable)a).CompareTo(b) == -1) return a;
					return b;
				}

				private object Max(object a, object b)
				{
					if (a is DBNull) return b;
					if (b is DBNull) return a;
					int comp = ((IComparable)a).CompareTo(b);
					if (comp == 1) return a;
					return b;
				}

				/// <summary>
				/// Sums as decimal: Add(DBNull, 5) gives 5, and Add(5, 2.5) gives 7.5.
				/// </summary>
				private object Add(object a, object b)
				{
					if (a is DBNull) return b;
					if (b is DBNull) return a;
					return Convert.ToDecimal(a) + Convert.ToDecimal(b);
				}



				public DataTable SelectGroupByInto(string TableName,
					DataTable SourceTable,
					SelectExpression[] FieldList,
					string RowFilter,
					GroupByExpression[] GroupBy)
				{
					DataTable dt = CreateGroupByTable(TableName, SourceTable, FieldList);
					InsertGroupByInto(dt, SourceTable, FieldList, RowFilter, GroupBy);

					return dt;
				}

                /// <summary>
                /// Adds one column per field to DestTable unless the name is already present. Count
                /// aggregates get an int column named by the alias, other aggregates take the type
                /// of the source column named in their first parameter (object when not found), and
                /// plain fields take their source type, or object. Sum(Amount) AS Total over a
                /// decimal Amount gives a decimal Total.
                /// </summary>
                public void CreateColumns(DataTable SourceTable, DataTable DestTable, SelectExpression[] FieldList)
                {
                    foreach (SelectExpression se in FieldList)
                    {
                        ExpressionName col;
                        ExpressionNode node = se.Expr;
                        string sc;
                        
                        // object type for count(*)
                        Type t = typeof(object);
                        DataColumn sourceCol = null;

                        if (node is ExpressionFunction)
                        {
                            sc = se.Alias;

                            // correct type for count(*)
                            if (((ExpressionFunction)node).Name.ToLower() == "count")
                            {
                                t = typeof(int);
                                
                            }
                            else
                            {
                                // The first parameter must be a plain name; anything else fails
                                // this cast with InvalidCastException.
                                col = (ExpressionName) ((ExpressionFunction) node).Parameters[0];
                                sourceCol = SourceTable.Columns[ExpressionStringizer.Evaluate(col)];

                                if (sourceCol != null )
                                {
                                    t = sourceCol.DataType;
                                    sourceCol = new DataColumn(sc, t);
                                }
                            }
                        }
                        else
                        {
                            sc = ExpressionStringizer.Evaluate(se.Expr);
                            sourceCol = SourceTable.Columns[sc];
                        }

                        DataColumn destCol = DestTable.Columns[sc];

                        if (sourceCol == null)
                        {
                            sourceCol = new DataColumn(sc,t);
                        }

                        if (destCol == null)
                            DestTable.Columns.Add(sourceCol.ColumnName, sourceCol.DataType);
                    }
                }
            
				#endregion

            } //END CLASS HELPER

		} //END CLASS DataSetEvaluator
    }
}
