/*
 * Parses an ordering list into expressions, each with an ascending or descending flag. Each item
 * is a single primary (a name, literal, function call, parenthesized value or brace escape),
 * optionally followed by ASC or DESC. ASC is the default, so "a desc, b" gives a Desc and then b
 * Asc. ParseSortOrder scans past the token before each item: the one preceding the list, then each
 * ",".
 */
using System;
using System.Collections;

namespace Mivirio.Expression
{
	public class SortExpression
	{
        public ExpressionNode Expr;
        public ScannerToken SortType;

        public SortExpression(ExpressionNode expr, ScannerToken sortType)
        {
            Expr = expr;
            SortType = sortType;
        }

        public static SortExpression ParseSortExpression(Scanner scanner)
        {
            ExpressionParser parser = new ExpressionParser();
            ExpressionNode expr = parser.ParseNumericPrimary(scanner);
            if (expr == null)
            {
                throw new Exception("name expected");
            }
            ScannerToken sortType = ScannerToken.Asc;
            if (scanner.Token == ScannerToken.Asc)
            {
                scanner.Scan();
            }
            else if (scanner.Token == ScannerToken.Desc)
            {
                sortType = ScannerToken.Desc;
                scanner.Scan();
            }
            return new SortExpression(expr, sortType);
        }

        public static SortExpression[] ParseSortOrder(Scanner scanner)
        {
            IList exprs = new ArrayList();
            do
            {
                scanner.Scan();
                exprs.Add(ParseSortExpression(scanner));
            } while (scanner.Token == ScannerToken.Comma);
            SortExpression[] l = new SortExpression[exprs.Count];
            exprs.CopyTo(l, 0);
            return l;
        }
	}
}
