/*
 * Turns relational query trees and expression trees into MySQL statement text on top of the shared
 * SQL driver base. The nested stringizer walks expression nodes as a visitor. It rewrites '@'
 * parameters to '?' and turns SQL Server functions such as getdate, convert, datepart, datediff
 * and dateadd into MySQL forms. GenerateExpression runs one fresh stringizer per expression. The
 * Evaluate* overrides read the driver's shared fields (mode, distinct, columns, alias, filter,
 * groupBy, having, sort, top), build one statement into Result, and most of them then set groupBy,
 * having and sort back to null; Evaluate finally strips square brackets from every finished
 * statement.
 */
using System;
using System.Text;
using System.Collections;
using System.Data.SqlClient;

using Mivirio.Expression;

namespace Mivirio.Relational.SqlDriver
{
	/// <summary>
	/// Summary description for MySqlDriver.
	/// </summary>
	public class MySqlDriver : CommonSqlDriver
	{
		/// <summary>
		/// Builds a new driver given only the current paramCount; no other state of this instance
		/// is handed to it.
		/// </summary>
		protected override CommonSqlDriver Clone()
		{
			return new MySqlDriver(paramCount);
		}

		/// <summary>
		/// Starts with a paramCount of zero.
		/// </summary>
		public MySqlDriver() : this(0)
		{
		}

		public MySqlDriver(int paramCount) : base (paramCount)
		{
		}

		/// <summary>
		/// Wraps a name in backticks, the MySQL identifier quote, e.g. order becomes `order`; the
		/// name itself is written as given.
		/// </summary>
		public static string EscapeMySql(string name)
		{
			return "`" + name + "`";
		}

		/// <summary>
		/// Routes the base driver's identifier quoting to the backtick form, so aliases written
		/// through Escape below come out backticked.
		/// </summary>
		protected override string Escape(string name)
		{
			return EscapeMySql(name);
		}

		/// <summary>
		/// Visitor that writes an expression tree as MySQL text into the inherited Result builder.
		/// Several overrides swap Result for a scratch builder to capture a sub-expression's text,
		/// then put the outer builder back.
		/// </summary>
		class MySqlExpressionStringizer : CommonExpressionStringizer
		{
			/// <summary>
			/// Uses a new stringizer per call, so no Result text carries over between expressions.
			/// </summary>
			public static string Evaluate(MySqlDriver driver, ExpressionNode n)
			{
				MySqlExpressionStringizer evaluator = new MySqlExpressionStringizer(driver);
				n.Accept(evaluator);
				return evaluator.Result.ToString();
			}

			protected MySqlExpressionStringizer(MySqlDriver driver) : base (driver)
			{
			}

			/// <summary>
			/// Only the qualifier is backticked; the column part is appended as stored, e.g.
			/// qualifier t and value id give `t`.id.
			/// </summary>
			public override void VisitName(ExpressionName n)
			{
				if (n.Qualifier != "")
				{
					Result.Append(MySqlDriver.EscapeMySql(n.Qualifier));
					Result.Append('.');
					Result.Append(n.Value);
				}
				else
					Result.Append(n.Value);
			}

			public override void VisitPrimary(ExpressionPrimary p)
			{
				StringBuilder oldResult = null;

				if (p.Value.Length > 1 &&
					p.Value[0] == '@')
				{
					oldResult = Result;
					Result = new StringBuilder();
				}

				// The finally block puts the outer builder back even when the base throws, so
				// Result is not left pointing at the scratch builder.
				try
				{
					base.VisitPrimary(p);
				}
				finally
				{
					if (oldResult != null)
					{
						string ret = Result.ToString();
						ret = '?' + ret.Substring(1);
						Result = oldResult;
						Result.Append(ret);
					}
				}
			}

