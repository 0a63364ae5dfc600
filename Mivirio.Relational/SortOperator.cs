/*
 * Orders a source operator by a list of sort expressions and passes the work to the evaluator's
 * sort handler. Column and correlation names come straight from the source, since sorting adds
 * none. The constructor makes this operator the source's Parent.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for SortOperator.
	/// </summary>
	public class SortOperator : RelationalOperator
	{
		private RelationalOperator source;
		private SortExpression[] sortOrder;

		public SortOperator(RelationalOperator source, SortExpression[] sortOrder)
		{
			this.source = source;

			if (this.source != null)
				this.source.Parent = this;

			this.sortOrder = sortOrder;
		}

		/// <summary>
		/// Leaves Source null with no setter, so Columns and Correlations throw on such an
		/// instance.
		/// </summary>
		public SortOperator()
		{
		}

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

		public SortExpression[] SortOrder
		{
			get
			{
				return sortOrder;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateSort(this);
		}
	}
}
