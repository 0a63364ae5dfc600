/*
 * Walks an expression tree and checks every name against a path's correlations. Along the way it
 * records on each correlation the relations that the names require.
 */
using System;

using Mivirio.Expression;

namespace Mivirio.Object.Query
{
	public class ExpressionValidator : ExpressionNavigator
	{
		public static void Validate(ObjectPath path, ExpressionNode en)
		{
			ExpressionValidator ev = new ExpressionValidator(path);
			en.Accept(ev);
		}

		private ObjectPath path;

		private ExpressionValidator(ObjectPath path)
		{
			this.path = path;
		}

		/// <summary>
		/// An unqualified name passes only if it starts with "@" or is itself a correlation name. A
		/// qualified name needs a known correlation. A property name then passes. A multi-valued
		/// reference is recorded once in NeededRelations, and any other member is appended,
		/// possibly more than once, to NeededInverseRelations.
		/// </summary>
		public override void VisitName(ExpressionName n)
		{
			if (n.Qualifier == "")
			{
				string name = n.Value;

				if (!name.StartsWith("@") && path.Correlations[name] == null)
					throw new Exception("Illegal use of unqualified name " + n.Value + ": all names should be qualified");
				return;
			}

			string correlation = n.Qualifier;
			
			Correlation correlationInfo = (Correlation) path.Correlations[correlation];

			if (correlationInfo == null)
			{
				throw new Exception("Unknown correlation " + n.Qualifier);
			}

			if (correlationInfo.EntityData.PropertyInfos.Contains(n.Value)) 
				return;

			if (correlationInfo.EntityData.ReferenceInfos.Contains(n.Value))
			{
				Domain.ReferenceData referenceInfo = correlationInfo.EntityData.ReferenceInfos[n.Value];

				if (!referenceInfo.IsSingleReference 
					&& !correlationInfo.NeededRelations.Contains(referenceInfo))
				{
					correlationInfo.NeededRelations.Add(referenceInfo, n);
				}
			}
			else
			{
				correlationInfo.NeededInverseRelations.Add(n.Value);
			}
		}

		/// <summary>
		/// Empty override, so names inside correlation-filtered nodes are not checked or recorded.
		/// </summary>
		public override void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
		{
		}
	}
}