			/// <summary>
			/// Renames change f.Name on the node itself, so a node visited again keeps its new
			/// name. getdate ignores any arguments and always becomes now().
			/// </summary>
			public override void VisitFunction(ExpressionFunction f)
			{
				// change sql server function into mysql function 
				if (f.Name.ToLower() == "newid")
				{
					f.Name = "uuid";
				}

				if (f.Name.ToLower() == "getdate")
				{
					Result.Append("now()");
					return;
				}

				// The dbo. prefix is stripped before the name checks that follow, so dbo.datediff
				// is handled the same as datediff.
				if (f.Name.ToLower().StartsWith("dbo."))
				{
					f.Name = f.Name.Substring(4);
				}

				if (f.Name.ToLower() == "convert")
				{
					VisitFunctionConvert(f);
					return;
				}
				if (f.Name.ToLower() == "datepart")
				{
					VisitFunctionDatepart(f);
					return;
				}
				if (f.Name.ToLower() == "datediff")
				{
					VisitFunctionDatediff(f);
					return;
				}
				if (f.Name.ToLower() == "dateadd")
				{
					VisitFunctionDateAdd(f);
					return;
				}
				
				// Any other name, including uuid produced from newid, is rendered by the base.
				base.VisitFunction(f);
			}

			/// <summary>
			/// Requires exactly two parameters: the value, then the target type. The type is
			/// rendered into a scratch builder so it can be cleaned and uppercased before it is
			/// appended, e.g. 'varchar(20)' becomes CHAR(20) and 'int' becomes SIGNED; other types
			/// pass through uppercased.
			/// </summary>
			public override void VisitFunctionCast(ExpressionFunction f)
			{
				if (f.Parameters.Length != 2) throw new Exception("case function should have 2 parameters");
				Result.Append(" CAST( ");
				f.Parameters[0].Accept(this);
				Result.Append(" as ");
				StringBuilder oldResult = Result;
				Result = new StringBuilder();
				f.Parameters[1].Accept(this);
				// Quotes are removed after rendering, so a type written as a string literal such
				// as 'int' is matched as INT.
				string sql_type = Result.ToString().Replace("'", "").ToUpper();
				//converting sql server type to mysql 
				if(sql_type.StartsWith("INT")) sql_type = sql_type.Replace("INT", "SIGNED");
				if(sql_type.StartsWith("VARCHAR")) sql_type = sql_type.Replace("VARCHAR", "CHAR");
				
				
				oldResult.Append(sql_type);
				Result = oldResult;
				Result.Append(")");
			}
		
		
			/// <summary>
			/// Handles convert(type, value[, style]). The first parameter must be an
			/// ExpressionPrimary, and its quotes are stripped on the node itself. char and varchar
			/// targets become string formatting; any other type is turned into cast(value, type)
			/// and passed to VisitFunctionCast.
			/// </summary>
			public virtual void VisitFunctionConvert(ExpressionFunction f)
			{
				ExpressionPrimary type = (ExpressionPrimary)f.Parameters[0];
				type.Value = type.Value.Replace("'", "");
				string _type = type.Value.ToLower();

				if (_type == "varchar" || _type == "char")
				{
					if (f.Parameters.Length > 2)
					{
						// With a style argument, the style and the value are each rendered into
						// their own builder before Result is restored, so the style can be
						// compared as plain text.
						StringBuilder param3Sb = new StringBuilder();
						StringBuilder oldResult = this.Result;
						this.Result = param3Sb;

						f.Parameters[2].Accept(this);

						StringBuilder param2Sb = new StringBuilder();

						Result = param2Sb;
						f.Parameters[1].Accept(this);

						this.Result = oldResult;


						string param3 = param3Sb.ToString();
						// Only styles 8, 100 and 101 are mapped, e.g. convert(varchar, d, 101)
						// gives date_format( d, '%m/%d/%Y'). Any other style throws
						// NotSupportedException.
						switch (param3)
						{
							case "8":
								Result.AppendFormat(@"date_format( {0}, '%T')", param2Sb.ToString());
								break;
							case "100":
								Result.AppendFormat(@"date_format( {0}, '%w %m %y %H:%i:%s')", param2Sb.ToString());
								break;
							case "101":
								Result.AppendFormat(@"date_format( {0}, '%m/%d/%Y')", param2Sb.ToString());

								break;
							default:
								throw new NotSupportedException(" convert function -> char , " + param3);
						}

					}
					else // if param num == 2
					{
						// Without a style, concatenating with an empty string yields the value as
						// a string, e.g. convert(char, x) gives concat('', x).
						this.Result.Append(" concat('', ");
						f.Parameters[1].Accept(this);
						this.Result.Append(")");
					}
					return;
				}
				// Non-string targets need at least two parameters, e.g. convert(int, x) is
				// rendered as CAST( x as SIGNED).
				VisitFunctionCast(new ExpressionFunction("cast", f.Parameters[1], type));
			}

