/*
 * Combines two operators under a join condition, and carries an outer-join flag and a join hint
 * for the evaluator's cross handler. Columns is rebuilt on each read: the left source's names come
 * unchanged, then the right source's names, requalified with this operator's alias. Correlations
 * caches the left side's correlations plus the alias. The constructor that takes a RelationalQuery
 * wraps it in an AliasOperator with the same alias and uses that as the right source. SourceInfo1
 * and SourceInfo2 are the one-element arrays the XML serializer writes, and their setters go
 * through Source1 and Source2 so that Parent is set.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for CrossOperator.
	/// </summary>
	public class CrossOperator : RelationalOperator
	{
		private string alias;
		private RelationalOperator source1;
		private RelationalOperator source2;
		/// <summary>
		/// Set only by the query constructor or by Source2Query. Columns and Correlations read
		/// Source2, not this field.
		/// </summary>
		private RelationalQuery source2query;
		private ExpressionNode joinCondition;
        private bool isOuterJoin;
		private StringCollection correlations;
		private JoinHint m_joinHint;

		public CrossOperator()
		{
		}

		public CrossOperator(RelationalOperator source1, RelationalOperator source2, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
		{
			this.alias = alias;
			this.source1 = source1;

			if (this.source1 != null)
				this.source1.Parent = this;

			this.source2 = source2;

			if (this.source2 != null)
				this.source2.Parent = this;

			this.joinCondition = joinCondition;
			this.isOuterJoin = isOuterJoin;
			m_joinHint = joinHint;
		}

		public CrossOperator(RelationalOperator source1, RelationalQuery source2query, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
		{
			this.alias = alias;
			this.source1 = source1;

			if (this.source1 != null)
				this.source1.Parent = this;

			this.source2query = source2query;

			if (this.source2query != null)
				this.source2query.Parent = this;
			// The AliasOperator constructor resets the query's Parent to itself, overriding the
			// assignment just above. The Source2 setter then makes this operator the alias
			// operator's Parent.
			this.Source2 = new AliasOperator(source2query, alias);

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
				ArrayList columns = new ArrayList();

				ExpressionName en;
				foreach (ExpressionName original in source1.Columns)
				{
					en = original;
                    columns.Add(en);
				}

				// Each right-side name keeps its Value but takes Alias as its qualifier. For
				// example, right column t.Price with alias "x" becomes x.Price. Left names are
				// added as the same ExpressionName objects.
				foreach (ExpressionName original in source2.Columns)
				{
					en = original;
                    columns.Add(new ExpressionName(this.Alias, en.Value));
				}
				return columns;
			}
		}

		

		[XmlIgnore]
		public override StringCollection Correlations 
		{ 
			get
			{
				if (correlations == null)
				{
					correlations = new StringCollection();
					// The right side adds no correlations of its own; only Alias stands for it.
					// The list is cached on first read, so later changes to Alias or Source1 are
					// not reflected.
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

				if (this.source1 != null)
					this.source1.Parent = this;
			}
		}

		/// <summary>
		/// Written as a one-element array under a "Source1" element, where the item element name
		/// picks JoinOperator, AliasOperator or FilterOperator. The setter reads only value[0].
		/// </summary>
		[XmlArrayItem(typeof(JoinOperator))]
		[XmlArray("Source1")]
		[XmlArrayItem(typeof(AliasOperator))]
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
		public RelationalOperator Source2
		{
			get
			{
				return source2;
			}
			set
			{
				this.source2 = value;

				if (this.Source2 != null)
					this.Source2.Parent = this;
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

				if (this.Source2Query != null)
					this.Source2Query.Parent = this;
			}
		}

		/// <summary>
		/// JoinCondition, IsOuterJoin and JoinHint have no setter, so they are fixed by the
		/// constructor and the XML serializer does not write them.
		/// </summary>
		public ExpressionNode JoinCondition
		{
			get
			{
				return joinCondition;
			}
		}

		public bool IsOuterJoin
		{
			get
			{
				return isOuterJoin;
			}
		}

		/// <summary>
		/// Same one-element array scheme as SourceInfo1, under a "Source2" element.
		/// </summary>
		[XmlArray("Source2")]
		[XmlArrayItem(typeof(FilterOperator))]
		[XmlArrayItem(typeof(JoinOperator))]
		[XmlArrayItem(typeof(AliasOperator))]
		public object[] SourceInfo2
		{
			get
			{
				object[] objs = new object[1];
				
				objs[0] = source2;

				return objs;
			}
			set
			{
				Source2 = (RelationalOperator)value[0];
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateCross(this);
		}

		public JoinHint JoinHint
		{
			get { return m_joinHint; }
		}
	}
}
