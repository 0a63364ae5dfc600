/*
 * Provides a depth-first walk over expression trees: each composite node's method calls Accept on
 * its children, and leaf methods do nothing. Subclasses override only the node kinds they care
 * about and can call the base method to keep descending; children are visited in field order, with
 * an IN list's values before its tested expression.
 */
namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionNavigator.
	/// </summary>
	public abstract class ExpressionNavigator : IExpressionVisitor
	{
		public virtual void VisitName(ExpressionName n) {}

		public virtual void VisitEscape(ExpressionEscape e) {}

		public virtual void VisitParen(ExpressionParen p) 
		{
			p.Exp.Accept(this);
		}

		public virtual void VisitPrimary(ExpressionPrimary p) {}

		public virtual void VisitUnary(ExpressionUnary u)
		{
			u.Exp.Accept(this);
		}

		public virtual void VisitBinary(ExpressionBinary b) 
		{
			b.Exp1.Accept(this);
			b.Exp2.Accept(this);
		}

		public virtual void VisitIs(ExpressionIs i) 
		{
			i.Exp.Accept(this);
		}

		public virtual void VisitLike(ExpressionLike l)
		{
			l.Exp1.Accept(this);
			l.Exp2.Accept(this);
		}

		public virtual void VisitFunction(ExpressionFunction f) 
		{
			foreach (ExpressionNode node in f.Parameters)
			{
				node.Accept(this);
			}
		}

		public virtual void VisitIn(ExpressionIn j) 
		{
			for (int i = 0; i < j.Nodes.Length; ++i)
			{
				j.Nodes[i].Accept(this);
			}

			j.Exp.Accept(this);
		}

		public virtual void VisitInSubQuery(
			ExpressionInSubquery j) 
		{
			j.Exp.Accept(this);
		}

		public virtual void VisitExistsSubQuery(ExpressionExistsSubquery j)
		{}
		
		public virtual void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
		{
			// Visits every per-key node before DefaultNode; the order among the Nodes entries
			// follows the collection's own enumeration.
			foreach (ExpressionNode node in c.Nodes.Values)
			{
				node.Accept(this);
			}
			c.DefaultNode.Accept(this);
		}
	}
}
