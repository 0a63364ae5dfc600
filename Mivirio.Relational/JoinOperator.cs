/*
 * Joins a left operator to a RelationalQuery by one column on each side, with a correlation, an
 * alias, an outer-join flag and a join hint for the evaluator's join handler. Columns is rebuilt
 * on each read: the left source's names come unchanged, then each of the right query's data
 * columns qualified by Alias. Correlations caches the left correlations plus Alias. Setting
 * Source1 or Source2, directly or through the one-element SourceInfo arrays the XML serializer
 * uses, makes this operator the child's Parent.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Data;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for JoinOperator.
	/// </summary>
	public class JoinOperator : RelationalOperator
	{
		private string alias;
		private bool isOuterJoin;
		private RelationalOperator source1;
		private string column1;
		private RelationalQuery source2;
		private string column2;
		/// <summary>
		/// Stored for the evaluator. Columns and Correlations use alias, not this value.
		/// </summary>
		private string correlation;
		private StringCollection correlations;
		private JoinHint m_joinHint;

		public JoinOperator()
		{
		}

		/// <summary>
		/// Chains with an empty alias, so the right-side columns and the added correlation use an
		/// empty string.
		/// </summary>
		public JoinOperator(bool isOuter, RelationalOperator source1, string column1, RelationalQuery source2, string column2, string correlation, JoinHint joinHint)
			: this(isOuter, source1, column1, source2, column2, correlation, "", joinHint)
		{
		}
		
		public JoinOperator(bool isOuterJoin, RelationalOperator source1, string column1, RelationalQuery source2, string column2, string correlation, string alias, JoinHint joinHint)
		{
			this.alias = alias;
			this.isOuterJoin = isOuterJoin;
			this.source1 = source1;

			if (this.source1 != null)
				this.source1.Parent = this;

			this.column1 = column1;
			this.source2 = source2;

			if (this.source2 != null)
				this.source2.Parent = this;

			this.column2 = column2;
			this.correlation = correlation;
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
				foreach (ExpressionName en in source1.Columns)
					columns.Add(en);

				// Right-side names come from the query's DataColumns, each a DataColumn or a
				// DataColumnInfo. For example, query columns Id and Total with Alias "o" append
				// o.Id and o.Total after the left names.
				foreach (object o in source2.DataColumns)
				{
					if (o is DataColumn)
					{
						columns.Add(new ExpressionName(this.Alias, ((DataColumn)o).ColumnName));
					}
					else
					{
						columns.Add(new ExpressionName(this.Alias, ((DataColumnInfo)o).ColumnName));
					}					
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
				// The right query adds only Alias.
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
		/// One-element array under "Source1", where the item element name picks FilterOperator,
		/// AliasOperator or JoinOperator. The setter reads only value[0].
		/// </summary>
		[XmlArrayItem(typeof(FilterOperator))]
		[XmlArray("Source1")]
		[XmlArrayItem(typeof(AliasOperator))]
		[XmlArrayItem(typeof(JoinOperator))]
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

		

		public string Column1
		{
			get
			{
				return column1;
			}
			set
			{
				this.column1 = value;
			}
		}

		[XmlIgnore]
		public RelationalQuery Source2
		{
			get
			{
				return source2;
			}
			set
			{
				this.source2 = value;

				if (Source2 != null)
					Source2.Parent = this;
			}
		}

		/// <summary>
		/// The right side can be read back from XML only as a UnionQuery or a ScanQuery, again as a
		/// one-element array.
		/// </summary>
		[XmlArrayItem(typeof(UnionQuery))]
		[XmlArrayItem(typeof(ScanQuery))]
		[XmlArray("Source2")]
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
				Source2 = (RelationalQuery)value[0];
			}
		}

		public string Column2
		{
			get
			{
				return column2;
			}
			set
			{
				this.column2 = value;
			}
		}

		public string Correlation
		{
			get
			{
				return correlation;
			}
			set
			{
				this.correlation = value;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateJoin(this);
		}

		/// <summary>
		/// Has no setter, so it is fixed by the constructor and not written to XML.
		/// </summary>
		public JoinHint JoinHint
		{
			get { return m_joinHint; }
		}
	}
}
