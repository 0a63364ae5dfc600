/*
 * Copies an expression tree and gives every ExpressionName the qualifier newQualifier. A null
 * newQualifier leaves the copy unchanged, and the qualifier of a correlation-filtered node is
 * copied as it is.
 */
namespace Mivirio.Expression
{
	public class ExpressionRemapper:ExpressionCloner
	{
		private string newQualifier;
		public static ExpressionNode ReplaceNameQualifer(ExpressionNode n, string newQualifier)
		{
			ExpressionRemapper cloner =  new ExpressionRemapper(newQualifier );
			n.Accept(cloner);						
			return cloner.result;
		}

		protected ExpressionRemapper(string newQualifier)
		{
			this.newQualifier = newQualifier;			
		}

		public override void VisitName(ExpressionName n)
		{
			if (newQualifier != null)
			{
				result = new ExpressionName(newQualifier,
					n.Value);			
			}
			else
			{
				base.VisitName(n);
			}
		}
	}
}
