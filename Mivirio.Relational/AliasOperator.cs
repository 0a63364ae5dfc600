/*
 * Wraps a RelationalQuery under one alias so that it can act as a relational operator. Each source
 * column is exposed again as an ExpressionName qualified by that alias, and the correlation list
 * holds only the alias. The constructor builds both lists at once. An instance created through the
 * parameterless constructor and then given a source through SourceInfo builds them on the first
 * read of Columns or Correlations instead. Setting Source, directly or through SourceInfo, makes
 * this operator the source's Parent. EvaluateFrom hands the operator to the evaluator's alias
 * handler.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Data;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for AliasOperator.
	/// </summary>
	public class AliasOperator : RelationalOperator
	{
		private RelationalQuery source;
		private StringCollection correlations;
		private string alias;
		private ExpressionName[] columns;

		public AliasOperator()
		{
		}

		public AliasOperator(RelationalQuery source, string alias)
		{
			this.source = source;
			
			if (this.Source != null)
				this.Source.Parent = this;

			this.alias = alias;
			this.correlations = new StringCollection();
			this.correlations.Add(this.Alias);

			// Needs a non-null source, because the array is sized from its DataColumns count.
			this.columns = new ExpressionName[this.Source.DataColumns.Count];
			int i = 0;
			// Each entry is either a DataColumn or, failing that, cast to DataColumnInfo. For
			// example, source columns Id and Name with alias "c" give c.Id and c.Name.
			foreach (object o in Source.DataColumns)
			{
				if (o is DataColumn)
				{
					columns[i++] = new ExpressionName(alias, ((DataColumn)o).ColumnName);
				}
				else 
				{
					columns[i++] = new ExpressionName(alias, ((DataColumnInfo)o).ColumnName);
				}
			}
		}

		public string Alias
		{
			get
			{
				return alias;
			}
			set
			{
				this.alias = value;
			}
		}

		[XmlIgnore]
		public override ICollection Columns 
		{ 
			get
			{
				// an operator read from XML gets its columns from its source
				if (columns == null)
				{
					// Built once and then cached, so a later change to Alias or Source does not
					// change the names already built.
					columns = new ExpressionName[this.Source.DataColumns.Count];
					int i = 0;
					foreach (object o in Source.DataColumns)
						columns[i++] = new ExpressionName(alias, o is DataColumn ? ((DataColumn)o).ColumnName : ((DataColumnInfo)o).ColumnName);
				}

				return columns;
			}
		}

		[XmlIgnore]
		public override StringCollection Correlations 
		{ 
			get
			{
				// Cached on first read, so a later Alias change is not picked up.
				if (correlations == null)
				{
					correlations = new StringCollection();
					correlations.Add(this.Alias);
				}

				return correlations;
			}
		}

		[XmlIgnore]
		public RelationalQuery Source
		{
			get
			{
				return source;
			}
			set
			{
				this.source = value;
				if (Source != null)
					Source.Parent = this;
			}
		}

		/// <summary>
		/// Serialized form of Source. The element name chooses ScanQuery or UnionQuery, and the
		/// setter goes through Source so that Parent is set.
		/// </summary>
		[XmlElement(typeof(ScanQuery))]
		[XmlElement(typeof(UnionQuery))]
		public object SourceInfo
		{
			get
			{
				return source;
			}
			set
			{
				this.Source = (RelationalQuery)value;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateAlias(this);
		}
	}
}
