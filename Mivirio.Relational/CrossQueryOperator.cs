/*
 * Pairs a left operator with a right RelationalQuery under a join condition, an alias, an
 * outer-join flag and a hint, and passes itself to the evaluator's cross-query handler. Unlike
 * CrossOperator, the right query is kept as given and is not wrapped in an AliasOperator. Columns
 * reports only the left source's names, and Correlations caches the left correlations plus the
 * alias. Only the left source has a serialized form (SourceInfo1), since Source2Query is excluded
 * from XML.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for CrossQueryOperator.
	/// </summary>
	public class CrossQueryOperator : RelationalOperator
	{
		private string alias;
		private bool isOuterJoin;
		private RelationalOperator source1;
		private RelationalQuery source2query;
		private ExpressionNode joinCondition;
		private StringCollection correlations;
		private JoinHint m_joinHint;

		public CrossQueryOperator()
		{
		}

		public CrossQueryOperator(RelationalOperator source1, RelationalQuery source2query, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
		{
			this.alias = alias;
			this.source1 = source1;
			
			if (this.source1 != null)
				this.Source1.Parent = this;

			this.source2query = source2query;

			if (this.Source2Query != null)
				this.Source2Query.Parent = this;

			this.joinCondition = joinCondition;
			this.isOuterJoin = isOuterJoin;
			m_joinHint = joinHint;
		}

		public string Alias
		{
			get
			{
				return alias;
			}
			set
			{
				 alias = value;
			}
		}

		[XmlIgnore]
		public override ICollection Columns 
		{ 
			get
			{
				// A fresh list on each read, holding only the left source's names. For example,
				// left names a.Id and a.Name give exactly those two, whatever the right query
				// returns.
				ArrayList columns = new ArrayList();

				foreach (ExpressionName en in source1.Columns)
				{
					columns.Add(en);
				}

				return columns;
			}
		}

		[XmlIgnore]
		public override StringCollection Correlations 
		{ 
			get
			{
				// Cached on first read, so later changes to Alias or Source1 are not reflected.
				if (correlations == null)
				{
					correlations = new StringCollection();
					foreach (string s in Source1.Correlations)
						correlations.Add(s);

					correlations.Add(Alias);
				}

				return correlations;
			}
		}

		[XmlIgnore]
		public RelationalOperator Source1
		{
			get
			{
				return source1;
			}
			set
			{
				this.source1 = value;

				if (this.Source1 != null)
					this.Source1.Parent = this;
			}
		}

		/// <summary>
		/// One-element array under "Source1", where the item element name picks AliasOperator,
		/// JoinOperator or FilterOperator. The setter reads only value[0] and goes through Source1.
		/// </summary>
		[XmlArrayItem(typeof(AliasOperator))]
		[XmlArray("Source1")]
		[XmlArrayItem(typeof(JoinOperator))]
		[XmlArrayItem(typeof(FilterOperator))]
		public object[] SourceInfo1
		{
			get
			{
				object[] objs = new object[1];
				
				objs[0] = source1;

				return objs;
			}
			set
			{
				Source1 = (RelationalOperator)value[0];
			}
		}

		[XmlIgnore]
		public RelationalQuery Source2Query
		{
			get
			{
				return source2query;
			}
			set
			{
				this.source2query = value;

				if (this.source2query != null)
					this.source2query.Parent = this;
			}
		}

		public ExpressionNode JoinCondition
		{
			get
			{
				return joinCondition;
			}
		}

		/// <summary>
		/// Writable here, unlike in CrossOperator. JoinCondition and JoinHint remain read-only and
		/// are not written to XML.
		/// </summary>
		public bool IsOuterJoin
		{
			get
			{
				return isOuterJoin;
			}
			set
			{
				this.isOuterJoin = value;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateCrossQuery(this);
		}

		public JoinHint JoinHint
		{
			get { return m_joinHint; }
		}
	}
}
