/*
 * Joins two paths under one condition and merges their correlations into a single ordered,
 * case-insensitive dictionary. Evaluation is dispatched to the evaluator's EvaluateCross.
 */
using System;
using System.Collections;

using log4net;
using Mivirio.Expression;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class CrossPath : ObjectPath
	{
		private ObjectPath source1;
		private ObjectPath source2;
		private string alias;
		private ExpressionNode join;
		private bool isOuterJoin;
		private JoinHint m_joinHint;

		/// <summary>
		/// Insertion order is kept, so source1's correlations come before source2's.
		/// </summary>
		private IDictionary correlations = 
			new System.Collections.Specialized.OrderedDictionary(StringComparer.CurrentCultureIgnoreCase);

		public CrossPath(ObjectPath source1,
						 ObjectPath source2, 
						 string alias,
						 ExpressionNode conditionNode,
						 bool isOuterJoin,
                         JoinHint joinHint)
		{
			this.source1 = source1;
			this.source2 = source2;
			this.alias = alias;
			this.join = conditionNode;
			this.isOuterJoin = isOuterJoin;
			m_joinHint = joinHint;

			// With no condition the join is 1 = 1, so every row pair matches, as in a cross
			// product.
			if (join == null)
			{
				join = new ExpressionBinary(ScannerToken.Equal,
					new ExpressionPrimary(ScannerToken.Number, "1"),
					new ExpressionPrimary(ScannerToken.Number, "1"));
			}

			foreach (object key in source1.Correlations.Keys)
			{
				correlations[key] = this.source1.Correlations[key];
			}

			// When source2 is a ScanPath, each of its entries is stored under the alias, so the
			// last one written wins. A key that repeats one from source1 overwrites it.
			foreach (object key in source2.Correlations.Keys)
			{
				correlations[source2 is ScanPath ? alias : key] = this.source2.Correlations[key];
			}

			// Only a caller-supplied condition is validated. The default 1 = 1 is skipped.
			if (conditionNode != null)
				ExpressionValidator.Validate(this, conditionNode);
		}

		public override IDictionary Correlations
		{
			get { return correlations; }
		}

		public override ObjectDomain Domain
		{
			get { return source1.Domain; }
		}

		public ObjectPath Source1
		{
			get { return source1; }
		}

		public ObjectPath Source2
		{
			get { return source2; }
		}

		public string Alias
		{
			get { return alias; }
		}

		public override void EvaluateFrom(IObjectPathEvaluator e)
		{
			e.EvaluateCross(this);
		}

		public bool IsOuterJoin
		{
			get {return isOuterJoin;}
		}

		public JoinHint JoinHint
		{
			get {return m_joinHint;}
		}

		public ExpressionNode JoinCondition
		{
			get 
			{
				return join; 
			}
			// A non-null replacement condition is validated against the merged correlations.
			set 
			{
				join = value;
				if (join != null)
					ExpressionValidator.Validate(this, join);
			}
		}
	}
}
