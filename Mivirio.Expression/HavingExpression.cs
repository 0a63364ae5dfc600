/*
 * Parses a HAVING condition: it scans past the current token and reads one search condition with a
 * new parser that has no subquery handler, so EXISTS or IN (SELECT ...) there throws.
 */
namespace Mivirio.Expression
{
	public class HavingExpression
	{
        public ExpressionNode Expr;
        public HavingExpression(ExpressionNode expr)
        {
            Expr = expr;
        }

        public static HavingExpression ParseHavingExpression(Scanner scanner)
        {
            ExpressionParser parser = new ExpressionParser();			
            scanner.Scan();
            ExpressionNode expr = parser.ParseSearchCondition(scanner);
            return new HavingExpression(expr);
        }
	}
}