			/// <summary>
			/// Maps a SQL Server date part name or abbreviation to the MySQL function with the same
			/// meaning and applies it to the second parameter, e.g. datepart(mm, d) gives month(d).
			/// The part's quotes are stripped on the node itself.
			/// </summary>
			public virtual void VisitFunctionDatepart(ExpressionFunction f)
			{
				ExpressionPrimary part = (ExpressionPrimary)f.Parameters[0];
				part.Value = part.Value.Replace("'", "");
				string _part = part.Value.ToLower();
				string _retPart = string.Empty;

				switch (_part)
				{
					case "year":
					case "yy":
					case "yyyy":
						_retPart = "year"; 
						break;
					case "quarter":
					case "qq":
					case "q":
						_retPart = "quarter"; 
						break;
					case "month":
					case "mm":
					case "m":
						_retPart = "month";
						break;
					case "dayofyear":
					case "dy":
					case "y":
						 _retPart = "dayofyear";
						break;
					case "day":
					case "dd":
					case "d":
						 _retPart = "day";
						break;
					case "week":
					case "wk":
					case "ww":
						 _retPart = "week";
						break;
					case "weekday":
					case "dw":
						 _retPart = "weekday";
						break;
					case "hour":
					case "hh":
						 _retPart = "hour";
						break;
					case "minute":
					case "mi":
					case "n":
						 _retPart = "minute"; 
						break;
					case "second":
					case "ss":
					case "s":
						 _retPart = "second";
						break;
					case "ms":
					case "millisecond":
						 _retPart = "microsecond";
						break;
					// An unknown part throws before anything is written to Result.
					default:
						throw new NotImplementedException();
				}

				this.Result.Append(_retPart);
				this.Result.Append("(");

				// With only the part argument the output is an empty call such as year(); the
				// closing parenthesis is written either way.
				if (f.Parameters.Length > 1)
					f.Parameters[1].Accept(this);

					this.Result.Append(")");
			}

