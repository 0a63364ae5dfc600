/*
 * Joins a path with a subquery. The subquery appears as one correlation, named by the alias, over
 * its virtual entity data. Evaluation goes to EvaluateCrossQuery.
 */
using System;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class CrossPathQuery : ObjectPath
	{
		private ObjectPath source1;
		private ObjectQuery source2Query;
		private string alias;
		private ExpressionNode join;
		private bool isOuterJoin;
		private JoinHint m_joinHint;

		private IDictionary correlations = 
			new System.Collections.Specialized.OrderedDictionary(StringComparer.CurrentCultureIgnoreCase);

		public CrossPathQuery(ObjectPath source1,
							  ObjectQuery source2Query, 
							  string alias,
							  ExpressionNode join,
							  bool isOuterJoin,
                              JoinHint joinHint)
		{
			this.source1 = source1;
			this.source2Query = source2Query;
			this.alias = alias;
			this.isOuterJoin = isOuterJoin;
			this.join = join;
			m_joinHint = joinHint;

			foreach (object key in source1.Correlations.Keys)
			{
				correlations[key] = this.source1.Correlations[key];
			}

			// Added after source1's entries, so it replaces any source1 correlation with the same
			// name, whatever its case.
			Correlation correlation = new Correlation(alias, source2Query.VirtualEntityData);
			correlations[alias] = correlation;

			// Runs after the alias entry exists, so the join may refer to subquery columns by
			// alias.
			ExpressionValidator.Validate(this, join);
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

		public ObjectQuery Source2Query
		{
			get { return source2Query; }
		}

		public string Alias
		{
			get { return alias; }
		}

		public bool IsOuterJoin
		{
			get {return isOuterJoin;}
		}

		public ExpressionNode JoinCondition
		{
			get {return join;}
		}

		public override void EvaluateFrom(IObjectPathEvaluator e)
		{
			e.EvaluateCrossQuery(this);
		}

		public JoinHint JoinHint
		{
			get {return m_joinHint;}
		}
	}
}
