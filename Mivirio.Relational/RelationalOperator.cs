/*
 * Base of the operator tree. Each subclass reports its output Columns and Correlations, and in
 * EvaluateFrom it calls the matching method of an IRelationalOperatorEvaluator. The builder
 * methods make this operator the left or only input of a new filter, sort, projection, join,
 * cross, cross-query, intersect or minus node, so calls can be chained. Each of those node
 * constructors sets this operator's Parent back to the new node. Tag is written to XML; Parent is
 * excluded and is set again by the source setters when an operator is read.
 */
using System.Xml.Serialization;
using Mivirio.Expression;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Relational
{
	/// <summary>
	/// Summary description for RelationalOperator.
	/// </summary>
	public abstract class RelationalOperator
	{
		private object tag;
		/// <summary>
		/// Typed as object. The nodes shown set it when they take this operator as a source.
		/// </summary>
		private object parent;

		[XmlIgnore]
		public abstract ICollection Columns { get; }
        [XmlIgnore]
		public abstract StringCollection Correlations { get; }

		public abstract void EvaluateFrom(IRelationalOperatorEvaluator e);
		/// <summary>
		/// Parses the text with a new ExpressionParser into a condition node, then builds the same
		/// FilterOperator as the overload below.
		/// </summary>
		public virtual RelationalOperator Filter(string condition)
		{
			ExpressionParser p = new ExpressionParser();
			return new FilterOperator(this, p.ParseCondition(condition));
		}
		public virtual RelationalOperator Filter(ExpressionNode condition)
		{
			return new FilterOperator(this, condition);
		}

		/// <summary>
		/// Returns a RelationalQuery rather than an operator, so a projection ends an operator
		/// chain.
		/// </summary>
		public virtual RelationalQuery Project(ICollection columns)
		{
			return new ProjectQuery(this, columns);
		}

		public virtual RelationalQuery Project(params SelectExpression[] columns)
		{
			return new ProjectQuery(this, columns);
		}

		public virtual RelationalOperator Sort(SortExpression[] sortList)
		{
			return new SortOperator(this, sortList);
		}
		public RelationalOperator Join(bool isOuter, string column1, RelationalQuery source2, string column2, string correlation, JoinHint joinHint)
		{
			return new JoinOperator(isOuter, this, column1, source2, column2, correlation, joinHint);
		}

		public RelationalOperator Join(bool isOuter, string column1, RelationalQuery source2, string column2, string correlation, string alias, JoinHint joinHint)
		{
			return new JoinOperator(isOuter, this, column1, source2, column2, correlation, alias, joinHint);
		}

		public RelationalOperator Cross(RelationalOperator source2, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
		{
			return new CrossOperator(this, source2, alias, joinCondition, isOuterJoin, joinHint);
		}

		public RelationalOperator CrossQuery(RelationalQuery source2Query, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
		{
			return new CrossQueryOperator(this, source2Query, alias, joinCondition, isOuterJoin, joinHint);
		}

		public RelationalOperator Intersect(string correlation1, string column1, RelationalOperator source2, string correlation2, string column2)
		{
			return new IntersectOperator(this, correlation1, column1, source2, correlation2, column2);
		}

		public RelationalOperator Minus(string correlation1, string column1, RelationalOperator source2, string correlation2, string column2)
		{
			return new IntersectOperator(this, correlation1, column1, source2, correlation2, column2, true);
		}

		/// <summary>
		/// Wraps the given source, not this operator; the instance it is called on plays no part.
		/// </summary>
		public RelationalOperator GroupBy(RelationalOperator source, SelectExpression[] select, GroupByExpression[] groupBy, HavingExpression having)
		{
			return new GroupByOperator(source, select, groupBy, having);
		}

		/// <summary>
		/// Wraps this operator in an UnqualifierQuery so that it can be used where a
		/// RelationalQuery is needed, such as the right side of Join.
		/// </summary>
		public RelationalQuery AsQuery()
		{
			return new UnqualifierQuery(this);
		}
		
		public object Tag
		{
			get 
			{
				return tag;
			}
			set
			{
				this.tag = value;
			}
		}

		[XmlIgnore]
		public object Parent
		{
			get 
			{
				return parent;
			}
			set
			{
				this.parent = value;
			}
		}
	}
}
