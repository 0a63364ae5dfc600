using System;
using System.Collections;
using System.Data;
using System.Text;
using Mivirio.Expression;

namespace Mivirio.Relational.SqlDriver
{
	/// <summary>
	/// ISqlDriver implementation for working with Plsql 8 database
	/// </summary>
	public class PlSql8Driver : CommonSqlDriver
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="PlSql8Driver"/> class.
        /// </summary>
        /// <param name="paramCount">The param count.</param>
		public PlSql8Driver(int paramCount) : base (paramCount)
		{
		}
        /// <summary>
        /// Gets the select command.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="dataColumns">The data columns.</param>
        /// <returns></returns>
        public override string GetSelectCommand(DataTable table, ICollection dataColumns)
        {
            // The base SELECT is used as it is. Only statements built through Evaluate go through
            // the bracket and AS rewriting below.
            return base.GetSelectCommand(table, dataColumns);
        }
        /// <summary>
        /// Evaluates the specified mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="query">The query.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="top">The top.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="groupBy">The group by.</param>
        /// <param name="having">The having.</param>
        /// <param name="results">The results.</param>
        protected override void Evaluate(SqlMode mode, RelationalQuery query, ICollection columns, SortExpression[] sort, long top, string filter, GroupByExpression[] groupBy, HavingExpression having, out string[] results)
        {
            // The base class emits bracketed names and "expr AS alias". This pass turns them into
            // PL/SQL form by plain text replacement over the whole statement, not token by token.
            base.Evaluate(mode, query, columns, sort, top, filter, groupBy, having, out results);
            for (int i = 0; i < results.Length; i++)
            {
                string result = results[i];
                // The spaces around AS must stay, so that names merely containing "as" are left
                // alone. For example "a AS b" becomes "a b".
                result = result.Replace(" AS ", " ");
                result = result.Replace("[", "");
                result = result.Replace("]", "");
                results[i] = result;
            }
        }
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
		protected override CommonSqlDriver Clone()
		{
			// A clone keeps the same parameter count as this driver.
			return new PlSql8Driver(paramCount);
		}

        /// <summary>
        /// Escapes the name of the plsql.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
		static public string EscapePlSql(string name)
		{
			// Names pass through unchanged. Brackets are removed afterwards by the pass in
			// Evaluate, and join aliases are written through Escape.
			return name;
		}

        /// <summary>
        /// Escapes the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
		protected override string Escape(string name)
		{
			return EscapePlSql(name);
		}

        /// <summary>
        /// Evaluates the scan.
        /// </summary>
        /// <param name="s">The s.</param>
        protected override void EvaluateScan(ScanQuery s)
		{
			// PL/SQL has no TOP clause. The limit is hidden while the base builds the query, then
			// restored and applied as a ROWNUM wrapper around it.
			long rows = top;
			top = Int64.MaxValue; // no TOP in PL/SQL: ROWNUM limits the rows below
			base.EvaluateScan (s);
			// Restore before the check below, so the caller's limit is both kept in the field and
			// used for the wrapper.
			top = rows;
			if (top != Int64.MaxValue)
			{
				// Wrapping outside lets ORDER BY run before ROWNUM cuts rows. With top = 10 the
				// result is "SELECT * FROM (<query>) WHERE ROWNUM <= 10".
				Result.Insert(0, "SELECT * FROM (");
				Result.Append(") WHERE ROWNUM <= ");
				Result.Append(top);
			}
		}

        /// <summary>
        /// Evaluates the join.
        /// </summary>
        /// <param name="j">The j.</param>
        protected override void EvaluateJoin(JoinOperator j)
        {
            // Aggregate mode starts with empty text and writes no column list. Only Select mode
            // adds "SELECT" and columns.
            Result = new StringBuilder((mode == SqlMode.Aggregate) ? "" : "SELECT");
            // DISTINCT is written once here, right after SELECT.
            if (distinct) // ANSI SQL permits specifying DISTINCT only once 
                Result.Append(" DISTINCT");
            if (mode == SqlMode.Select)
            {
                Result.Append(' ');
                string result = "";
                if (columns != null)
                {
                    foreach (SelectExpression expr in columns)
                    {
                        if (result != "")
                            result += ",";
                        // The alias follows a single space with no AS, which is the form PL/SQL
                        // accepts for column aliases.
                        result += GenerateExpression(expr.Expr) + " " + Escape(expr.Alias);
                    }
                }
                else
                {
                    foreach (ExpressionName name in j.Columns)
                    {
                        if (result != "")
                            result += ",";
                        result += FullName(name);
                    }
                }
                // With no explicit columns and no join columns, "1" keeps the SELECT list
                // non-empty.
                if (result == "")
                    Result.Append('1');
                else
                    Result.Append(result);
            }
            Result.Append(" FROM ");
            // Joins are written as a comma list in FROM, with the join predicate in WHERE. "(+)"
            // on the Source2 column is the Oracle outer-join marker that keeps Source1 rows
            // without a match.
            CommonInternalDriver d = CreateInternalDriver();
            d.Evaluate(j.Source1, j.Correlation);
            Result.Append(d.Result); Result.Append(", ");
            // The predicate and Source1's condition are taken before Source2 is evaluated, because
            // the same internal driver overwrites Result and Condition on each Evaluate.
            string cond = Escape(j.Alias) + "." + Escape(j.Column2);
            cond += (j.IsOuterJoin) ? " (+) = " : " = ";
            cond += Escape(j.Correlation) + "." + Escape(j.Column1);
            if (d.Condition != "")
                cond += " AND " + d.Condition;
            d.Evaluate(j.Source2, j.Alias);
            Result.Append(d.Result);
            string cond2 = d.Condition;
            if (cond2 != "")
                cond += " AND " + cond2;
            // WHERE is always written, since the join predicate is never empty. The filter and
            // sub-conditions are joined to it with AND.
            Result.Append(" WHERE ");
            Result.Append(cond);
            if (filter != "")
            {
                Result.Append(" AND ");
                Result.Append(filter);
            }
            if (groupBy != null)
            {
                Result.Append(" GROUP BY ");
                for (int i = 0; i < groupBy.Length; i++)
                {
                    if (i != 0)
                        Result.Append(", ");
                    Result.Append(GenerateExpression(groupBy[i].Expr));
                }
                if (having != null)
                {
                    Result.Append(" HAVING ");
                    Result.Append(GenerateExpression(having.Expr));
                }
            }
            // The fields are reset to null once written, so later reads of them on this driver
            // find nothing.
            groupBy = null;
            having = null;
            if (sort != null)
            {
                Result.Append(" ORDER BY ");
                for (int i = 0; i < sort.Length; i++)
                {
                    if (i != 0)
                        Result.Append(", ");
                    Result.Append(GenerateExpression(sort[i].Expr));
                    if (sort[i].SortType == ScannerToken.Desc)
                        Result.Append(" DESC");
                }
            }
            sort = null;
            // The ROWNUM wrapper goes on last, so it limits the already sorted rows. Example: top
            // = 5 gives "SELECT * FROM (... ORDER BY x) WHERE ROWNUM <= 5".
            if (top != Int64.MaxValue)
            {
                Result.Insert(0, "SELECT * FROM (");
                Result.Append(") WHERE ROWNUM <= ");
                Result.Append(top);
            }
        }