			/// <summary>
			/// Handles datediff(part, start, end) and yields end minus start in whole units. Both
			/// dates are rendered into one scratch builder, which is cleared between them by
			/// setting Length to zero. Their text is then pasted into the chosen formula, so a date
			/// expression can appear twice in the output.
			/// </summary>
			public virtual void VisitFunctionDatediff(ExpressionFunction f)
			{
				ExpressionPrimary period = (ExpressionPrimary)f.Parameters[0];
				StringBuilder arg1Sb = new StringBuilder();

				StringBuilder oldResult = this.Result;

				this.Result = arg1Sb;
				f.Parameters[1].Accept(this);
				string firstDate = this.Result.ToString();
				Result.Length = 0;
				f.Parameters[2].Accept(this);
				string secondDate = this.Result.ToString();
				this.Result = oldResult;
				period.Value = period.Value.Replace("'", "");
				
				//date formated by: 
				// 'year' - yyyy
				//'month' - yyyymm
				//'day', 'week', 'dayofyear', etc - yyyymmdd
				
				switch (period.Value.ToLower())
				{
					case "year":
					case "yy":
					case "yyyy":
					Result.Append(" year( " + secondDate + ") - year(" + firstDate + ")");
						break;
					case "quarter":
					case "qq":
					case "q":
						// Counts quarter boundaries crossed: going from quarter 4 of one year to
						// quarter 1 of the next gives 1 * 4 + (1 - 4) = 1.
						Result.Append(" (year( " + secondDate + ") - year(" + firstDate + ")) * 4 + (quarter(" + secondDate + ") - quarter(" + firstDate + "))");
						
						break;
					case "month":
					case "mm":
					case "m":
						// PERIOD_DIFF subtracts two yyyymm periods in months, so month 11 of one
						// year to month 1 of the next gives 2, whatever the days.
						Result.Append(" PERIOD_DIFF(date_format(" + secondDate + ", '%Y%m'),  date_format(" + firstDate + ", '%Y%m'))");
						break;
					case "dayofyear":
					case "dy":
					case "y":
					case "day":
					case "dd":
					case "d":
					case "weekday":
					case "dw":
						// All day-like parts count calendar days: formatting to yyyymmdd drops the
						// time, so late one evening to early the next morning gives 1.
						Result.Append(" TO_DAYS(date_format(" + secondDate + ", '%Y%m%d')) - TO_DAYS(date_format(" + firstDate + ", '%Y%m%d')) ");
						break;
					case "week":
					case "wk":
					case "ww":
						// the Sundays passed, as SQL Server counts weeks: TO_DAYS of a Sunday is 1 modulo 7
						Result.Append(" ((TO_DAYS(" + secondDate + ") - 1) DIV 7 - (TO_DAYS(" + firstDate + ") - 1) DIV 7) ");
						break;
					case "hour":
					case "hh":
						// Both times are cut to the start of their hour first, so the result
						// counts hour boundaries crossed: 10:59 to 11:01 gives 1.
						Result.Append(" TIMESTAMPDIFF(HOUR, date_format(" + firstDate + ", '%Y-%m-%d %H:00:00'), date_format(" + secondDate + ", '%Y-%m-%d %H:00:00'))  ");
						break;
					case "minute":
					case "mi":
					case "n":
						// Same truncation as for hours, but at the minute.
						Result.Append(" TIMESTAMPDIFF(MINUTE, date_format(" + firstDate + ", '%Y-%m-%d %H:%i:00'), date_format(" + secondDate + ", '%Y-%m-%d %H:%i:00'))  ");
						break;
					case "second":
					case "ss":
					case "s":
						// Formatting to whole seconds drops any fractional part before the
						// difference is taken.
						Result.Append(" TIMESTAMPDIFF(SECOND, date_format(" + firstDate + ", '%Y-%m-%d %H:%i:%s'), date_format(" + secondDate + ", '%Y-%m-%d %H:%i:%s'))  ");
						break;
					case "ms":
					case "millisecond":
						// Microseconds integer-divided by 1000 give whole milliseconds, e.g. 2500
						// microseconds give 2.
						Result.Append(" TIMESTAMPDIFF(MICROSECOND, " + firstDate + ", " + secondDate + ") DIV 1000  ");
						break;
					// An unknown part throws NotImplementedException, after both dates have
					// already been rendered.
					default:
						throw new NotImplementedException();
				}
			}
//end of datediff

			public virtual void VisitFunctionDateAdd(ExpressionFunction f)
			{
				// Handles dateadd(part, number, date) as DATE_ADD(date, INTERVAL number unit),
				// writing the arguments in reverse order, e.g. dateadd(dd, 3, d) gives DATE_ADD(d,
				// INTERVAL 3 day). The part's quotes are stripped on the node itself.
				ExpressionPrimary part = (ExpressionPrimary)f.Parameters[0];
				part.Value = part.Value.Replace("'", "");
				string _part = part.Value.ToLower();
				string _retPart = string.Empty;

				switch (_part)
				{
					case "year":
					case "yy":
					case "yyyy":
						_retPart = "year";
						break;
					case "quarter":
					case "qq":
					case "q":
						_retPart = "quarter";
						break;
					case "month":
					case "mm":
					case "m":
						_retPart = "month";
						break;
					// dayofyear, like weekday below, adds plain days.
					case "dayofyear":
					case "dy":
					case "y":
						_retPart = "day";
						break;
					case "day":
					case "dd":
					case "d":
						_retPart = "day";
						break;
					case "week":
					case "wk":
					case "ww":
						_retPart = "week";
						break;
					case "weekday":
					case "dw":
						_retPart = "day";
						break;
					case "hour":
					case "hh":
						_retPart = "hour";
						break;
					case "minute":
					case "mi":
					case "n":
						_retPart = "minute";
						break;
					case "second":
					case "ss":
					case "s":
						_retPart = "second";
						break;
					case "ms":
					case "millisecond":
						_retPart = "microsecond";
						break;
					default:
						throw new NotImplementedException();
				}
				this.Result.Append("DATE_ADD(");
					// A missing number or date argument is skipped and leaves a gap in the
					// DATE_ADD text rather than throwing.
					if (f.Parameters.Length > 2)
						f.Parameters[2].Accept(this);
				this.Result.Append(", INTERVAL ");
					if (f.Parameters.Length > 1)
						f.Parameters[1].Accept(this);
				this.Result.Append(" ");
				this.Result.Append(_retPart);
				this.Result.Append(")");
			}
		}

