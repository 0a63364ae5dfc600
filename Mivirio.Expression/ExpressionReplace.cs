/*
 * Copies an expression tree, requalifying only names whose qualifier equals oldQualifier when
 * compared in lower case. With old "T" and new "x", "t.a" becomes "x.a", while "u.b" is copied
 * unchanged.
 */
using System;

namespace Mivirio.Expression
{
	public class ExpressionReplace: ExpressionCloner
	{
		private string newQualifier;
		private string oldQualifier;
		public static ExpressionNode ReplaceNameQualifer(ExpressionNode n, string oldQualifier, string newQualifier)
		{
			ExpressionReplace cloner =  new ExpressionReplace(oldQualifier, newQualifier);
			n.Accept(cloner);						
			return cloner.result;
		}

		protected ExpressionReplace(string oldQualifier, string newQualifier)
		{
			this.newQualifier = newQualifier;
			this.oldQualifier = oldQualifier;
		}

		public override void VisitName(ExpressionName n)
		{
			if (n.Qualifier.ToLower() ==  oldQualifier.ToLower() && 
				newQualifier != null)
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
