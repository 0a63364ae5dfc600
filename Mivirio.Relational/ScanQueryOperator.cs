/*
 * Exposes a RelationalQuery as an operator under an alias. Its alias-qualified column names and
 * its one-entry correlation list are built once, in the constructor. Unlike AliasOperator, nothing
 * rebuilds them later. An instance from the parameterless constructor therefore reports null for
 * both, and setting ScanQuery or Alias afterwards leaves them as they were. EvaluateFrom goes to
 * the evaluator's scan-query handler.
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
	/// Summary description for ScanQueryOperator.
	/// </summary>
	public class ScanQueryOperator : RelationalOperator
	{
		private string alias;
		private RelationalQuery scanQuery;
		/// <summary>
		/// Declared as ExpressionNode[], but the constructor fills it only with ExpressionName.
		/// </summary>
		private ExpressionNode[] columns;
		private StringCollection correlations;

		public ScanQueryOperator()
		{
		}

		public ScanQueryOperator(RelationalQuery scanQuery, string alias)
		{
			this.alias = alias;
			this.scanQuery = scanQuery;
			if (scanQuery != null) scanQuery.Parent = this;
			this.correlations = new StringCollection();
			this.correlations.Add(this.Alias);

			// Needs a non-null scanQuery. For example, query columns Id and Qty with alias "s"
			// give s.Id and s.Qty.
			this.columns = new ExpressionName[scanQuery.DataColumns.Count];
			int i = 0;
			foreach (object o in scanQuery.DataColumns)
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
				 alias = value;
			}
		}

		[XmlIgnore]
		public override ICollection Columns 
		{ 
			get
			{
				return columns;
			}
		}

		[XmlIgnore]
		public override StringCollection Correlations 
		{ 
			get
			{
				return correlations;
			}
		}

		[XmlIgnore]
		public RelationalQuery ScanQuery
		{
			get
			{
				return scanQuery;
			}
			set
			{
				this.scanQuery = value;
				if (this.scanQuery != null)
					this.scanQuery.Parent = this;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateScanQueryOperator(this);
		}

	}
}