        /// <summary>
        /// Creates the internal driver.
        /// </summary>
        /// <returns></returns>
        protected override CommonInternalDriver CreateInternalDriver()
        {
            // Nested joins are flattened by the PL/SQL internal driver into table lists and WHERE
            // conditions.
            return new PlSql8InternalDriver(this);
        }

        /// <summary>
        /// Generates the expression.
        /// </summary>
        /// <param name="en">The en.</param>
        /// <returns></returns>
        protected override string GenerateExpression(ExpressionNode en)
        {
            return base.GenerateExpression(en);
        }

        /// <summary>
        /// PlSql Internal Driver
        /// </summary>
        protected internal class PlSql8InternalDriver : CommonInternalDriver
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="PlSql8InternalDriver"/> class.
            /// </summary>
            /// <param name="context">The context.</param>
            public PlSql8InternalDriver(CommonSqlDriver context) : base(context) { }
            /// <summary>
            /// Evaluates the join.
            /// </summary>
            /// <param name="j">The j.</param>
            protected override void EvaluateJoin(JoinOperator j)
            {
                // A nested join becomes "src1, src2" in Result. Its conditions are ANDed into
                // Condition, so the outer join can put them in its FROM and WHERE.
                string res1 = "";
                Evaluate(j.Source1, j.Correlation);
                res1 += Result;
                res1 += ", ";
                // Source1's condition is read now, because evaluating Source2 below replaces
                // Condition.
                string cond = Condition;
                if (cond != "")
                    cond += " AND ";
                cond += Escape(j.Alias) + "." + Escape(j.Column2);
                cond += (j.IsOuterJoin) ? " (+) = " : " = ";
                cond += Escape(j.Correlation) + "." + Escape(j.Column1);

                Evaluate(j.Source2, j.Alias);
                res1 += Result;
                string cond2 = Condition;
                if (cond2 != "")
                    cond += " AND " + cond2;

                // Both are assigned last, since each Evaluate call above overwrote them.
                Condition = cond;
                Result = res1;
            }
        }
        /// <summary>
        /// Only the qualifier is double-quoted, which makes its case match exactly. The name after
        /// the dot is written as it is.
        /// </summary>
        private class PlsqlExpressionStringizer : CommonExpressionStringizer
        {
            /// <summary>
            /// Evaluates the specified driver.
            /// </summary>
            /// <param name="driver">The driver.</param>
            /// <param name="n">The n.</param>
            /// <returns></returns>
            public static string Evaluate(PlSql8Driver driver, ExpressionNode n)
            {
                PlSql8Driver.PlsqlExpressionStringizer builder = new PlSql8Driver.PlsqlExpressionStringizer(driver);
                n.Accept(builder);
                return builder.Result.ToString();
            }
            /// <summary>
            /// Initializes a new instance of the <see cref="PlsqlExpressionStringizer"/> class.
            /// </summary>
            /// <param name="driver">The driver.</param>
            protected PlsqlExpressionStringizer(PlSql8Driver driver) : base(driver) { }
            /// <summary>
            /// Visits the name.
            /// </summary>
            /// <param name="n">The n.</param>
            public override void VisitName(ExpressionName n)
            {
                // With an empty qualifier the bare name is written, without quotes.
                if (n.Qualifier != "")
                {
                    Result.Append('\"' + n.Qualifier + '\"');
                    Result.Append('.');
                    Result.Append(n.Value);
                }
                else
                    Result.Append(n.Value);
            }
        }
    }
}