		/// <summary>
		/// Each expression gets its own stringizer, so the MySQL rewrites above apply to the select
		/// items, group, having and sort expressions that pass through here.
		/// </summary>
		protected override string GenerateExpression(ExpressionNode en)
		{
			return MySqlExpressionStringizer.Evaluate(this, en);
		}

		/// <summary>
		/// Builds one statement over a single table. Delete mode writes delete and then the escaped
		/// alias, or the table name when there is no alias, and shares the from, where, group, sort
		/// and limit parts with select. Aggregate mode writes neither SELECT nor a column list, so
		/// Result holds only any DISTINCT before ' from'.
		/// </summary>
		protected override void EvaluateScan(ScanQuery s)
		{
			string tableName = TableName(s.SourceName);

			if (mode == SqlMode.Delete)
			{
				Result = new StringBuilder("delete ");
				Result.Append(alias == "" ? tableName : Escape(alias));
			}
			else
			{
				Result = new StringBuilder(mode == SqlMode.Aggregate ? "" : "SELECT");
				if (distinct) Result.Append(" DISTINCT");

				if (mode == SqlMode.Select)
				{
					Result.Append(' ');

					StringBuilder str = new StringBuilder();

					// Explicit select items come first. Without them the column list comes from
					// the scan's DataColumnInfos, whose Expression text and ColumnName are written
					// directly, not through GenerateExpression or Escape.
					if (columns != null)
					{
						foreach (SelectExpression sexpr in columns)
						{
							if (str.Length != 0)
								str.Append(',');
							str.Append(GenerateExpression(sexpr.Expr));
							if (sexpr.Alias != "" && sexpr.Alias != null)
								str.AppendFormat(" {0}", Escape(sexpr.Alias));
						}
					}
					else
					{
						foreach (DataColumnInfo sexpr in s.DataColumnInfos)
						{
							if (str.Length != 0)
								str.Append(',');

							if (sexpr.Expression != null && sexpr.Expression != "")
							{
								str.Append(sexpr.Expression);
								str.Append(" ");
								str.Append(sexpr.ColumnName);
							}
							else
							{
								str.Append(sexpr.ColumnName);
							}
						}
					}

					// An empty column list becomes 1 so the statement stays valid, e.g. SELECT 1
					// from ...
					if (str.Length == 0)
						Result.Append("1");
					else
						Result.Append(str);
				}
			}

			Result.Append(" from ");
			Result.Append(tableName);

			// The alias field itself is set to the table name when empty, so unless the table name
			// is empty an alias is written, and that value stays in the field after this call.
			if (alias == "")
				alias = tableName;

			if (alias != "")
			{
				Result.Append(' ');
				Result.Append(Escape(alias));
			}

			// filter is already SQL text and is appended as it stands.
			if (filter != "")
			{
				Result.Append(" where ");
				Result.Append(filter);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}

			// Clearing these keeps them out of the next statement this driver builds.
			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}

			sort = null;

			// Int64.MaxValue means no row limit; any other top value becomes LIMIT n.
			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}

