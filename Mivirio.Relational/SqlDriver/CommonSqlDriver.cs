/*
 * Turns relational query trees into SQL text in which each parameter appears as a numbered
 * placeholder ({0}, {1}, ...), and builds DataTable-based SELECT, INSERT, UPDATE and DELETE
 * commands. CommonSqlDriver is a visitor. A public command method resets the parameter counter and
 * result list. Evaluate then stores the statement state (mode, columns, filter, sort, group-by,
 * top, distinct, alias) in fields and walks the tree: outer operators add to that state and
 * descend, and the scan, join or union evaluator writes the whole statement. CommonInternalDriver
 * renders only FROM-clause text and returns filters separately. Nested selects run on cloned
 * drivers whose paramCount is copied back, keeping placeholder numbers unique.
 * CommonCorrelationFilteredColumnForwarder adds computed columns to the tree before rendering, and
 * CommonExpressionStringizer turns expressions into SQL.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using Mivirio.Expression;
using log4net;
using Mivirio;
using System.Collections.Generic;

namespace Mivirio.Relational.SqlDriver
{
	/// <summary>
	/// Derived classes must supply Clone and Escape, and may override CreateInternalDriver or any
	/// protected Evaluate* method to change the SQL for one kind of node.
	/// </summary>
	public abstract class CommonSqlDriver : ISqlDriver, IRelationalOperatorEvaluator, IRelationalQueryEvaluator
	{
		#region Init

		 /// <summary>
        /// Initializes a new instance of the <see cref="CommonSqlDriver"/> class.
        /// </summary>
		public CommonSqlDriver(int paramCount)
		{
			// Seeds the index of the next placeholder; each public command method resets it to 0
			// before evaluating.
			this.paramCount = paramCount ; 
		}

		#endregion

        #region fields

        /// <summary>
        /// Controls the head each statement evaluator writes: Select writes "select" plus a column
        /// list, and Aggregate writes neither the keyword nor the list. Delete only changes the
        /// scan, which starts with "delete &lt;alias&gt;". The remaining modes write "select" with
        /// no column list.
        /// </summary>
        protected SqlMode mode;

		/// <summary>
		/// Projection to render; null makes each evaluator fall back to the source's own columns
		/// (DataColumnInfos or Columns). Elements are SelectExpression instances.
		/// </summary>
		protected ICollection columns;

		/// <summary>
		/// Pending order-by keys, outermost SortOperator first; whichever evaluator writes the
		/// statement consumes them and resets the field to null.
		/// </summary>
		protected SortExpression[] sort;

        /// <summary>
        /// Sets or gets the top count of the element evaluated
        /// </summary>
		protected long top;

		/// <summary>
		/// Accumulated WHERE text joined with " and "; "" means no filter, and Evaluate always
		/// seeds it with the caller's value.
		/// </summary>
		protected string filter;

        /// <summary>
        /// Set from query.Distinct by Evaluate and written as " distinct" right after the statement
        /// keyword.
        /// </summary>
        protected bool distinct;

		/// <summary>
		/// Alias of the statement being built; "" means none yet. The first AliasOperator met on
		/// the way down sets it, so an outer alias wins over inner ones.
		/// </summary>
		protected string alias;

        /// <summary>
        /// Pending GROUP BY keys merged by EvaluateGroupBy; HAVING is written only inside the
        /// group-by block, so a having without keys is dropped.
        /// </summary>
        protected GroupByExpression[] groupBy;

        /// <summary>
        /// HAVING condition, taken from the outermost GroupByOperator that supplies one.
        /// </summary>
        protected HavingExpression having; 

        /// <summary>
        /// Sets or gets the parameter count
        /// </summary>
        protected int paramCount; 

        #endregion

        #region Protected methods
					
        /// <summary>
        /// Check if a column is in the table primary key
        /// </summary>
        /// <param name="dc">The column to check</param>
        /// <param name="table">The table</param>
        /// <returns>true if in the primary key</returns>
        protected static bool IsInPrimaryKey(DataColumn dc, DataTable table)
        {
            string colName = dc.ColumnName;
            foreach (DataColumn col in table.PrimaryKey)
            {
                // Case-insensitive, so "ID" and "Id" match; an empty PrimaryKey array makes the
                // method return false.
                if (String.Compare(col.ColumnName, colName, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Get the select command that an update of the corresponding table, generate
        /// </summary>
        /// <param name="table">The table use for the command construction</param>
        /// <param name="dataColumns">The data columns on which the command is evaluate</param>
        /// <returns>The select command corresponding</returns>
        public virtual string GetSelectCommand(DataTable table, ICollection dataColumns)
        {
            // Lists only stored columns: a column with a non-empty Expression is computed by the
            // DataTable and is skipped. For example, Id, Name and a computed Total give "SELECT
            // Id, Name FROM T". The table name is appended as is, without Escape.
            StringBuilder sb = new StringBuilder("SELECT ");
            int i = 0;
            foreach (DataColumn col in dataColumns)
            {
                if (!String.IsNullOrEmpty(col.Expression)) continue;
                if (i != 0) sb.Append(", ");
                sb.Append(col.ColumnName);
                ++i;
            }
            sb.Append(" FROM ");
            sb.Append(table.TableName); 
            return sb.ToString();
        }

        /// <summary>
        /// Get the update command that an update of the corresponding table, generate
        /// </summary>
        /// <param name="table">The table use for the command construction</param>
        /// <param name="updateWhereAll">true if we have to update just the modified column</param>
        /// <param name="dataColumns">The data columns on which the command is evaluate</param>
        /// <param name="lockMode">The lock to use on the table</param>
        /// <returns>The update command corresponding</returns>
        public virtual string GetUpdateCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode)
        {
            // One counter numbers both the SET and WHERE placeholders, so the caller supplies
            // values in that order. With key Id and columns Name, Age the result is "UPDATE T SET
            // Name={0},Age={1} WHERE Id={2}".
            int i = 0;
            StringBuilder sb = new StringBuilder("UPDATE ");
            sb.Append(table.TableName);
            sb.Append(" SET ");
            foreach (DataColumn col in dataColumns)
            {
                // Read-only, computed and key columns are never assigned; key columns are matched
                // in WHERE instead.
                if (col.ReadOnly || !String.IsNullOrEmpty(col.Expression) || IsInPrimaryKey(col, table)) continue; ;
                if (i > 0) sb.Append(","); 
                sb.Append(col.ColumnName);
                sb.Append("={" + i + "}");
                ++i;
            }

            // first is false only before the first key column, so " AND " separates the later
            // ones; with no primary key the text ends in " WHERE ".
            bool first = false;
            sb.Append(" WHERE ");
            foreach (DataColumn col in table.PrimaryKey)
            {
                if (first) sb.Append(" AND ");
                first = true;
                sb.Append(col.ColumnName);
                sb.Append("={");
                sb.Append(i);
                sb.Append("}");
                ++i;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get the insert command that an update of the corresponding table, generate
        /// </summary>
        /// <param name="table">The table use for the command construction</param>
        /// <param name="dataColumns">The data columns on which the command is evaluate</param>
        /// <param name="lockMode">The lock to use on the table</param>
        /// <returns>The insert command corresponding</returns>
        public virtual string GetInsertCommand(DataTable table, ICollection dataColumns, LockMode lockMode)
        {
            // Names are collected first so the number of placeholders equals the number of kept
            // columns. Read-only and computed columns are left out, e.g. Id and Name give "INSERT
            // INTO T (Id,Name) VALUES ({0}, {1})".
            StringBuilder sb = new StringBuilder("INSERT INTO ");
            sb.Append(table.TableName); 
            sb.Append(" (");

            List<string> names = new List<string>(dataColumns.Count); 
            foreach (DataColumn col in dataColumns)
            {
                if (col.ReadOnly || !String.IsNullOrEmpty(col.Expression)) continue;
                names.Add(col.ColumnName);
            }

            sb.Append(string.Join(",",names.ToArray()));
            sb.Append(") VALUES (");
            int i;
            for (i = 0; i < names.Count; ++i)
            {
                if (i > 0) sb.Append(", ");
                sb.Append("{");
                sb.Append(i);
                sb.Append("}");
            }
            sb.Append(")"); 
            return sb.ToString();
        }

        /// <summary>
        /// Get the delete command that an update of the corresponding table, generate
        /// </summary>
        /// <param name="table">The table use for the command construction</param>
        /// <param name="updateWhereAll">true if we have to update just the modified column</param>
        /// <param name="dataColumns">The data columns on which the command is evaluate</param>
        /// <param name="lockMode">The lock to use on the table</param>
        /// <returns>The delete command corresponding</returns>
        public virtual string GetDeleteCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode)
        {
            // Rows are matched by primary key only: keys Id and Region give "DELETE FROM T WHERE
            // Id={0} AND Region={1}".
            StringBuilder sb = new StringBuilder("DELETE FROM ");
            sb.Append(table.TableName);
            sb.Append(" WHERE ");

            int i = 0;
            foreach (DataColumn col in table.PrimaryKey)
            {
                if (i > 0) sb.Append(" AND ");
                sb.Append(col.ColumnName);
                sb.Append("={");
                sb.Append(i);
                sb.Append("}");
                ++i;
            }
            return sb.ToString();
        }

		/// <summary>
		/// Get the delete command correponding to a query
		/// </summary>
		/// <param name="query">The relational query (RelationalQuery instance)</param>
		/// <returns>The sql command</returns>
		public string DeleteCommand(RelationalQuery query)
		{
            // Resetting paramCount and results makes each command start at {0} and keeps
            // statements from an earlier call out of the output.
            paramCount = 0; 
			results = new ArrayList() ; 
            string[] result;
            // In Delete mode a scan renders as "delete <alias> from <table> <alias> where ...";
            // when evaluation yields several statements, only the first is returned.
            Evaluate(SqlMode.Delete, query, null, null, long.MaxValue, "", null, null, out result); 
			return result[0];
		}

        /// <summary>
        /// Get the select command corresponding to a query
        /// </summary>
        /// <param name="query">The relational query (RelationalQuery instance)</param>
        /// <returns>The sql command</returns>
		public string[] SelectCommand(RelationalQuery query)
		{
            // Unlike DeleteCommand and UpdateCommand, all generated statements are returned, e.g.
            // one per inner query of a batch.
            paramCount = 0; 
            results = new ArrayList();
            string[] result;
            Evaluate(SqlMode.Select, query, null, null, long.MaxValue, "", null, null, out result);
			return result;
		}

        /// <summary>
        /// Get the select command of a sub-query, its parameters numbered after those already generated
        /// </summary>
        /// <param name="query">The sub-query</param>
        /// <returns>The sql command</returns>
		protected string SubSelectCommand(RelationalQuery query)
		{
			// The clone keeps this driver's statement fields intact while the sub-query is
			// rendered. Copying its paramCount back numbers the outer command's next '?' from
			// wherever the sub-query stopped.
			CommonSqlDriver driver = Clone();
			string[] result;
			driver.Evaluate(SqlMode.Select, query, null, null, long.MaxValue, "", null, null, out result);
			paramCount = driver.paramCount;
			return result[0];
		}

        /// <summary>
        /// Get the update command corresponding to a query
        /// </summary>
        /// <param name="query">The relational query (RelationalQuery instance)</param>
        /// <returns>The sql command</returns>
		public string UpdateCommand(RelationalQuery query)
		{
            paramCount = 0; 
			results = new ArrayList() ; 
            string[] result; 
            Evaluate(SqlMode.Update, query, null, null, long.MaxValue, "", null, null, out result);
			return result[0];
		}

        /// <summary>
        /// Get the non query command corresponding to a query
        /// </summary>
        /// <param name="query">The relational query (RelationalQuery instance)</param>
        /// <returns>The sql command</returns>
		public string[] NonQueryCommand(RelationalQuery query)
		{
            paramCount = 0; 
			results = new ArrayList() ; 
			string[] ret;
            // NonQuery mode writes "select" with no column list for plain scans and joins; batch
            // queries still fill results, and every statement is returned.
            Evaluate(SqlMode.NonQuery, query,null, null, long.MaxValue, "", null, null, out ret);
			return ret;
		}

        /// <summary>
        /// Get the count command corresponding to a query
        /// </summary>
        /// <param name="query">The relational query (RelationalQuery instance)</param>
        /// <returns>The sql command</returns>
		public string CountCommand(RelationalQuery query)
		{
            paramCount = 0; 
			results = new ArrayList() ; 
            string[] result;
            Evaluate(SqlMode.Select, query, query.Distinct ? null : new ArrayList(), null, long.MaxValue, "", null, null, out result); // rows only: a join's columns may share a name
            // The select is wrapped as a derived table named C, e.g. "select count(*) from (select
            // ... from T t) C". For non-distinct queries the empty column collection collapses the
            // select list to 1. Distinct queries keep their columns so DISTINCT still applies to
            // them.
            return "select count(*) from (" + result[0] + ") C";
		}

        #endregion

        #region IRelationalQueryEvaluator Members 
        void IRelationalQueryEvaluator.EvaluateDelete(DeleteQuery d)
		{
			EvaluateDelete(d); 
		}

		/// <summary>
		/// Evaluate a delete command
		/// </summary>
		/// <param name="d">Query</param>
		protected virtual void EvaluateDelete(DeleteQuery d)
		{
			// Each inner query becomes its own statement in results, with paramCount restarted at
			// 0, so every statement numbers its placeholders from {0}.
			if (d.InnerQueries != null && d.InnerQueries.Count > 0)
			{
				results = new ArrayList(); 
				foreach(DeleteQuery q in d.InnerQueries)
				{
					paramCount = 0;
					EvaluateDelete(q); 
				}
			}
			else
			{
				// Leaf shape: "delete mainr from <source> as mainr inner join ( select
				// <ExpressionNameOID> <from-part> ) as subr on subr.V = mainr.V", where V is the
				// OID column's value name.
				StringBuilder sb = new StringBuilder(); 
				sb.Append("delete "); 
				sb.Append(Escape("mainr"));
				
				sb.Append(" from "); 
				sb.Append(Escape(d.SourceName));
				sb.Append(" as ");
				sb.Append(Escape("mainr")); 
			
				sb.Append(" inner join ( "); 
				sb.Append(" select "); 
				sb.Append(Escape(d.ExpressionNameOID.Qualifier)); 
				sb.Append("."); 
				sb.Append(Escape(d.ExpressionNameOID.Value)); 

				// The relation is rendered into Result as a full select; only the text from its
				// first " from " onward is reused after the select list written above. The search
				// runs on a lower-cased copy, so "FROM" also matches.
				d.RelationOperator.EvaluateFrom(this); 
				string s = Result.ToString(); 
				sb.Append(s.Substring(s.ToLower().IndexOf(" from "))); 
				Result.Length = 0; 
				sb.Append(" ) as ");
				sb.Append(Escape("subr")); 
				sb.Append(" on ");
				sb.Append("  "); 
				sb.Append(GenerateExpression(new ExpressionName("subr", d.ExpressionNameOID.Value))); 
				sb.Append(" = ");
				sb.Append(GenerateExpression(new ExpressionName("mainr", d.ExpressionNameOID.Value))); 

				results.Add(sb.ToString()); 
			}
		}

        void IRelationalQueryEvaluator.EvaluateUpdate(UpdateQuery u)
		{
            EvaluateUpdate(u); 
		}


		/// <summary>
		/// Evaluate an update query
		/// </summary>
		protected virtual void EvaluateUpdate(UpdateQuery u)
		{
			// Batching works as for deletes: each inner query yields one statement in results,
			// with parameter numbering restarted.
			if (u.InnerQueries != null && u.InnerQueries.Count > 0)
			{
				results = new ArrayList(); 
				foreach(UpdateQuery q in u.InnerQueries)
				{
					paramCount = 0;
					EvaluateUpdate(q); 
				}
			}
			else
			{
				StringBuilder sb ;
				bool first; 
				switch(u.UpdateQueryType)
				{
					case UpdateQuery.UpdateQueryTypes.Update : 
						sb = new StringBuilder(); 
						sb.Append("update "); 
						sb.Append(Escape(u.SourceName));
						sb.Append(" set "); 
						first = false;
					
						SetExpression set; 
						SetExpression set2; 
						// SetExpressions[0] names the key column that selects rows and is never
						// assigned; entries from index 1 form the SET list. For example [Id,
						// Name=?, Age=?] gives "update T set Name = {0}, Age = {1} where T.Id in (
						// select subreq.Id from ( select * <from-part> ) subreq )". The SET values
						// are numbered before any parameters inside the relation.
						set = (SetExpression ) u.SetExpressions[0] ; 
						for ( int i= 1 ; i < u.SetExpressions.Count; ++i)
						{
							set2 = (SetExpression)u.SetExpressions[i];
							// first is false only before the first assignment, so commas go
							// between assignments.
							if (first)
								sb.Append(", "); 
							first = true;

							sb.Append(Escape(set2.SetExpressionName.Value)); 
							sb.Append(" = "); 
							sb.Append(GenerateExpression(set2.ValueExpression)); 
						}
						sb.Append(" where "); 

						sb.Append(GenerateExpression(new ExpressionName(u.SourceName,set.SetExpressionName.Value))); 
						sb.Append(" in ( select ");
						sb.Append(GenerateExpression(new ExpressionName("subreq",set.SetExpressionName.Value))); 
						sb.Append(" from ( select * "); 
					
						// The relation's own select list is replaced by "select *", so the derived
						// table subreq exposes every column, including the key.
						u.RelationOperator.EvaluateFrom(this); 
						string s; 
						s = Result.ToString(); 
						sb.Append(s.Substring(s.ToLower().IndexOf(" from "))); 
						Result.Length = 0; 
						sb.Append(" ) ");
						sb.Append(Escape("subreq")); 
						sb.Append(" )");
				
						results.Add(sb.ToString()); 
						break; 
					case UpdateQuery.UpdateQueryTypes.Insert : 
						sb = new StringBuilder(); 
						sb.Append("insert into "); 

						// The Insert form uses exactly the first two SetExpressions: the target
						// columns are set2's qualifier and value, and they are filled by "select
						// <set's name>, <set2's value expression> <from-part>".
						set = (SetExpression ) u.SetExpressions[0] ; 
						set2 = (SetExpression ) u.SetExpressions[1] ; 

						sb.Append(Escape(u.SourceName));
						sb.Append(" ( "); 
						sb.Append(Escape(set2.SetExpressionName.Qualifier));
						sb.Append(",");
						sb.Append(Escape(set2.SetExpressionName.Value));
						sb.Append(" ) "); 

						sb.Append(" select "); 
						sb.Append(GenerateExpression(set.SetExpressionName) ) ; 
						sb.Append(",");
						sb.Append(GenerateExpression(set2.ValueExpression) ) ; 
					
						u.RelationOperator.EvaluateFrom(this); 
						s = Result.ToString(); 
						sb.Append(s.Substring(s.ToLower().IndexOf(" from "))); 
						Result.Length = 0; 
						results.Add(sb.ToString()); 
						break; 
					case UpdateQuery.UpdateQueryTypes.Delete : 
						sb = new StringBuilder(); 
						sb.Append("delete "); 

						sb.Append(Escape("mainr"));

						sb.Append(" from "); 
						sb.Append(Escape(u.SourceName));
						sb.Append(" as ");
						sb.Append(Escape("mainr")); 
			
						sb.Append(" inner join ( "); 
						// The Delete form joins on two columns named by set2's qualifier and
						// value: the sub-select exposes them under those names, and ON compares
						// subr with mainr on both.
						set = (SetExpression ) u.SetExpressions[0] ; 
						set2 = (SetExpression ) u.SetExpressions[1] ; 

						sb.Append(" select "); 
						sb.Append(GenerateExpression(set.SetExpressionName) ) ; 
						sb.Append(" as ");
						sb.Append(Escape(set2.SetExpressionName.Qualifier)); 
						sb.Append(",");
						sb.Append(GenerateExpression(set2.ValueExpression) ) ; 
						sb.Append(" as ");
						sb.Append(Escape(set2.SetExpressionName.Value)); 

						u.RelationOperator.EvaluateFrom(this); 
						s = Result.ToString(); 
						sb.Append(s.Substring(s.ToLower().IndexOf(" from "))); 
						Result.Length = 0; 
						sb.Append(" ) as ");
						sb.Append(Escape("subr")); 
						sb.Append(" on ");
						sb.Append("  "); 
						sb.Append(GenerateExpression(new ExpressionName("subr",set2.SetExpressionName.Qualifier))); 
						sb.Append(" = ");
						sb.Append(GenerateExpression(new ExpressionName("mainr",set2.SetExpressionName.Qualifier))); 
						sb.Append(" and ");
						sb.Append(GenerateExpression(new ExpressionName("subr",set2.SetExpressionName.Value))); 
						sb.Append(" = ");
						sb.Append(GenerateExpression(new ExpressionName("mainr",set2.SetExpressionName.Value))); 
						results.Add(sb.ToString()); 

						break;
				}
			}
		}

		void IRelationalQueryEvaluator.EvaluateInsert(InsertQuery i)
		{
            EvaluateInsert(i); 
		}


		/// <summary>
		/// Evaluate an insert query
		/// </summary>
		protected virtual void EvaluateInsert(InsertQuery i)
		{
			// Writes "insert into T ( a, b ) " followed either by "values ( ... ) " from Values,
			// e.g. two '?' values give "values ( {0}, {1}) ", or by a select from InnerQuery.
			result = new StringBuilder("insert into "); 
			result.Append(Escape(i.SourceName));
			
			bool first = false;
			
			result.Append(" ( "); 
			foreach(DataColumnInfo dci in i.DataColumnInfos)
			{
				if (first)
					result.Append(", "); 
				first = true; 
				result.Append(Escape(dci.ColumnName)); 
			}
			result.Append(" ) "); 
			if (i.Values != null)
			{
				result.Append("values ( "); 
				first = false;
			
				foreach(ExpressionNode en in i.Values)
				{
					if (first)
						result.Append(", "); 
					first = true; 
					result.Append(GenerateExpression(en)); 
				}
				result.Append(") "); 
			}
			else
			{
				// The prefix is saved and result emptied because SelectCommand renders into this
				// same driver. It resets paramCount to 0, overwrites the state fields and leaves
				// its select in result, where the prefix is then inserted at the front.
				string s = result.ToString(); 
				result.Length = 0;
				SelectCommand(i.InnerQuery); 
				result.Insert(0, s);
			}
		} 

		void IRelationalQueryEvaluator.EvaluateScan(ScanQuery s)
		{
			EvaluateScan(s); 
		}

		/// <summary>
		/// Evaluate a scan query
		/// </summary>
		/// <param name="s">A scan</param>
		protected virtual void EvaluateScan(ScanQuery s)
		{
			// The scan is the leaf where the whole statement is written from the state set by the
			// operators above: head, column list, from table and alias, where, group by/having,
			// then order by.
			string t = TableName(s.SourceName); 
			if (this.mode == SqlMode.Delete)
			{
				result = new StringBuilder(); 
				result.Append("delete ");
				result.Append(string.IsNullOrEmpty(alias) ? t : Escape(alias));
			}
			else
			{
				// Aggregate mode starts with an empty builder, so only " distinct", " TOP n" and
				// the from-part are written.
				result = new StringBuilder((this.mode==SqlMode.Aggregate?"":"select"));
				if (this.distinct)
				{
					result.Append(" distinct"); 
				}
				// long.MaxValue means no row limit; any other TopCount is written as " TOP n".
				if (this.top!=long.MaxValue)
				{
					result.Append(" TOP ");
					result.Append(this.top);
				}
				if (mode == SqlMode.Select )
				{
					result.Append(' ');
					bool first=false; 
					if (columns!=null)
					{
						StringCollection rootList = new StringCollection(); 
						// GetRoot returns the lower-cased names used above this scan, or null to
						// keep everything. An explicit column is kept only when the list is null,
						// or when the column is a plain name found in the list. For example, the
						// list [id, name] keeps Id and Name and drops Price.
						StringCollection root = GetRoot(s,rootList); 
	            
						foreach(SelectExpression se in columns)
						{
							if(
								(root != null && se.Expr is ExpressionName && root.Contains(((ExpressionName)se.Expr).Value.ToLower())) ||
								root==null
								)
							{
								if (first) 
								{
									result.Append(','); 
								}
								first=true;
								result.Append(GenerateExpression(se.Expr)); 
								if (!String.IsNullOrEmpty(se.Alias) )
								{
									result.Append(" "); 
									result.Append(Escape(se.Alias)); 
								}
							} 
						}
					}
					else
					{
						StringCollection rootList = new StringCollection(); 
						StringCollection root = GetRoot(s,rootList); 
	  

						// Without a projection the scan's own DataColumnInfos are listed, matched
						// by Caption against the root list. A computed column is written as
						// "<expression> <name>", so its result carries the column name.
						foreach(DataColumnInfo dci in s.DataColumnInfos)
						{
							if ( 
								(root != null && root.Contains(dci.Caption.ToLower())) ||
								root==null
								)
							{
								if (first) 
								{
									result.Append(','); 
								}
								first=true;

								if (! String.IsNullOrEmpty(dci.Expression))
								{
									result.Append(dci.Expression); 
									result.Append(" "); 
								}
								result.Append(dci.ColumnName); 
							}
						}
					}
					// When no column survives, the list becomes the constant 1 so the statement
					// stays valid SQL.
					if(!first) 
					{
						result.Append('1'); 
					}
				}
			}
			result.Append(" from "); 
			result.Append(t); 
			// Without an alias, the table name becomes the alias and is written escaped after the
			// table; this assignment also changes the alias field for any later rendering on this
			// driver.
			if (string.IsNullOrEmpty(alias))
			{
				alias=t; 
			}
			result.Append(' ');
			result.Append(Escape(alias));
			if(filter!="")
			{
				result.Append(" where "); 
				result.Append(filter);
			}
			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}
			// Group-by, having and sort are cleared once written, so another statement rendered by
			// this driver before Evaluate runs again does not repeat them.
			groupBy = null;
			having  = null; 
			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					SortExpression s1  = sort[i]; 
					result.Append(GenerateExpression(s1.Expr));
					// Only descending keys get a suffix; ascending is the SQL default.
					if (s1.SortType==ScannerToken.Desc)
					{
						result.Append(" desc"); 
					}
				}
			}
			sort=null; 
		}

		/// <summary>
		/// Extract the root of a graph
		/// </summary>
		/// <param name="s">Node</param>
		/// <param name="list">List of string</param>
		/// <returns>A string list</returns>
		protected StringCollection GetRoot(object s, StringCollection list)
		{
			// Climbs Parent links, collecting lower-cased column names the enclosing tree uses:
			// the root projection's names and source correlations, the left operand of binary and
			// LIKE filters, both operands of cross-join conditions, JoinOperator columns and
			// group-by names. Null means "keep every column" and is returned when a needed
			// expression is not a plain name, a node type is not handled, or anything throws.
			try
			{
				if (s is ProjectQuery )
				{
					ProjectQuery p= (ProjectQuery)s;
					// A projection without a parent is the top of the tree and ends the walk. For
					// example, select Id, Name over a filter on Price, starting from the scan,
					// yields [price, id, name].
					if (p.Parent==null)
					{
						foreach(SelectExpression se in p.ColumnInfos)
						{
							if (se.Expr is ExpressionName )
							{
								list.Add(((ExpressionName)se.Expr).Value.ToLower()); 
							}
							else
							{
								// A single computed output column makes the needed names unknown,
								// so pruning is abandoned for the whole statement.
								return null; 
							}
						}
						if (p.Source != null)
						{
							foreach(string st in p.Source.Correlations ) list.Add(st.ToLower()) ; 
						}
						return list; 
					}
					else 
					{
						return GetRoot(p.Parent,list); 
					}
				}
				else if (s is RelationalQuery)
				{
					RelationalQuery rq = (RelationalQuery)s ;
					return GetRoot(rq.Parent,list); 
				}
				else if (s is FilterOperator)
				{
					// Only the left operand of the condition is recorded; if it is not a name
					// (e.g. a function), null is returned, while a name already listed is just
					// skipped.
					if (((FilterOperator)s).Condition is ExpressionBinary)
					{
						ExpressionName en = ((ExpressionBinary)((FilterOperator)s).Condition).Exp1 as ExpressionName ; 
						if (en != null && list.Contains(en.Value.ToLower())==false)
						{
							list.Add(en.Value.ToLower()); 
						}
						else if (en==null)
						{
							return null; 
						}
					}
					if (((FilterOperator)s).Condition is ExpressionLike)
					{
						ExpressionName en = ((ExpressionLike)((FilterOperator)s).Condition).Exp1 as ExpressionName ; 
						if (en != null && list.Contains(en.Value.ToLower())==false)
						{
							list.Add(en.Value.ToLower()); 
						}
						else if (en==null)
						{
							return null; 
						}
					}
					return GetRoot(((FilterOperator)s).Parent,list); 
				}
				else if (s is CrossOperator)
				{
					// A cross join's binary condition contributes both operands; any other
					// condition type adds nothing and the walk continues upward.
					if (((CrossOperator)s).JoinCondition is ExpressionBinary)
					{
						ExpressionName en = ((ExpressionBinary)((CrossOperator)s).JoinCondition).Exp1 as ExpressionName ; 
						if (en != null && list.Contains(en.Value.ToLower())==false)
						{
							list.Add(((ExpressionName)((ExpressionBinary)((CrossOperator)s).JoinCondition).Exp1).Value.ToLower()); 
						}
						else if (en==null)
						{
							return null; 
						}

						en = ((ExpressionBinary)((CrossOperator)s).JoinCondition).Exp2 as ExpressionName ; 
						if (en != null && list.Contains(en.Value.ToLower())==false)
						{
							list.Add(((ExpressionName)((ExpressionBinary)((CrossOperator)s).JoinCondition).Exp2).Value.ToLower()); 
						}
						else if (en==null)
						{
							return null; 
						}
					}

					return GetRoot(((CrossOperator)s).Parent,list); 
				}
				else if (s is CrossQueryOperator)
				{
					ExpressionBinary expr = ((CrossQueryOperator)s).JoinCondition as ExpressionBinary; 

					// A cross query without a binary join condition cannot be analysed, so pruning
					// is abandoned.
					if (expr == null) return null ; 

					ExpressionName en = expr.Exp1 as ExpressionName ; 
					if (en != null && list.Contains(en.Value.ToLower())==false)
					{
						list.Add(en.Value.ToLower()); 
					}
					else if (en==null)
					{
						return null; 
					}
					en = ((ExpressionBinary)((CrossQueryOperator)s).JoinCondition).Exp2 as ExpressionName ; 
					if (en != null && list.Contains(en.Value.ToLower())==false)
					{
						list.Add(en.Value.ToLower()); 
					}
					else if (en==null)
					{
						return null; 
					}
					return GetRoot(((CrossQueryOperator)s).Parent,list); 
				}
				else if (s is JoinOperator)
				{
					if ( list.Contains(((JoinOperator)s).Column1.ToLower()) == false)
					{
						list.Add(((JoinOperator)s).Column1.ToLower()); 
					}
					if ( list.Contains(((JoinOperator)s).Column2.ToLower()) == false)
					{
						list.Add(((JoinOperator)s).Column2.ToLower()); 
					}
					return GetRoot(((JoinOperator)s).Parent,list); 
				}
				else if (s is GroupByOperator)
				{
					// Group-by expressions that are not plain names are ignored here rather than
					// aborting the walk.
					foreach (GroupByExpression gr in ((GroupByOperator)s).GroupByColumns)
					{
						if (gr.Expr is ExpressionName)
						{
							list.Add(((ExpressionName)gr.Expr).Value.ToLower()); 
						}
					}
					return GetRoot(((GroupByOperator)s).Parent,list); 
				}
				else if (s is UnionQuery)
				{
					return GetRoot(((UnionQuery)s).Parent,list); 
				}
				else if (s is RelationalOperator)
				{
					return GetRoot(((RelationalOperator)s).Parent,list); 
				}
				else // Unhandled still
				{
					return null; 
				}
	    
			}
			catch(Exception )
			{
				// Any exception during the walk yields null, so the caller lists every column.
				return null; 
			}
		}

		void IRelationalQueryEvaluator.EvaluateUnqualifier(UnqualifierQuery q)
		{
			// An unqualifier writes no SQL of its own; its source is rendered in its place.
			q.Source.EvaluateFrom(this); 
		}

		void IRelationalQueryEvaluator.EvaluateUnion(UnionQuery u)
		{
            EvaluateUnion(u); 
		}


		/// <summary>
		/// Evaluate a union of queries
		/// </summary>
		/// <param name="u">The union query</param>
		protected virtual void EvaluateUnion(UnionQuery u)
		{
			// With an empty alias the union is written bare, with no "select" keyword or column
			// list, and the method returns right after the internal driver's "q1 union all q2"
			// text. With an alias it becomes "select <list> from (q1 union all q2) <alias>" plus
			// where, group by and order by.
			result = new StringBuilder( (alias==string.Empty || mode == SqlMode.Aggregate ) ? "" : "select"); 
			if (distinct) result.Append(" distinct"); 
			if (top != long.MaxValue)
			{
				result.Append(" top "); 
				result.Append(top); 
			}

			if (alias != string.Empty)
			{
				if (mode==SqlMode.Select ) 
				{
					result.Append(' ');
					bool first=false; 
					if (columns!=null)
					{
						StringCollection rootList = new StringCollection(); 
						StringCollection root = GetRoot(u, rootList); 
	  
						foreach(SelectExpression se in columns)
						{
							if(
								(root != null && se.Expr is ExpressionName && root.Contains(((ExpressionName)se.Expr).Value.ToLower())) ||
								root==null
								)
							{
								if (first) 
								{
									result.Append(","); 
								}
								first=true;
								result.Append(GenerateExpression(se.Expr)); 

								if (!String.IsNullOrEmpty(se.Alias))
								{
									result.Append(" "); 
									result.Append(Escape(se.Alias)); 
								}
							} 
						}
					}
					else
					{
						StringCollection rootList = new StringCollection(); 
						StringCollection root = GetRoot(u, rootList); 
	  
						foreach(DataColumnInfo dci in u.DataColumnInfos)
						{
							if( (root != null && root.Contains(dci.Caption.ToLower())) ||
								root==null
								)
							{
								if (first) 
								{
									result.Append(","); 
								}
								first=true;

								if (!String.IsNullOrEmpty(dci.Expression))
								{
									result.Append(dci.Expression); 
									result.Append(" "); 
								}
								result.Append(dci.ColumnName); 
							}
						}
					}
					if(!first) result.Append('1'); 
				}
				result.Append(" from "); 
			}

			// The internal driver adds the parentheses and alias around the branches only when the
			// alias is non-empty.
			CommonInternalDriver driver = CreateInternalDriver();
			driver.Evaluate(u, alias); 
			result.Append(driver.Result);

			if (alias == string.Empty) return; 

			if(this.filter!="")
			{
				result.Append(" where "); 
				result.Append(this.filter);
			}
			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}

			groupBy = null;
			having = null; 

			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append( GenerateExpression( sort[i].Expr));
					if (sort[i].SortType==ScannerToken.Desc) result.Append(" desc"); 
				}
			}
			sort=null; 
		}

        /// <summary>
        /// Give the name with the qualifier
        /// </summary>
        /// <param name="c">The id of the column whose name is requested</param>
        /// <returns>The name with the qualifier</returns>
        protected string FullName(ExpressionName c)
		{
			// The output column keeps the bare name even when the expression is qualified, e.g.
			// t.Name is written as the generated t.Name followed by Escape("Name").
			return GenerateExpression(c)+ " " + Escape(c.Value); 
		}

		void IRelationalOperatorEvaluator.EvaluateAlias(AliasOperator a)
		{
			// Only the first alias met on the way down applies; the previous value is restored
			// afterwards so other parts of the tree do not inherit it.
			string tmpAlias = this.alias ; 
			
			if (tmpAlias == "") 
				this.alias = a.Alias; 
			
			a.Source.EvaluateFrom(this); 
			this.alias = tmpAlias ; 
		}

		void IRelationalOperatorEvaluator.EvaluateJoin(JoinOperator j)
		{
            EvaluateJoin(j); 
		}

		/// <summary>
		/// Factory hook: a derived driver returns its own internal driver to change how FROM-clause
		/// text is rendered.
		/// </summary>
		protected virtual CommonInternalDriver CreateInternalDriver()
		{
			return new CommonInternalDriver(this); 
		}

		/// <summary>
		/// Evaluate a join operation
		/// </summary>
		/// <param name="j">The join operation</param>
		protected virtual void EvaluateJoin(JoinOperator j)
		{
            // Shape: "select <list> from <src1> <inner|left outer> [hint ]join <src2> on
            // <alias>.<Column2> = <correlation>.<Column1> [and <source filters>] [where <outer
            // filter>] ...". Filters found inside either source go into ON.
            result = new StringBuilder(mode==SqlMode.Aggregate?"":"select"); ;
			if (distinct) result.Append(" distinct"); 
			if (top != long.MaxValue)
			{
				result.Append(" top "); 
				result.Append(top); 
			}
			if (mode==SqlMode.Select )
			{
				result.Append(' ');
				string s ="" ; 
				if (columns!=null)
				{
					foreach(SelectExpression se in columns)
					{
						if (s!="") s+=","; 
						s+=GenerateExpression(se.Expr); 
						if (se.Alias!="" && se.Alias!=null) s+= " "+Escape(se.Alias); 
					}
				}
				else
				{
					foreach (ExpressionName se in j.Columns)
					{
						if (s!="") s+=","; 
						s+=this.FullName(se);
					}
				}
			
				if(s=="") result.Append('1'); 
				else result.Append(s); 
			}
			result.Append(" from "); 
			CommonInternalDriver driver = CreateInternalDriver();
            // Source1 is rendered under the join's Correlation and Source2 under its Alias, so the
            // qualifiers in the ON clause match the aliases in the FROM text.
            driver.Evaluate(j.Source1, j.Correlation);
			result.Append(driver.Result); 

			if (j.IsOuterJoin)
				result.Append(" left outer "+GetJoinHintSql(j.JoinHint)+"join "); 
			else 
				result.Append(" inner "+GetJoinHintSql(j.JoinHint)+"join  "); 
	
			// Condition must be read before the second Evaluate call, which resets it to "" on the
			// same internal driver.
			string filter = driver.Condition; 
			driver.Evaluate(j.Source2, j.Alias); 
			result.Append(driver.Result); 

			string f2 = driver.Condition;
			if (f2!="")
			{
				if (filter!="")
					filter+=" and "; 
				filter+=f2;
			}
			result.Append(" on "); 
			result.Append(Escape(j.Alias)); 
			result.Append('.'); 
			result.Append(j.Column2); 
			result.Append(" = "); 
			result.Append(Escape(j.Correlation)); 
			result.Append('.');
			result.Append(j.Column1); 
			if(filter!="")
			{
				result.Append(" and "); 
				result.Append(filter);
			}
			if(this.filter!="")
			{
				result.Append(" where "); 
				result.Append(this.filter);
			}
			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}
			groupBy = null;
			having = null; 

			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i!=0) result.Append(", "); 
					result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType==ScannerToken.Desc) result.Append(" desc"); 
				}
			}
			sort=null; 
		}

		void IRelationalOperatorEvaluator.EvaluateCross(CrossOperator c)
		{
            EvaluateCross(c); 
		}

		void IRelationalOperatorEvaluator.EvaluateCrossQuery(CrossQueryOperator c)
		{
            EvaluateCrossQuery(c); 
		}


		/// <summary>
		/// Evaluate a Cross Query operator : a join with a SELECT command
		/// </summary>
		/// <param name="j">The cross query object</param>
		protected virtual void EvaluateCrossQuery(CrossQueryOperator j)
		{
            // Shape: "select <list> from <src1> <kind> [hint ]join ( <subselect> ) as <alias> on
            // <condition> [where ...]". Unlike EvaluateJoin, Source1's own filters go into WHERE,
            // ahead of the outer filter, not into ON.
            result = new StringBuilder(mode==SqlMode.Aggregate?"":"select"); 
			
			if (distinct) result.Append(" distinct"); 
			if (top != long.MaxValue)
			{
				result.Append(" top "); 
				result.Append(top); 
			}
			if (mode==SqlMode.Select )
			{
				result.Append(' ');
				string s ="" ; 
				if (columns!=null)
				{
					foreach(SelectExpression se in columns)
					{
		
						if (s!="") s+=","; 
						s+=GenerateExpression(se.Expr); 
						if (se.Alias!="" && se.Alias!=null) s+= " "+Escape(se.Alias); 
					}
				}
				else
				{
					foreach (ExpressionName se in j.Columns)
					{
						if (s!="") s+=","; 
						s+=this.FullName(se);
					}

				}
				if(s=="")
				{
					result.Append('1'); 
				}
				else
				{
					result.Append(s); 
				}
			}
			result.Append(" from "); 
			
			CommonInternalDriver driver = CreateInternalDriver();
			// Source1 gets no alias from here; an AliasOperator inside it still supplies one.
			driver.Evaluate(j.Source1, ""); 
			string filter = driver.Condition; 
			result.Append(driver.Result); 

			if (j.IsOuterJoin)
				result.Append(" left outer "+GetJoinHintSql(j.JoinHint)+"join  ("); 
			else 
				result.Append(" inner "+GetJoinHintSql(j.JoinHint)+"join  ("); 

			// The right side is rendered by a clone and its paramCount carried back, so
			// placeholders in the sub-select are numbered before any in the ON condition generated
			// next.
			result.Append(SubSelectCommand(j.Source2Query));

			result.Append(" ) as ");
			result.Append(j.Alias);

			result.Append(" on "); 
			result.Append(GenerateExpression(j.JoinCondition));
			

			if(this.filter!="")
			{
				if (filter!="")
					filter+=" and "; 
				filter+=this.filter;
			}

			
			if(filter!="")
			{
				result.Append(" where "); 
				result.Append(filter);
			}

			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}
			groupBy = null;
			having = null; 

			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType==ScannerToken.Desc) result.Append(" desc"); 
				}
			}
			sort=null; 
		}

		void IRelationalOperatorEvaluator.EvaluateScanQueryOperator(ScanQueryOperator s)
		{
            EvaluateScanQueryOperator(s); 
		}

		/// <summary>
		/// Shape: "select &lt;list&gt; from ( &lt;subselect&gt; ) as &lt;alias&gt; [where ...]
		/// [group by ...] [order by ...]"; the wrapped ScanQuery is rendered by a clone through
		/// SubSelectCommand.
		/// </summary>
		protected virtual void EvaluateScanQueryOperator(ScanQueryOperator s)
		{
            result = new StringBuilder(mode==SqlMode.Aggregate?"":"select"); ;
			if (distinct) result.Append(" distinct"); 
			if (top != long.MaxValue)
			{
				result.Append(" top "); 
				result.Append(top); 
			}
			if (mode==SqlMode.Select )
			{
				result.Append(' ');
				string list ="" ; 
				if (columns!=null)
				{
					foreach(SelectExpression se in columns)
					{
						if (list!="") list+=","; 
						list+=GenerateExpression(se.Expr); 
						if (se.Alias!="" && se.Alias!=null) list+= " "+Escape(se.Alias); 
					}
				}
				else
				{
					foreach (ExpressionName se in s.Columns)
					{
						if (list!="") list+=","; 
						list+=this.FullName(se);
					}
				}
			
				if(list=="") result.Append('1'); 
				else result.Append(list); 
			}
			result.Append(" from ("); 

			result.Append(SubSelectCommand(s.ScanQuery));

			result.Append(" ) as ");
			result.Append(s.Alias);
				
			if(filter!="")
			{
				result.Append(" where "); 
				result.Append(filter);
			}
			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}
			groupBy = null;
			having = null; 
			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType==ScannerToken.Desc) result.Append(" desc"); 
				}
			}
			sort=null; 
		}

		/// <summary>
		/// Gives the keyword placed between the join type and "join", e.g. Hash on an inner join
		/// yields " inner hash join  ". None adds nothing, and any unlisted value throws
		/// NotSupportedException.
		/// </summary>
		private static string GetJoinHintSql(JoinHint joinHint)
		{
			switch (joinHint)
			{
				case JoinHint.None:
					return "";
				case JoinHint.Merge:
					return "merge ";
				case JoinHint.Loop:
					return "loop ";
				case JoinHint.Hash:
					return "hash ";
				case JoinHint.Remote1:
					return "remote ";
				default:
					throw new NotSupportedException();
			}
		}

		protected virtual void EvaluateCross(CrossOperator j)
		{
            // Like EvaluateJoin, but ON is the JoinCondition, or 1 = 1 (a plain cross product)
            // when it is absent. The filters of Source1, then Source2, then the outer filter are
            // joined into WHERE.
            result = new StringBuilder( mode==SqlMode.Aggregate?"":"select"); 
			if (distinct) result.Append(" distinct"); 
			if (top != long.MaxValue)
			{
				result.Append(" top "); 
				result.Append(top); 
			}
			if (mode==SqlMode.Select )
			{
				result.Append(' ');
				string s ="" ; 
				if (columns!=null)
				{
					foreach(SelectExpression se in columns)
					{
						if (s!="") s+=","; 
						s+=GenerateExpression(se.Expr); 
						if (se.Alias!="" && se.Alias!=null) s+= " "+Escape(se.Alias); 
					}
				}
				else
				{
					foreach (ExpressionName se in j.Columns)
					{
						if (s!="") s+=","; 
						s+=this.FullName(se);
					}
				}
			
				if(s=="") result.Append('1'); 
				else result.Append(s); 
			}
			result.Append(" from "); 
			CommonInternalDriver driver = CreateInternalDriver();

			driver.Evaluate(j.Source1, ""); 
			result.Append(driver.Result); 

			if (j.IsOuterJoin)
				result.Append(" left outer "+GetJoinHintSql(j.JoinHint)+"join  "); 
			else 
				result.Append(" inner "+GetJoinHintSql(j.JoinHint)+"join  "); 
	
			string filter = driver.Condition; 
			driver.Evaluate(j.Source2, j.Alias); 
			result.Append(driver.Result); 
			result.Append(" on "); 

			if (j.JoinCondition == null) 
			  result.Append(GenerateExpression(new ExpressionBinary(ScannerToken.EQUAL, new ExpressionPrimary(ScannerToken.INTEGER, "1"),new ExpressionPrimary(ScannerToken.INTEGER, "1")))); 
			else
			  result.Append(GenerateExpression(j.JoinCondition));

			string f2 = driver.Condition;
			if (f2!="")
			{
				if (filter!="")
					filter+=" and "; 
				filter+=f2;
			}
			if(this.filter!="")
			{
				if (filter!="")
					filter+=" and "; 
				filter+=this.filter;
			}
			if(filter!="")
			{
				result.Append(" where "); 
				result.Append(filter);
			}
			if (groupBy != null)
			{
				result.Append(" group by "); 
				for (int i = 0; i < groupBy.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					result.Append(" having ");
					result.Append(GenerateExpression(having.Expr));
				}
			}
			groupBy = null;
			having = null; 

			if(sort!=null)
			{
				result.Append(" order by "); 
				for (int i=0; i<sort.Length; ++i)
				{
					if (i != 0) result.Append(", "); 
					result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType==ScannerToken.Desc) result.Append(" desc"); 
				}
			}
			sort=null; 
		}

		void IRelationalOperatorEvaluator.EvaluateFilter(FilterOperator f)
		{
			// Filters nest by accumulation: the condition is appended with " and " before
			// descending, then the old text is restored. Filter(a > 1, Filter(b < 2, Scan T)) thus
			// writes "where a > 1 and b < 2" at the scan. Any '?' in the condition is numbered
			// now, before anything the source renders.
			string tmpFilter = this.filter ; 
			if (this.filter!="") this.filter+=" and "; 
			this.filter += GenerateExpression(f.Condition);
			f.Source.EvaluateFrom(this); 
			this.filter=tmpFilter; 
		}

		void IRelationalOperatorEvaluator.EvaluateSort(SortOperator s)
		{
			// Keys are gathered only in Select mode. Outer keys stay first and so take precedence
			// in ORDER BY, e.g. outer [a desc] over inner [b] becomes [a desc, b].
			if (mode==SqlMode.Select )
			{
				if (this.sort==null)
					this.sort = s.SortOrder; // may be null()
				else
					if (s.SortOrder!=null)
				{
					SortExpression[] sortOrder = new SortExpression[sort.Length + s.SortOrder.Length] ;
					int j=0; 
					int i=0;
					for ( ; i<sort.Length; ++i) sortOrder[j++]=sort[i];
					for (i=0; i<s.SortOrder.Length; ++i) sortOrder[j++]=s.SortOrder[i];     
					sort = sortOrder; 
				}
			}

			s.Source.EvaluateFrom(this); 
			// Cleared once the source returns, so the keys cannot reach a later sibling.
			sort=null; 
		}

		void IRelationalOperatorEvaluator.EvaluateGroupBy(GroupByOperator g)
		{
			// Keys merge like sort keys, outer first; having is taken from the outermost group-by
			// that supplies one, and inner ones are ignored.
			if (mode==SqlMode.Select )
			{
				if (this.groupBy==null)
					this.groupBy = g.GroupByColumns; // may be null()
				else
					if (g.GroupByColumns!=null)
				{
					GroupByExpression[] gb = new GroupByExpression[groupBy.Length + g.GroupByColumns.Length] ;
					int j=0; 
					int i=0;
					for ( ; i<groupBy.Length; ++i) gb[j++]=groupBy[i];
					for (i=0; i<g.GroupByColumns.Length; ++i) gb[j++]=g.GroupByColumns[i];     
					groupBy = gb; 
				}
	    
				if (this.having == null) this.having = g.Having; 
			}

			g.Source.EvaluateFrom(this); 
			// Only sort is cleared here; group-by and having are cleared by the evaluator that
			// wrote them.
			sort=null; 
		}

        void IRelationalOperatorEvaluator.EvaluateIntersect(IntersectOperator i)
        {
            // Intersect and minus become a correlated EXISTS or NOT EXISTS added to the filter.
            // Source2 is filtered on [Correlation1].[Column1] = [Correlation2].[Column2], with
            // square brackets written directly rather than through Escape. Its projection is
            // empty, which the select-list builders render as 1. A clone renders this subquery
            // first, so its placeholders come before those rendered inside Source1.
            string exists=SubSelectCommand(
                i.Source2.Filter("[" +i.Correlation1 + "].["+i.Column1+"] = [" +i.Correlation2 + "].["+i.Column2+"]").
                Project(new SelectExpression[]
                {
                }));


            string tmpFilter = this.filter; 
            if (this.filter!="") this.filter+=" and "; 
            if (i.IsMinus) this.filter += "not exists ("+exists+")";
            else this.filter += "exists ("+exists+")";
            i.Source1.EvaluateFrom(this); 
            this.filter=tmpFilter; 
        }

		void IRelationalQueryEvaluator.EvaluateProject(ProjectQuery p)
		{
			// A projection under another is folded: each outer column must be an unqualified name
			// equal to an inner column's alias, and is replaced by the inner expression's name
			// under the outer alias. For example, outer "n AS Name" over inner "CustName AS n"
			// becomes "CustName AS Name". Any other outer column throws "error in column named
			// ...".
			ICollection tmpColumns = columns ; 
			if (columns != null)
			{
				ArrayList newColumns = new ArrayList(); 
				foreach(SelectExpression se in columns)
				{
					ExpressionName en = se.Expr as ExpressionName ; 
					bool found = false; 
					foreach(SelectExpression se2 in p.Columns)
					{
						if (en != null && en.Value == se2.Alias && en.Qualifier == "")
						{
							ExpressionName en2 = se2.Expr as ExpressionName; 
							newColumns.Add(new SelectExpression(se.Alias, new ExpressionName(en.Qualifier,en2.Value))); 
							found = true; 
							break; 
						}
					}
					
					if (!found) throw new System.Exception("error in column named  "+se.Alias); 
				}

				columns=newColumns; 
			}
			else 
				columns=p.Columns; 

			// Before rendering, each correlation-filtered column is pushed into the source tree as
			// an extra computed column.
			foreach(SelectExpression expr in this.columns) 
			{
			  CommonCorrelationFilteredColumnForwarder.ForwardColumn(expr, p.Source, this); 
			}
			p.Source.EvaluateFrom(this);
			// Restored so the projection applies only beneath this node.
			columns=tmpColumns ; 

		}
        #endregion

        #region IRelationalOperatorEvaluator Members
        /// <summary>
        /// Set or get the result of the evaluated query
        /// </summary>
        public StringBuilder Result
        {
            // Statement evaluators assign a fresh StringBuilder, so read this after evaluation
            // rather than keeping an instance obtained earlier.
            get { return result; }
            set { result = value; }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Evaluate a relational query
        /// </summary>
        /// <param name="mode">The mode in which the query should be evaluated</param>
        /// <param name="query">query to evaluate</param>
        /// <param name="columns">Columns of the query</param>
        /// <param name="sort">Sort information</param>
        /// <param name="top">number of row we want</param>
        /// <param name="filter">the filter</param>
        /// <param name="groupBy">group by expression</param>
        /// <param name="having">list of having expression</param>
        /// <param name="results">the output results </param>
        protected virtual void Evaluate(SqlMode mode, RelationalQuery query, ICollection columns, SortExpression[] sort, long top, string filter, GroupByExpression[] groupBy, HavingExpression having, out string[] results)
        {
            // All statement state is overwritten, including resetting alias to ""; paramCount and
            // results are left alone, so callers reset them when a command must start at {0}. The
            // row limit comes from query.TopCount, not from the top argument.
            this.mode = mode;
            this.columns = columns;
            this.sort = sort;
            this.top = query.TopCount;
            this.filter = filter;
            this.distinct = query.Distinct;
            this.alias = "";
            this.groupBy = groupBy;
            this.having = having;
            query.EvaluateFrom(this);

            // A batch (inner delete or update queries) puts its statements in results, which take
            // precedence; otherwise the single Result text is returned as a one-element array.
            if (this.results != null && this.results.Count > 0)
                results = (string[])this.results.ToArray(typeof(string));
            else
                results = new string[] { Result.ToString() };
        }

        /// <summary>
        /// Gets the name of a table
        /// </summary>
        /// <param name="sourceName">table name</param>
        /// <returns>a string corresponding to the name of the table</returns>
        protected string TableName(string sourceName)
        {
            // Names come back unchanged and unescaped; the internal driver calls this method too,
            // so overriding it affects both.
            return sourceName;
        }

        /// <summary>
        /// Generate the sql expression corresponding to an expression node
        /// </summary>
        /// <param name="en">The container node of the graph</param>
        /// <returns>A string corresponding to the expression tree generated</returns>
        protected virtual string GenerateExpression(ExpressionNode en)
        {
            // Each call may advance paramCount for '?' literals, so the order of
            // GenerateExpression calls fixes the placeholder numbers.
            return CommonExpressionStringizer.Evaluate(this,en);
        }
        #endregion

        #region public methods

        #endregion
        
        #region protected properties

        /// <summary>
        /// Empty unless a derived driver overrides it.
        /// </summary>
        public virtual string DefaultSelectIsolationLevelQuery => string.Empty;

        /// <summary>
        /// Used for every nested statement: sub-selects, union branches, IN/EXISTS subqueries, and
        /// projections, sorts and group-bys inside a FROM part. Callers copy the clone's paramCount
        /// back afterwards.
        /// </summary>
        protected abstract CommonSqlDriver Clone();

        /// <summary>
        /// Identifier quoting for the target dialect; aliases and most generated names go through
        /// it.
        /// </summary>
        protected abstract string Escape(string name);
        #endregion

        private System.Text.StringBuilder result = new System.Text.StringBuilder(); //Result begin instanced

        /// <summary>
        /// List of string built by the evaluation
        /// </summary>
        protected ArrayList results = null; //results begin instanced

        /// <summary>
        /// Kind of command being generated
        /// </summary>
        protected enum SqlMode
        {
            Select,
            /// <summary>
            /// Writes neither the "select" keyword nor a column list.
            /// </summary>
            Aggregate,
            /// <summary>
            /// Only the scan reacts to this mode, writing "delete &lt;alias&gt;".
            /// </summary>
            Delete,
            /// <summary>
            /// Update and NonQuery write "select" without a column list.
            /// </summary>
            Update,
            NonQuery
        }

        #region InternalDriver

        /// <summary>
        /// Renders only FROM-clause text: tables with aliases, join chains and parenthesized
        /// derived tables. Filters met inside a source come back in Condition, so the outer driver
        /// can place them in ON or WHERE. Anything that needs its own select is rendered by a clone
        /// of the context driver, whose paramCount is copied back.
        /// </summary>
        protected internal class CommonInternalDriver : IRelationalOperatorEvaluator, IRelationalQueryEvaluator
        {
            #region IRelationalQueryEvaluator Members
            /// <summary>
            /// Result of the evaluation
            /// </summary>
            private string result;
            private string condition;
            private string alias; 
            #endregion

            public CommonInternalDriver(CommonSqlDriver context)
            {
                // The context supplies Escape, TableName, GenerateExpression and Clone, and its
                // paramCount carries the placeholder numbering.
                this.context = context;
            }

            /// <summary>
            /// Return the result of the evaluation
            /// </summary>
            public string Result
            {
                get { return result; }
                set { this.result = value; }
            }

            /// <summary>
            /// Get or se the filter of the evaluation
            /// </summary>
            public string Condition
            {
                get { return condition; }
                set { this.condition = value; }
            }

            /// <summary>
            /// Evaluate a query
            /// </summary>
            /// <param name="query">The query to evaluate</param>
            /// <param name="alias">Alias parent</param>
            /// <returns>The result of the evaluation</returns>
            public string Evaluate(RelationalQuery query, string alias)
            {
                // Both overloads reset result and condition, so a caller rendering two sources in
                // turn must read Condition between the calls.
                this.alias = alias;
                result = "";
                condition = "";
                query.EvaluateFrom(this);
                return this.Result;
            }

            /// <summary>
            /// Evaluate a relation operator
            /// </summary>
            /// <param name="expression">The operator to evaluate</param>
            /// <param name="alias">Alias parent</param>
            /// <returns>The result of the evaluation</returns>
            public string Evaluate(RelationalOperator expression, string alias)
            {
                this.alias = alias;
                result = "";
                condition = "";
                expression.EvaluateFrom(this);
                return this.Result;
            }

            /// <summary>
            /// Table name
            /// </summary>
            /// <param name="sourceName">The table name to use</param>
            /// <returns>The table name</returns>
            protected string TableName(string sourceName)
            {
                return context.TableName(sourceName);
            }

            /// <summary>
            /// Escape the name
            /// </summary>
            /// <param name="name">The name to escape</param>
            /// <returns>The name after the formatting</returns>
            protected string Escape(string name)
            {
                return context.Escape(name);
            }
#region IRelationalOperatorEvaluator Members

            void IRelationalOperatorEvaluator.EvaluateAlias(AliasOperator a)
            {
                // The first alias met wins; each Evaluate call sets a new starting alias.
                if (this.alias == "")
                    this.alias = a.Alias;

                a.Source.EvaluateFrom(this);
            }

            void IRelationalQueryEvaluator.EvaluateScan(ScanQuery s)
            {
                EvaluateScan(s);
            }

            /// <summary>
            /// Evaluate a scan query
            /// </summary>
            /// <param name="s">The scan query to evaluate</param>
            protected virtual void EvaluateScan(ScanQuery s)
            {
                // For example, table Orders under alias o gives "Orders " followed by Escape("o");
                // when the alias equals the table name, only the name is written.
                string t = TableName(s.SourceName);

                result = t;
                if (this.alias != t)
                    result += " " + Escape(this.alias);
            }

			void IRelationalQueryEvaluator.EvaluateInsert(InsertQuery i)
			{
                EvaluateInsert(i); 
			}

            protected virtual void EvaluateInsert(InsertQuery i)
            {
            }

			void IRelationalQueryEvaluator.EvaluateDelete(DeleteQuery d)
			{
                EvaluateDelete(d);
			}

            protected virtual void EvaluateDelete(DeleteQuery i)
            {
            }

            void IRelationalQueryEvaluator.EvaluateUpdate(UpdateQuery u)
			{
                EvaluateUpdate(u);
			}

            protected virtual void EvaluateUpdate(UpdateQuery u)
            {
            }

            void IRelationalOperatorEvaluator.EvaluateJoin(JoinOperator j)
            {
                EvaluateJoin(j);
            }


            /// <summary>
            /// Evaluate a join operation
            /// </summary>
            /// <param name="j">The join operation</param>
            protected virtual void EvaluateJoin(JoinOperator j)
            {
                // Nested joins flatten into one chain, "<src1> [left outer] join <src2> on
                // <alias>.<Column2> = <correlation>.<Column1> [and <filters>]". Both sources'
                // filters go into ON, and condition is cleared so the caller does not repeat them.
                string barRes="";
                this.Evaluate(j.Source1, j.Correlation);
                barRes+=this.Result;
                barRes += j.IsOuterJoin ? " left outer join " : " join ";
                
                string f1 = this.Condition;
                this.Evaluate(j.Source2, j.Alias);
                barRes += this.Result;
                
                string f2 = this.Condition;
                if (f2 != "")
                {
                    if (f1 != "")
                        f1 += " and ";
                    f1 += f2;
                }

                barRes += " on " + Escape(j.Alias) + "." + j.Column2 + " = " + Escape(j.Correlation) + "." + j.Column1;
                if (f1 != "")
                {
                    barRes += " and ";
                    barRes += f1;
                }

                condition = "";
                result = barRes;
            }
            void IRelationalOperatorEvaluator.EvaluateCross(CrossOperator c)
            {
                EvaluateCross(c);
            }

            void IRelationalOperatorEvaluator.EvaluateScanQueryOperator(ScanQueryOperator s)
            {
                EvaluateScanQueryOperator(s);
            }

            protected virtual void EvaluateScanQueryOperator(ScanQueryOperator s)
            {
                StringBuilder result = new StringBuilder();

                result.Append(" ( ");
                // The sub-query is rendered through the context, which keeps placeholder numbering
                // continuous; the alias is escaped.
                string sqlCommand = context.SubSelectCommand(s.ScanQuery);
                result.Append(sqlCommand);
                result.Append(" ) as ");
                result.Append(Escape(s.Alias));

                this.result = result.ToString();
            }
            void IRelationalOperatorEvaluator.EvaluateCrossQuery(CrossQueryOperator c)
            {
                EvaluateCrossQuery(c);
            }

            /// <summary>
            /// Unlike EvaluateJoin, the sources' filters are passed up in condition (Source1's
            /// first) instead of going into ON; a missing join condition becomes 1 = 1.
            /// </summary>
            protected virtual void EvaluateCross(CrossOperator j)
            {
                string barRes="";
                this.Evaluate(j.Source1, "");
                barRes+=this.Result;
                if (j.IsOuterJoin)
                    barRes += " left outer join  ";
                else
                    barRes += " inner join ";

                string f1 = this.Condition;
                this.Evaluate(j.Source2, j.Alias);
                barRes += this.Result;
                barRes += " on ";

                if (j.JoinCondition == null)
                  barRes += context.GenerateExpression(new ExpressionBinary(ScannerToken.EQUAL, new ExpressionPrimary(ScannerToken.INTEGER, "1"), new ExpressionPrimary(ScannerToken.INTEGER, "1")));
                else
                  barRes += context.GenerateExpression(j.JoinCondition);
                
                string f2 = this.Condition;
                if (f2 != "")
                {
                    if (f1 != "")
                        f1 += " and ";
                    f1 += f2;
                }

                condition = f1;
                result = barRes;
            }

            protected virtual void EvaluateCrossQuery(CrossQueryOperator j)
            {
                this.Evaluate(j.Source1, "");
                StringBuilder result = new StringBuilder(this.result);
                if (j.IsOuterJoin)
                    result.Append(" left outer join  (");
                else
                    result.Append(" inner join  (");

                string sqlCommand = context.SubSelectCommand(j.Source2Query);
                result.Append(sqlCommand);

                result.Append(" ) as ");
                result.Append(j.Alias);

                result.Append(" on ");
                result.Append(context.GenerateExpression(j.JoinCondition));

                // the left source's filter stays in Condition: the caller puts it in its where (or on) clause
                this.result = result.ToString();
            }
            void IRelationalQueryEvaluator.EvaluateUnion(UnionQuery u)
            {
                // One clone renders each branch as a full select with no outer filter, sort or
                // group-by, and the branches are joined with " union all ". Evaluate leaves
                // paramCount alone, so numbering runs on across branches: a second branch's '?'
                // gets the number after the first's. The final count is copied back to the
                // context.
                CommonSqlDriver driver = context.Clone();

                this.result = "";
                string filter = "";
                GroupByExpression[] groupBy = null;
                StringBuilder totalResults = new StringBuilder(500);
                string[] queryResults;

                foreach (RelationalQuery q in u.Sources)
                {
                    if (totalResults.Length > 0)
                        totalResults.Append(" union all ");

                    driver.Evaluate(SqlMode.Select, q, null, null, long.MaxValue, filter, groupBy, null, out queryResults);
                    totalResults.Append(queryResults[0]);
                }
                context.paramCount = driver.paramCount;

                // The union becomes a derived table only under an alias, e.g. "(q1 union all q2)
                // <alias>".
                if (alias != string.Empty)
                {
                    totalResults.Insert(0, "(");
                    totalResults.Append(") ");
                    totalResults.Append(Escape(alias));
                }
                result = totalResults.ToString();
            }

            void IRelationalOperatorEvaluator.EvaluateFilter(FilterOperator f)
            {
                // The source is visited first, so inner conditions come before this one: Filter(a,
                // Filter(b, T)) leaves "b and a".
                f.Source.EvaluateFrom(this);
                if (this.condition != "") this.condition += " and ";

                this.condition += context.GenerateExpression(f.Condition);
            }

            void IRelationalOperatorEvaluator.EvaluateSort(SortOperator s)
            {
                // A sort inside a FROM part becomes a parenthesized subselect, "(select ... order
                // by ...) <alias>", rendered by a clone with paramCount copied back; group-by and
                // projection below work the same way.
                CommonSqlDriver driver = context.Clone();
                string[] results;
                driver.Evaluate(SqlMode.Select, s.Source.AsQuery(), null, s.SortOrder, long.MaxValue, "", null, null, out results);
                context.paramCount = driver.paramCount;
                this.result = "(" + driver.Result + ") " + Escape(alias); 
            }

            void IRelationalOperatorEvaluator.EvaluateGroupBy(GroupByOperator g)
            {
                CommonSqlDriver driver = context.Clone();
                string[] results;
                // Group keys and having enter through Evaluate's arguments, so the clone's
                // statement evaluator writes them.
                driver.Evaluate(SqlMode.Select, g.Source.AsQuery(), null, null, long.MaxValue, "", g.GroupByColumns, g.Having, out results);
                context.paramCount = driver.paramCount;
                this.result = "(" + driver.Result + ") " + Escape(alias); 
            }

            void IRelationalOperatorEvaluator.EvaluateIntersect(IntersectOperator i)
            {
                // Intersect is supported only by the outer driver's EXISTS-based form, not inside
                // a FROM part.
                throw new NotSupportedException();
            }

            void IRelationalQueryEvaluator.EvaluateProject(ProjectQuery p)
            {
                CommonSqlDriver driver = context.Clone();
                string[] results;
                // The projection's columns become the clone's explicit column list.
                driver.Evaluate(SqlMode.Select, p.Source.AsQuery(), p.Columns, null, long.MaxValue, "", null, null, out results);
                context.paramCount = driver.paramCount;
                this.result = "(" + driver.Result + ") " + Escape(alias);
            }

            void IRelationalQueryEvaluator.EvaluateUnqualifier(UnqualifierQuery u)
            {
                u.Source.EvaluateFrom(this);
            }

            #endregion
            #region Member variables
            private CommonSqlDriver context;
            #endregion
            #region parameters


			#endregion
        }
        #endregion

        #region CorrelationFilteredColumnForwarder

        /// <summary>
        /// For one projected column whose expression is an ExpressionCorrelationFilteredNode, walks
        /// the source tree and adds a matching computed column wherever a source can supply it.
        /// Scans get an extra DataColumnInfo from the node for their source name or a forced node;
        /// unions and projections get a column or select expression. The column is named
        /// Qualifier.Qualifier + "_" + Qualifier.Value, the name the stringizer writes for the node
        /// (qualifier p, value price give p_price). The tree is changed in place.
        /// </summary>
        protected internal class CommonCorrelationFilteredColumnForwarder: IRelationalOperatorEvaluator, IRelationalQueryEvaluator
        {
            void IRelationalQueryEvaluator.EvaluateInsert(InsertQuery i)
            {
                throw new NotSupportedException(); 
            }

            void IRelationalQueryEvaluator.EvaluateDelete(DeleteQuery d)
            {
                throw new NotSupportedException(); 
            }
        
            void IRelationalQueryEvaluator.EvaluateUpdate(UpdateQuery u)
            {
                throw new NotSupportedException(); 
            }
            /// <summary>
            /// Set when a scan below matched a source-specific node; unions and projections read it
            /// after visiting their sources.
            /// </summary>
            private bool match;

            private SelectExpression exp;

            private ExpressionCorrelationFilteredNode node;

            private CommonSqlDriver context;

            /// <summary>
            /// Node applied to sources without an entry of their own; forceNodeQualifier names the
            /// qualifier that gets rewritten to the source or alias name.
            /// </summary>
            private ExpressionNode forceNode;

            private string forceNodeQualifier; 

            private string alias;

            /// <summary>
            /// Prevents adding the column twice to one query: scans and unions are keyed by their
            /// hash-code string, projections by the object itself.
            /// </summary>
            private ArrayList alreadyForwardedQueries = new ArrayList() ; 


            /// <summary>
            /// Initializes CorrelationFilteredColumnForwarder
            /// </summary>
            private CommonCorrelationFilteredColumnForwarder(SelectExpression exp, CommonSqlDriver context)
            {
                this.context = context;
                this.exp = exp;
                
                node = exp.Expr as ExpressionCorrelationFilteredNode;
                match = false;
                this.forceNode = null; 
                this.forceNodeQualifier = null; 

            }

            public static void ForwardColumn(SelectExpression exp, RelationalOperator op, CommonSqlDriver context)
            {
                if (exp != null && exp.Expr is ExpressionCorrelationFilteredNode)
                {
                    CommonSqlDriver.CommonCorrelationFilteredColumnForwarder forwarder = new CommonSqlDriver.CommonCorrelationFilteredColumnForwarder(exp, context);
                    op.EvaluateFrom(forwarder);
                    // The select expression then takes the qualifier's value as alias, so the
                    // output column keeps that name.
                    exp.Alias = ((ExpressionCorrelationFilteredNode)exp.Expr).Qualifier.Value;
                }
            }

            public void EvaluateScan(ScanQuery s)
            {
                // A node keyed by this scan's source name wins and sets match. Otherwise a forced
                // node is used with its qualifier rewritten to the source name, which does not set
                // match.
                ExpressionNode node = this.node.Nodes[s.SourceName] as ExpressionNode;
                if (node != null)
                {
                    s.DataColumnInfos = addNodeToDataColumnInfo(s, node, s.DataColumnInfos);
                    match = true;
                } else if (forceNode != null)
                {
                    s.DataColumnInfos = addNodeToDataColumnInfo(s, ExpressionReplace.ReplaceNameQualifer(forceNode,forceNodeQualifier,s.SourceName), s.DataColumnInfos);
                }

            }

            private DataColumnInfo[] addNodeToDataColumnInfo(RelationalQuery sourceQuery, ExpressionNode node , DataColumnInfo[] source)
            {
                string key = sourceQuery.GetHashCode().ToString();

                if (!alreadyForwardedQueries.Contains(key))
                {
                    alreadyForwardedQueries.Add(key);
                    // A new array one longer is built, copying the existing infos and appending
                    // the computed column. Its Expression is the generated SQL for the node, so
                    // the scan lists it as "<expression> p_price". Generating it here can advance
                    // the context's paramCount.
                    DataColumnInfo[] query = new DataColumnInfo[source.Length + 1];
                    source.CopyTo(query, 0);
                    DataColumn c = new DataColumn(this.node.Qualifier.Value);
                    query[query.Length - 1] = new DataColumnInfo(c);
                    query[query.Length - 1].ColumnName = this.node.Qualifier.Qualifier + "_" + this.node.Qualifier.Value;
                    query[query.Length - 1].Expression = context.GenerateExpression(node);
                    return query;
                } else
                    return source;
            }

            public void EvaluateUnion(UnionQuery u)
            {
                // Inside an enclosing forced pass, the union itself just receives the column.
                if (forceNode != null)
                {
                    u.DataColumnInfos = addNodeToDataColumnInfo(u, forceNode , u.DataColumnInfos);
                }
                else
                {
                    // A node keyed by the current alias, when found, is forced on every branch.
                    // Otherwise branches are visited one by one, and those that neither matched
                    // nor were forced are collected. If every branch failed, match stays false.
                    // Else DefaultNode is forced onto the failed branches so all of them expose
                    // the column: a union of A and B with only A keyed gives B the default.
                    System.Collections.ArrayList tmpL = new System.Collections.ArrayList(u.Sources.Count);   
                    if (alias != null)
                    {
                        forceNode = node.Nodes[alias] as ExpressionNode;
                        forceNodeQualifier = alias; 
                    } else
                    {
                        forceNode = null;
                        forceNodeQualifier = null; 
                    }
                    
                    foreach (RelationalQuery rq in u.Sources)
                    {
                        match = false ; 
                        rq.EvaluateFrom(this);
                        if (!match && forceNode == null)
                        {
                            tmpL.Add(rq);
                        }
                    }

                    if (tmpL.Count == u.Sources.Count)
                    {
                        match = false;
                    }
                    else
                    {
                        forceNode = node.DefaultNode;
                        forceNodeQualifier = null;
                        try
                        {
                            foreach (RelationalQuery rq in tmpL)
                            {
                                rq.EvaluateFrom(this); 
                            }
                        } finally
                        {
                            // Reset in finally so a throwing branch does not leave the forced node
                            // active for later visits.
                            forceNode = null;
                        }
                        this.match = true;
                    }

                }
            }



            public void EvaluateUnqualifier(UnqualifierQuery u)
            {
                u.Source.EvaluateFrom(this);
            }

            public void EvaluateProject(ProjectQuery p)
            {
                // Under a forced node the projection gets the forced expression, re-qualified to
                // its alias (taken from an AliasOperator source, else the current alias).
                if (forceNode != null)
                {
                    if (!alreadyForwardedQueries.Contains(p))
                    {
                        alreadyForwardedQueries.Add(p) ;
                        AliasOperator al = p.Source as AliasOperator;
                        string alias = this.alias;
                        if (al != null)
                        {
                            alias = al.Alias;
                        }
                        string name = node.Qualifier.Qualifier + "_" + node.Qualifier.Value;
                        System.Collections.ArrayList tmpL = new System.Collections.ArrayList(p.ColumnInfos);
                        tmpL.Add(new SelectExpression(name, ExpressionReplace.ReplaceNameQualifer(forceNode, forceNodeQualifier, alias)));
                        p.ColumnInfos = tmpL.ToArray();
                    }
                }
                else
                {
                    // Otherwise the source is visited first. On a match, an aliased union source
                    // gets a pass-through column "<alias>.p_price", and an aliased scan source
                    // with its own node gets that node as the column.
                    p.Source.EvaluateFrom(this);
                    if (match)
                    {
                        AliasOperator al = p.Source as AliasOperator;
                        if (al != null && !alreadyForwardedQueries.Contains(p))
                        {
                            if (al.Source is UnionQuery)
                            {
                                alreadyForwardedQueries.Add(p) ;
                                string alias = this.alias;
                                if (al != null)
                                {
                                    alias = al.Alias;
                                }
                                string name = node.Qualifier.Qualifier + "_" + node.Qualifier.Value;
                                System.Collections.ArrayList tmpL = new System.Collections.ArrayList(p.ColumnInfos);
                                tmpL.Add(new SelectExpression(name, new ExpressionName(alias, name)));
                                p.ColumnInfos = tmpL.ToArray();
                            }
                            else if (al.Source is ScanQuery)
                            {
                                ScanQuery scan = (ScanQuery)al.Source;
                                ExpressionNode node = this.node.Nodes[scan.SourceName] as ExpressionNode;
                                if (node != null)
                                {
                                    alreadyForwardedQueries.Add(p) ;
                                    string alias = this.alias;
                                    if (al != null)
                                    {
                                        alias = al.Alias;
                                    }
                                    string name = this.node.Qualifier.Qualifier + "_" + this.node.Qualifier.Value;
                                    System.Collections.ArrayList tmpL = new System.Collections.ArrayList(p.ColumnInfos);
                                    tmpL.Add(new SelectExpression(name, node));
                                    p.ColumnInfos = tmpL.ToArray();
                                }
                            }
                        }
                    }
                }
            }

            public void EvaluateAlias(AliasOperator a)
            {
                // Restored in finally so a failure below does not leave a stale alias.
                string tmpAlias = this.alias;
                try
                {
                    this.alias = a.Alias;
                    a.Source.EvaluateFrom(this);
                } finally
                {
                    this.alias = tmpAlias;
                }
            }

            public void EvaluateJoin(JoinOperator j)
            {
                j.Source1.EvaluateFrom(this);
                j.Source2.EvaluateFrom(this);
            }

            public void EvaluateCross(CrossOperator c)
            {
                c.Source1.EvaluateFrom(this);
                c.Source2.EvaluateFrom(this);
            }

            public void EvaluateCrossQuery(CrossQueryOperator c)
            {
                // Only Source1 is visited; the joined sub-query is rendered separately and stays
                // unchanged.
                c.Source1.EvaluateFrom(this);
            }

            public void EvaluateScanQueryOperator(ScanQueryOperator s)
            {
                // Do not propagate into the scan query
            }

            public void EvaluateFilter(FilterOperator f)
            {
                // Filters, sorts and group-bys add nothing here; the walk just continues into
                // their source.
                f.Source.EvaluateFrom(this);
            }

            public void EvaluateSort(SortOperator s)
            {
                s.Source.EvaluateFrom(this);
            }

            public void EvaluateIntersect(IntersectOperator i)
            {
                i.Source1.EvaluateFrom(this);
                i.Source2.EvaluateFrom(this);
            }

            public void EvaluateGroupBy(GroupByOperator g)
            {
                g.Source.EvaluateFrom(this);
            }
        }
        #endregion

        #region CommonExpressionStringizer

        /// <summary>
        /// Adds to the base stringizer: CASE and CAST built from pseudo-functions, raw escapes, '?'
        /// placeholders numbered through the driver, correlation-filtered columns under their
        /// forwarded names, and IN/EXISTS subqueries rendered by a clone.
        /// </summary>
        protected class CommonExpressionStringizer : ExpressionStringizer
        {
            private CommonSqlDriver driver;
            /// <summary>
            /// Evaluate an expression
            /// </summary>
            /// <param name="driver">The driver generating the command</param>
            /// <param name="n">the expression to evaluate</param>
            /// <returns>the corresponding expression</returns>
            public static string Evaluate(CommonSqlDriver driver, ExpressionNode n)
            {
                // A new stringizer per expression, so Result holds only this expression's text.
                CommonExpressionStringizer comm = new CommonExpressionStringizer(driver);

                n.Accept(comm);
                return comm.Result.ToString();
            }

            protected CommonExpressionStringizer(CommonSqlDriver driver)
            {
                this.driver = driver;
            }

            public override void VisitFunction(ExpressionFunction f)
            {
                // Pseudo-function names match case-insensitively; any other function goes to the
                // base stringizer.
                if (f.Name.ToLower() == "case")
                {
                    VisitFunctionCase(f);
                    return;
                }
                if (f.Name.ToLower() == "cast")
                {
                    VisitFunctionCast(f);
                    return;
                }
                base.VisitFunction(f);
            }

            public virtual void VisitFunctionCast(ExpressionFunction f)
            {
                // The type is rendered into a separate builder with single quotes stripped, so it
                // may be given as a string literal: cast(x, 'int') gives roughly " CAST( x as
                // int)".
                if (f.Parameters.Length != 2)
                    throw new Exception("cast function should have 2 parameters");

                this.Result.Append(" CAST( ");
                f.Parameters[0].Accept(this);
                this.Result.Append(" as ");
                StringBuilder sb = this.Result;
                this.Result = new StringBuilder(); 
                f.Parameters[1].Accept(this);
                sb.Append(this.Result.Replace("'", ""));
                this.Result = sb; 
                this.Result.Append(")");
            }

            public virtual void VisitFunctionCase(ExpressionFunction f)
            {
                this.Result.Append(" CASE ");
                // Each parameter must be an if(condition, value) or else(value) pseudo-function,
                // and an if after an else throws. For example, case(if(a > 1, 'x'), else('y'))
                // gives roughly " CASE  WHEN a > 1 THEN 'x' ELSE 'y' END ".
                if (f.Parameters.Length < 2)
                    throw new Exception("case function should have at least 2 parameters");
                bool elseIt=false; 
                foreach (ExpressionNode n in f.Parameters)
                {
                    if (!(n is ExpressionFunction))
                        throw new Exception("case function can't contains this type of node " + n.GetType().Name);
                    ExpressionFunction inC = (ExpressionFunction)n;
                    if (inC.Name.ToLower() == "if")
                    {
                        if (elseIt) throw new Exception("else function should be the last parameter in a case function"); 
                        VisitFunctionCaseIf(inC);
                    }
                    else if (inC.Name.ToLower() == "else")
                    {
                        VisitFunctionCaseElse(inC); 
                        elseIt = true;
                    }
                    else
                        throw new Exception("function not allowed here " + inC.Name);
                }
                this.Result.Append(" END ");
            }
            public virtual void VisitFunctionCaseIf(ExpressionFunction f)
            {
                this.Result.Append(" WHEN ");
                if (f.Parameters.Length != 2)
                    throw new Exception(" if function must contains 2 paramters in a case function ");
                f.Parameters[0].Accept(this);
                this.Result.Append(" THEN ");
                f.Parameters[1].Accept(this);
            }
            public virtual void VisitFunctionCaseElse(ExpressionFunction f)
            {
                this.Result.Append(" ELSE ");
                if (f.Parameters.Length != 1)
                    throw new Exception(" else function must contains 1 paramter in a case function ");
                f.Parameters[0].Accept(this);
            }

            public override void VisitEscape(ExpressionEscape e)
            {
                // Escaped content is written verbatim, with no brace doubling or placeholder
                // numbering.
                Result.Append(e.Content);
            }

            public override void VisitPrimary(ExpressionPrimary p)
            {
                // Each '?' becomes the next positional placeholder, so three in one command give
                // {0}, {1}, {2}. Other literals have braces doubled, the escape composite format
                // strings use, so they survive when the placeholders are filled.
                if (p.Value == "?")
                {
                    Result.Append("{" + driver.paramCount++ + "}");
                }
                else Result.Append(p.Value.Replace("{","{{").Replace("}","}}"));
            }

            public override void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
            {
                // Written as a name with qualifier p and value p_price (for qualifier p, value
                // price), matching the column the forwarder added.
                ExpressionName en = new ExpressionName(c.Qualifier.Qualifier, c.Qualifier.Qualifier + "_" + c.Qualifier.Value);
                en.Accept(this);
            }

            public override void VisitInSubQuery(ExpressionInSubquery j)
            {
                j.Exp.Accept(this);
                this.Result.Append(" IN (");
                // The subquery is rendered by a clone with paramCount copied back, and only its
                // first statement is used. The -1 passed as top does not limit rows, since
                // Evaluate takes the limit from the subquery's TopCount.
                CommonSqlDriver driver = this.driver.Clone();
                string[] results;

                driver.Evaluate(CommonSqlDriver.SqlMode.Select, (RelationalQuery)j.SubQuery, null, null, -1, "", null, null, out results);
                this.driver.paramCount = driver.paramCount;
                Result.Append(results[0]);
                Result.Append(" )");
            }

            public override void VisitExistsSubQuery(ExpressionExistsSubquery j)
            {
                this.Result.Append(" Exists (");
                // Rendered like an IN subquery, without a left operand.
                CommonSqlDriver driver = this.driver.Clone();
                string[] results;

                driver.Evaluate(CommonSqlDriver.SqlMode.Select, (RelationalQuery)j.SubQuery, null, null, -1, "", null, null, out results);
                this.driver.paramCount = driver.paramCount;
                Result.Append(results[0]);
                Result.Append(" )");
            }

        }
        #endregion
    }
}
