/*
 * Builds a deep copy of an expression tree by visiting each node and creating a new node of the
 * same kind from copies of its children. Every Visit method leaves its copy in the shared result
 * field, so a method with several children reads result into a local after each child's Accept,
 * before it visits the next one. Subclasses override single Visit methods to change one part of
 * the copy, and read result after calling Accept on the root.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Expression
{
	public class ExpressionCloner:IExpressionVisitor 
	{
		/// <summary>
		/// Copy of the node visited last; every Visit call overwrites it, so it holds a child's
		/// copy only until the next Accept.
		/// </summary>
		protected ExpressionNode result;
						
		public  virtual void VisitEscape(ExpressionEscape e)
		{
			result = new ExpressionEscape(e.Content);
		}

		public virtual void VisitBinary(ExpressionBinary b)
		{
			b.Exp1.Accept(this);
			// Saved here because visiting Exp2 replaces result.
			ExpressionNode node = result;
			b.Exp2.Accept(this);
			result = new ExpressionBinary(b.Op, node, result);
		}

		
		public virtual void VisitFunction(ExpressionFunction f)
		{
			ExpressionNode[] parameters = new ExpressionNode[f.Parameters.Length];
			for (int i = 0; i < parameters.Length ; i++)
			{
				f.Parameters[i].Accept(this);
				parameters[i] = result;
			}
			result = new ExpressionFunction(f.Name, parameters);
		}

		public virtual void VisitIn(ExpressionIn j)
		{
			ExpressionNode[] nodes = new ExpressionNode[j.Nodes.Length] ;
			for (int i = 0; i < nodes.Length ; i++)
			{
				j.Nodes[i].Accept(this);
				nodes[i] = result;
			}
			// The list items are copied first and the tested expression last, so result holds the
			// copy of Exp when the new node is built.
			j.Exp.Accept(this);
			result = new ExpressionIn(result, nodes);
		}

		public virtual void VisitInSubQuery(ExpressionInSubquery j)
		{
			j.Exp.Accept(this);			
			// Only the tested expression is visited; the SubQuery object is handed to the new
			// node's constructor as it is.
			result = new ExpressionInSubquery(result, j.SubQuery);
		}

		public virtual void VisitExistsSubQuery(ExpressionExistsSubquery j)
		{			
			result = new ExpressionExistsSubquery(j.SubQuery);
		}

		public virtual void VisitIs(ExpressionIs i)
		{
			i.Exp.Accept(this);
			result = new ExpressionIs(result, i.IsNot, i.What);
		}

		public virtual void VisitLike(ExpressionLike l)
		{
			l.Exp1.Accept(this);
			ExpressionNode node = result;
			l.Exp2.Accept(this);
			result = new ExpressionLike(node, l.IsNotLike, result);
		}


		public virtual void VisitName(ExpressionName n)
		{
			result = new ExpressionName(n.Qualifier, n.Value);
		}

		public virtual void VisitParen(ExpressionParen p)
		{
			p.Exp.Accept(this);
			result = new ExpressionParen(result);
		}

		public virtual void VisitPrimary(ExpressionPrimary p)
		{
			result = new ExpressionPrimary(p.Type, p.Value);
		}


		public virtual void VisitUnary(ExpressionUnary u)
		{
			u.Exp.Accept(this);
			result = new ExpressionUnary(u.Op, result);
		}

		public virtual void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
		{
			// The keys keep case-insensitive lookup, as in the dictionary the parser builds. The
			// qualifier is rebuilt directly rather than through VisitName, so overrides of
			// VisitName do not reach it.
			IDictionary nodes = CollectionsUtil.CreateCaseInsensitiveHashtable(c.Nodes.Count);
	
			foreach(DictionaryEntry en in c.Nodes)
			{
				ExpressionNode e = (ExpressionNode) en.Value;
				e.Accept(this);
				nodes.Add(en.Key, result);
			}
			c.DefaultNode.Accept(this);
			result = new ExpressionCorrelationFilteredNode(
				new ExpressionName(c.Qualifier.Qualifier,c.Qualifier.Value),
				nodes,
				result);
		}
	}
}
