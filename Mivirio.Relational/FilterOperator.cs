/*
 * Restricts a source operator by a condition expression. Its Columns and Correlations are the
 * source's own, so a filter adds no names. Source, and SourceInfo as its serialized form, make
 * this operator the source's Parent. Condition is serialized under an element name that picks the
 * expression node type. EvaluateFrom passes the operator to the evaluator's filter handler.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for FilterOperator.
	/// </summary>
	public class FilterOperator : RelationalOperator
	{
		private RelationalOperator source;
		private ExpressionNode condition;

		public FilterOperator()
		{
		}

		public FilterOperator(RelationalOperator source, ExpressionNode condition)
		{
			this.source = source;

			if (this.source != null)
				this.source.Parent = this;

			this.condition = condition;
		}

		[XmlIgnore]
		public override ICollection Columns 
		{ 
			get
			{
				// Needs a source. An instance from the parameterless constructor that never got
				// SourceInfo throws here and in Correlations.
				return source.Columns;
			}
		}

		[XmlIgnore]
		public override StringCollection Correlations 
		{ 
			get
			{
				return Source.Correlations;
			}
		}

		[XmlIgnore]
		public RelationalOperator Source
		{
			get
			{
				return source;
			}
			set
			{
				this.source = value;
				if (this.source != null)
					this.source.Parent = this;
			}
		}
		/// <summary>
		/// The element name picks FilterOperator, JoinOperator or AliasOperator. The setter casts
		/// to RelationalOperator and goes through Source so that Parent is set.
		/// </summary>
		[XmlElement(typeof(FilterOperator))]
		[XmlElement(typeof(JoinOperator))]
		[XmlElement(typeof(AliasOperator))]
		public object SourceInfo
		{
			get
			{
				return source;
			}
			set
			{
				this.Source = (RelationalOperator)value;
			}
		}

		

		/// <summary>
		/// Only a condition whose node is one of these listed types can be written to or read from
		/// XML.
		/// </summary>
		[XmlElement(typeof(ExpressionEscape))]
		[XmlElement(typeof(ExpressionBinary))]
		[XmlElement(typeof(ExpressionIs))]
		[XmlElement(typeof(ExpressionLike))]
		[XmlElement(typeof(ExpressionFunction))]
		[XmlElement(typeof(ExpressionUnary))]
		[XmlElement(typeof(ExpressionParen))]
		[XmlElement(typeof(ExpressionName))]
		[XmlElement(typeof(ExpressionPrimary))]
		public ExpressionNode Condition
		{
			get
			{
				return condition;
			}
			set
			{
				this.condition = value;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateFilter(this);
		}

	}
}
