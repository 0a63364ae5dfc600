/*
 * Restricts an inner path by a condition. It reuses the inner path's correlations and domain and
 * dispatches to EvaluateFilter. The condition is not validated here.
 */
using System;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class FilterPath : ObjectPath
	{
		private ObjectPath innerQuery;
		private ExpressionNode condition;

		public FilterPath(ObjectPath innerQuery, ExpressionNode condition)
		{
			this.innerQuery = innerQuery;
			this.condition = condition;
		}

		override public IDictionary Correlations
		{
			get {return innerQuery.Correlations;}
		}

		public override ObjectDomain Domain
		{
			get {return innerQuery.Domain;}
		}

		public ObjectPath InnerQuery
		{
			get {return innerQuery;}
		}

		public ExpressionNode Condition
		{
			get {return condition;}
		}

		public override void EvaluateFrom(IObjectPathEvaluator e)
		{
			e.EvaluateFilter(this);
		}
	}
}
