/*
 * Holds a source operator together with the select list, the grouping expressions and the having
 * clause of a grouped query, and passes itself to the evaluator's group-by handler. Columns and
 * Correlations come straight from the source, not from the select list. All parts are read-only
 * and are set only by the constructor, which makes this operator the source's Parent.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for GroupByOperator.
	/// </summary>
	public class GroupByOperator : RelationalOperator
	{
		private RelationalOperator source;
		private GroupByExpression[] groupBy;
		private SelectExpression[] selectColumns;
		private HavingExpression having;

		public GroupByOperator(RelationalOperator source, SelectExpression[] selectColumns, GroupByExpression[] groupBy, HavingExpression having)
		{
			this.source = source;

			if (this.source != null)
				this.source.Parent = this;

			this.groupBy = groupBy;
			this.having = having;
			this.selectColumns = selectColumns;
		}

		/// <summary>
		/// Leaves Source null, and there is no setter, so Columns and Correlations throw on such an
		/// instance.
		/// </summary>
		public GroupByOperator()
		{
		}

		/// <summary>
		/// Reports every source column even when the select list names fewer.
		/// </summary>
		public override ICollection Columns 
		{ 
			get
			{
				return this.Source.Columns;
			}
		}

		public override StringCollection Correlations 
		{ 
			get
			{
				return this.Source.Correlations;
			}
		}

		public RelationalOperator Source
		{
			get
			{
				return source;
			}
		}

		public GroupByExpression[] GroupByColumns
		{
			get
			{
				return groupBy;
			}
		}

		public SelectExpression[] SelectColumns
		{
			get
			{
				return selectColumns;
			}
		}

		public HavingExpression Having
		{
			get
			{
				return having;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateGroupBy(this);
		}
	}
}