		/// <summary>
		/// Once the base has produced the statements, every '[' and ']' is removed from each one,
		/// so a SQL Server style bracketed name reaches MySQL bare, e.g. [Orders] becomes Orders.
		/// </summary>
		protected override void Evaluate(SqlMode mode, RelationalQuery query, ICollection columns, SortExpression[] sort, long top, string filter, GroupByExpression[] groupBy, HavingExpression having, out string[] results)
		{
			base.Evaluate(mode, query, columns, sort, top, filter, groupBy, having, out results);
			for (int i = 0; i < results.Length; i++)
			{
				results[i] = results[i].Replace("[", "").Replace("]", "");
			}
		}

		/// <summary>
		/// Builds one of two shapes. With an empty alias, only the union text from the internal
		/// driver is written, with no select keyword, and the method returns before any where,
		/// group, sort or limit clause. With an alias, the union is selected from as a named source
		/// and those clauses follow.
		/// </summary>
		protected override void EvaluateUnion(UnionQuery u)
		{
			Result = new StringBuilder(alias == String.Empty || mode == SqlMode.Aggregate ? "" : "select");
			if (distinct) Result.Append(" distinct");
			
			if (alias != String.Empty)
			{
				if (mode == SqlMode.Select)
				{
					Result.Append(' ');
					string str = "";

					if (columns != null)
					{
						foreach (SelectExpression sexpr in columns)
						{
							if (str != "")
								str += ",";

							str += GenerateExpression(sexpr.Expr);

							if (sexpr.Alias != "" && sexpr.Alias != null)
								str += " " + Escape(sexpr.Alias);
						}
					}
					else
					{
						foreach (DataColumnInfo sexpr in u.DataColumnInfos)
						{
							if (str.Length != 0)
								str += ',';

							if (sexpr.Expression != null && sexpr.Expression != "")
							{
								str += sexpr.Expression;
								str += " ";
								str += sexpr.ColumnName;
							}
							else
							{
								str += sexpr.ColumnName;
							}
						}
					}

					if (str == "")
						Result.Append('1');
					else
						Result.Append(str);
				}

				Result.Append(" from ");
			}

			// The internal driver writes the union text and exposes a Condition, which is used
			// only when an alias is set.
			CommonInternalDriver driver = CreateInternalDriver();
			driver.Evaluate(u, alias);
			Result.Append(driver.Result);

			if (alias == String.Empty)
				return;

			// This local filter shadows the field and merges the union's own condition with the
			// driver's filter field, joined by and, into one where clause.
			string filter = driver.Condition;

			if(this.filter != "")
			{
				if (filter != "")
					filter += " and ";
				filter += this.filter;
			}

			if (filter != "")
			{
				Result.Append(" where ");
				Result.Append(filter);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}			

			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}			

