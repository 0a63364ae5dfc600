/*
 * Turns a command and its SQL text into a readable trace. Each parameter becomes a declare/set
 * pair holding its literal value, and the command text follows with its major clauses broken onto
 * separate lines. GetTrace builds the parameter block and then appends the output of
 * formatCommandText.
 */
namespace Mivirio.Relational.RelationalSource
{
	using System;
	using System.Data;
	using System.Data.SqlTypes;
	using System.Globalization;
	using System.Text;
	
	
	public class SqlRelationSourceTrace : RelationalSourceTrace
	{
		public SqlRelationSourceTrace()
		{
		}
	
		public override string GetTrace(string commandText, IDbCommand command)
		{
			StringBuilder traceStr = new StringBuilder();
			if (command.Parameters.Count != 0)
			{
				bool notFirstParam= false;
				foreach(IDbDataParameter param in command.Parameters)
				{
					if (notFirstParam) 
						traceStr.Append(Environment.NewLine);
					notFirstParam = true;
					object o= param.Value;
					traceStr.Append("declare ");
					traceStr.Append(param.ParameterName);
					traceStr.Append(" ");
					traceStr.Append(GetDBTypeString(param));
					traceStr.Append(Environment.NewLine);
					traceStr.Append("set ");
					traceStr.Append(param.ParameterName);
					traceStr.Append(" = ");
					// Both null and DBNull are written as the unquoted word NULL, so they cannot
					// be told apart in the trace.
					if (o == null || o == DBNull.Value)
					{
						traceStr.Append("NULL");
					}
					else
					{
						traceStr.Append("'");
						// Booleans are written as '1' or '0', not true or false.
						if (o is bool)
						{
							if (((bool)o).Equals(true))
								traceStr.Append(1);
							else
								traceStr.Append(0);
						}
						else if (o is DateTime)
						{
							// The pattern puts year-month-day and a 24-hour time to whole seconds
							// around a literal T, so any fraction of a second is dropped.
							traceStr.Append(((DateTime)o).ToString("yyyy-MM-ddTHH:mm:ss"));
						}
						else
							traceStr.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
						traceStr.Append("'");
					}
				}
			}
			traceStr.Append(formatCommandText(commandText));
			return traceStr.ToString();
		}
	
		/// <summary>
		/// Replace is case-sensitive, so only lowercase keywords with the exact spacing shown are
		/// matched. Order matters: " join " is split first, which leaves "inner" at the end of the
		/// previous line. Later passes move it forward. For example, "a inner join b on x" becomes
		/// "a", then "inner join b", then a tab-indented "on x".
		/// </summary>
		private string formatCommandText(string commandText)
		{
			StringBuilder traceStr = new StringBuilder(commandText);
			traceStr.Replace(" on ", Environment.NewLine + "\ton ");
			traceStr.Replace(" join ", Environment.NewLine + "join ");
			traceStr.Replace(" from ", Environment.NewLine + "from ");		
			traceStr.Replace("(select ", "(" + Environment.NewLine + "\tselect ");
			traceStr.Replace(" inner" + Environment.NewLine + "join", Environment.NewLine + "inner join");
			traceStr.Replace(" left outer" + Environment.NewLine + "join", Environment.NewLine + "left outer join");
			traceStr.Replace(" left" + Environment.NewLine + "join", Environment.NewLine + "left join");
			// This runs after the join split, so "x join ( select" ends up with "join (" on one
			// line and the subquery starting on the next.
			traceStr.Replace("join ( ", "join (" + Environment.NewLine);
			traceStr.Replace(" union all ", Environment.NewLine + "union all" + Environment.NewLine);
			// The where keyword gets its own line, with the condition starting on the line below
			// it.
			traceStr.Replace(" where ", Environment.NewLine + "where" + Environment.NewLine);
			traceStr.Replace(" from ", Environment.NewLine + "from ");
			traceStr.Replace(" group by", Environment.NewLine + "group by");
			traceStr.Replace(" having ", Environment.NewLine + "having ");
			traceStr.Replace(" order by", Environment.NewLine + "order by");
			
			return traceStr.ToString();
		}
	}
}
