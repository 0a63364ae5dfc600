/*
 * Parses a comma-separated GROUP BY list into an array of single-expression wrappers, one per
 * item, by running ExpressionParser's row value constructor parse on each.
 */
using System;
using System.Collections;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for GroupByExpression.
	/// </summary>
	public class GroupByExpression
    {
        public ExpressionNode Expr;

        public GroupByExpression(
			ExpressionNode expr)
		{
			Expr = expr;
		}

        public static GroupByExpression ParseGroupByExpression(Scanner scanner)
		{
			ExpressionParser parser = new ExpressionParser();
			return new GroupByExpression(parser.ParseRowValueConstructor(scanner));
		}

        public static GroupByExpression [] ParseGroupBy(Scanner scanner)
		{
			// Each pass scans past the token the scanner sits on (the one before the list, or a
			// comma) before parsing, and the loop ends at the first token after an item that is
			// not a comma.
			IList list = new ArrayList();
			do
			{
				scanner.Scan();
				list.Add(ParseGroupByExpression(scanner));
			}while (scanner.Token == ScannerToken.Comma);
			GroupByExpression [] groupByExpressions = new GroupByExpression[list.Count];
			list.CopyTo(groupByExpressions, 0);
			return groupByExpressions;
		}
	}
}