			sort = null;

			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}

		/// <summary>
		/// Builds an equi-join of two sources. One internal driver renders both sides in turn,
		/// Source1 under the Correlation name and then Source2 under the join's Alias, and each
		/// side's Condition is read right after its own Evaluate call.
		/// </summary>
		protected override void EvaluateJoin(JoinOperator j)
		{
			Result = new StringBuilder(mode == SqlMode.Aggregate ? "" : "select");
			if (distinct) Result.Append(" distinct");

			if (mode == SqlMode.Select)
			{
				Result.Append(' ');
				string str = "";

				if (columns != null)
				{
					foreach (SelectExpression sexpr in columns)
					{
						if (str != "")
							str += ",";

						str += GenerateExpression(sexpr.Expr);

						if (sexpr.Alias != "" && sexpr.Alias != null)
							str += " " + Escape(sexpr.Alias);
					}
				}
				else
				{
					// Without select items, the join's own columns are written through FullName.
					foreach (ExpressionName name in j.Columns)
					{
						if (str != "")
							str += ",";
						str += FullName(name);
					}
				}

				if (str == "")
					Result.Append('1');
				else
					Result.Append(str);
			}

			Result.Append(" from ");

			CommonInternalDriver drv1 = CreateInternalDriver();
			drv1.Evaluate(j.Source1, j.Correlation);
			Result.Append(drv1.Result);

			// IsOuterJoin picks a left outer join, keeping every row of the first source.
			Result.Append(j.IsOuterJoin ? " left outer join " : " join ");

			string filter1 = drv1.Condition;

			drv1.Evaluate(j.Source2, j.Alias);
			Result.Append(drv1.Result);

			string filter2 = drv1.Condition;

			// Both sources' conditions are joined with and and appended to the ON clause; only the
			// filter field goes into WHERE.
			if (filter2 != "")
			{
				if (filter1 != "")
					filter1 += " and ";
				filter1 += filter2;
			}

			// Matches Column2 of the aliased second source with Column1 of the correlated first,
			// e.g. Alias o, Column2 cust_id, Correlation c and Column1 id give on `o`.cust_id =
			// `c`.id.
			Result.Append(" on ");
			Result.Append(Escape(j.Alias));
			Result.Append('.');
			Result.Append(j.Column2);
			Result.Append(" = ");
			Result.Append(Escape(j.Correlation));
			Result.Append('.');
			Result.Append(j.Column1);

			if (filter1 != "")
			{
				Result.Append(" and ");
				Result.Append(filter1);
			}

			if (filter != "")
			{
				Result.Append(" where ");
				Result.Append(filter);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}

			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}

			sort = null;

			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}

		/// <summary>
		/// Joins the first source to a full subquery. Source1 is rendered with an empty alias, and
		/// Source2Query becomes a parenthesised derived table named by j.Alias, written without
		/// escaping. The ON clause comes from the JoinCondition expression.
		/// </summary>
		protected override void EvaluateCrossQuery(CrossQueryOperator j)
		{
			Result = new StringBuilder(mode == SqlMode.Aggregate ? "" : "select");
			if (distinct) Result.Append(" distinct");

			if (mode == SqlMode.Select)
			{
				Result.Append(' ');
				string str = "";

				if (columns != null)
				{
					foreach (SelectExpression sexpr in columns)
					{
						if (str != "")
							str += ",";

						str += GenerateExpression(sexpr.Expr);

						if (sexpr.Alias != "" && sexpr.Alias != null)
							str += " " + Escape(sexpr.Alias);
					}
				}
				else
				{
					foreach (ExpressionName name in j.Columns)
					{
						if (str != "")
							str += ",";
						str += FullName(name);
					}
				}

				if (str == "")
					Result.Append('1');
				else
					Result.Append(str);
			}

			Result.Append(" from ");

			CommonInternalDriver drv1 = CreateInternalDriver();
			drv1.Evaluate(j.Source1, "");
			string filter1 = drv1.Condition;

			Result.Append(drv1.Result);

			if (j.IsOuterJoin)
				Result.Append(" left outer join  (");
			else
				Result.Append(" inner join  (");

			Result.Append(SubSelectCommand(j.Source2Query));

			Result.Append(" ) as ");
			Result.Append(j.Alias);
			Result.Append(" on ");
			Result.Append(GenerateExpression(j.JoinCondition));

			// Here the first source's condition and the filter field are combined into WHERE
			// rather than ON.
			if (filter != "")
			{
				if (filter1 != "")
					filter1 += " and ";
				filter1 += filter;
			}

			if (filter1 != "")
			{
				Result.Append(" where ");
				Result.Append(filter1);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}

			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}

			sort = null;

			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}

		/// <summary>
		/// Selects from a derived table. The inner scan query is rendered by SubSelectCommand,
		/// wrapped in parentheses and named by s.Alias as written, and the where, group, sort and
		/// limit clauses apply outside it.
		/// </summary>
		protected override void EvaluateScanQueryOperator(ScanQueryOperator s)
		{
			Result = new StringBuilder(mode == SqlMode.Aggregate ? "" : "select");
			if (distinct) Result.Append(" distinct");

			if (mode == SqlMode.Select)
			{
				Result.Append(' ');
				string str = "";

				if (columns != null)
				{
					foreach (SelectExpression sexpr in columns)
					{
						if (str != "")
							str += ",";

						str += GenerateExpression(sexpr.Expr);

						if (sexpr.Alias != "" && sexpr.Alias != null)
							str += " " + Escape(sexpr.Alias);
					}
				}
				else
				{
					foreach (ExpressionName name in s.Columns)
					{
						if (str != "")
							str += ",";
						str += FullName(name);
					}
				}

				if (str == "")
					Result.Append('1');
				else
					Result.Append(str);
			}

			Result.Append(" from (");

			Result.Append(SubSelectCommand(s.ScanQuery));

			Result.Append(" ) as ");
			Result.Append(s.Alias);

			if (filter != "")
			{
				Result.Append(" where ");
				Result.Append(filter);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}

			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}

			sort = null;

			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}

		/// <summary>
		/// Joins two sources on an arbitrary condition. The same internal driver renders Source1
		/// with an empty alias and then Source2 under j.Alias; both their conditions and the filter
		/// field end up in WHERE.
		/// </summary>
		protected override void EvaluateCross(CrossOperator j)
		{
			Result = new StringBuilder(mode == SqlMode.Aggregate ? "" : "select");
			if (distinct) Result.Append(" distinct");

			if (mode == SqlMode.Select)
			{
				Result.Append(' ');
				string str = "";

				if (columns != null)
				{
					foreach (SelectExpression sexpr in columns)
					{
						if (str != "")
							str += ",";

						str += GenerateExpression(sexpr.Expr);

						if (sexpr.Alias != "" && sexpr.Alias != null)
							str += " " + Escape(sexpr.Alias);
					}
				}
				else
				{
					foreach (ExpressionName name in j.Columns)
					{
						if (str != "")
							str += ",";
						str += FullName(name);
					}
				}

				if (str == "")
					Result.Append('1');
				else
					Result.Append(str);
			}

			Result.Append(" from ");

			CommonInternalDriver drv1 = CreateInternalDriver();
			drv1.Evaluate(j.Source1, "");
			Result.Append(drv1.Result);

			if (j.IsOuterJoin)
				Result.Append(" left outer join  ");
			else
				Result.Append(" inner join ");

			// Read before the second Evaluate call on the same driver, so the first source's
			// condition is kept.
			string filter1 = drv1.Condition;

			drv1.Evaluate(j.Source2, j.Alias);
			Result.Append(drv1.Result);

			Result.Append(" on ");

			// An ON clause is always written. Without a JoinCondition it is the expression 1 = 1,
			// built as a node and passed through GenerateExpression, which pairs every row of both
			// sources.
			if (j.JoinCondition == null)
				Result.Append(GenerateExpression(new ExpressionBinary(ScannerToken.EQUAL, new ExpressionPrimary(ScannerToken.NUM, "1"), new ExpressionPrimary(ScannerToken.NUM, "1"))));
			else
				Result.Append(GenerateExpression(j.JoinCondition));

			string filter2 = drv1.Condition;

			if (filter2 != "")
			{
				if (filter1 != "")
					filter1 += " and ";
				filter1 += filter2;
			}

			if (filter != "")
			{
				if (filter1 != "")
					filter1 += " and ";
				filter1 += filter;
			}

			if (filter1 != "")
			{
				Result.Append(" where ");
				Result.Append(filter1);
			}

			if (groupBy != null)
			{
				Result.Append(" group by ");
				for (Int32 i = 0; i < groupBy.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(groupBy[i].Expr));
				}

				if (having != null)
				{
					Result.Append(" having ");
					Result.Append(GenerateExpression(having.Expr));
				}
			}

			groupBy = null;
			having = null;

			if (sort != null)
			{
				Result.Append(" order by ");

				for (Int32 i = 0; i < sort.Length; i++)
				{
					if (i != 0)
						Result.Append(", ");
					Result.Append(GenerateExpression(sort[i].Expr));
					if (sort[i].SortType == ScannerToken.DESC)
						Result.Append(" desc");
				}
			}

			sort = null;

			if (top != Int64.MaxValue)
			{
				Result.Append(" LIMIT ");
				Result.Append(top);
			}
		}
	}
}
