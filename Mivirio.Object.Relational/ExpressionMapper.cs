using System;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;

namespace Mivirio.Object.Relational {
	/// <summary>
	/// This class maps the named references with appropriate relational expressions.
	/// </summary>
	public class ExpressionMapper : ExpressionCloner {

		protected ObjectPath context;
		/// <summary>
		/// Set only while visiting a correlation-filtered node, so that a qualifier naming a child
		/// entity of the filtered correlation can still resolve.
		/// </summary>
		Correlation							currentCorrelationFilter;
		ReferenceData						referenceData;
		bool								mapReferences;
		Hashtable                           htCorrelationOperators;

		/// <summary>
		/// Translates all named references present within the given node into
		/// the appropraite relational expressions.
		/// </summary>
		/// <remarks>
		/// If a name is not matched to a correlation it is considered to
		/// be a local variable of the procedure.
		/// </remarks>
		/// <param name="n">The expression where the translation must be applied.</param>
		/// <param name="context">The match to use to use to find the correlations.</param>
		/// <returns>The node with all named references transformed into relational expressions.</returns>
		public static ExpressionNode Evaluate(ExpressionNode n, ObjectPath context) {
			return Evaluate(n, context, null);
		}

        public static ExpressionNode Evaluate(ExpressionNode n, ObjectPath context, Hashtable htCorrelationOperators)
        {
			ReferenceData refData = null;
			return Evaluate(n, context, false, ref refData, htCorrelationOperators);
		}

		/// <summary>
		/// Translates all named references preset within the given node into
		/// the appropriate relational expressions.
		/// </summary>
		/// <remarks>
		/// If a name is not matched to a correlation it is considered to
		/// be a local variable of the procedure.
		/// mapReferences determines if references should be mapped or not.
		/// </remarks>
		/// <param name="n">The expression where the translation must be done.</param>
		/// <param name="context">The match to use to find the correlations.</param>
		/// <param name="mapReferences">True in order to map and load referenced entities.</param>
		/// <param name="refData">The reference data if any.</param>
		/// <returns>The node with all the named references translated.</returns>
		public static ExpressionNode Evaluate(
			ExpressionNode n, ObjectPath context, bool mapReferences, ref ReferenceData refData)
		{
            return Evaluate(n, context, mapReferences, ref refData, null);
		}

        public static ExpressionNode Evaluate(
            ExpressionNode n, ObjectPath context, bool mapReferences, ref ReferenceData refData, Hashtable htCorrelationOperators)
        {
			ExpressionMapper visitor = new ExpressionMapper(context, true, htCorrelationOperators);
			n.Accept(visitor);			

			refData = visitor.referenceData;

			return visitor.result;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="context">The object path holding the correlations.</param>
		/// <param name="mapReferences">True in order to map references.</param>
        protected ExpressionMapper(ObjectPath context, bool mapReferences, Hashtable htCorrelationOperators)
        {
			this.context						= context;
			this.currentCorrelationFilter		= null;
			this.mapReferences					= mapReferences;
            this.htCorrelationOperators         = htCorrelationOperators;
		}

		/// <summary>
		/// Context dependent mapper to relational expressions.
		/// </summary>
		/// <param name="n">The expressione.</param>
		public override void VisitName(ExpressionName n) {
			// Unqualified names, "*" and every name when there is no context fall through to plain
			// cloning, so they remain local variables of the procedure.
			if (n.Qualifier != "" && context != null && n.Value != "*") {

				Correlation correlation = (Correlation) context.Correlations[n.Qualifier];

				// Not a from-clause alias. Inside a correlation filter, the qualifier may name a
				// child entity of the filtered entity, and a temporary correlation is built for
				// it. Outside a filter this is an error.
				if (correlation == null) {
					if (currentCorrelationFilter == null)
						throw new Exception("qualifier " + n.Qualifier + " not found");

					EntityData entityData = currentCorrelationFilter.EntityData.FindChild(n.Qualifier);
					if (entityData == null)
						throw new Exception("qualifier " + n.Qualifier + " not found");
					correlation = new Correlation(n.Qualifier, entityData);
				}

				PropertyData pd	= null;
				// With mapReferences false, every qualified name is taken as a property, so an
				// unknown name fails here instead of being tried as a reference.
				if (mapReferences == false || correlation.EntityData.PropertyInfos.Contains(n.Value)) {
					pd = correlation.EntityData.PropertyInfos[n.Value];
					IPropertyMappingStrategy ps = (IPropertyMappingStrategy) pd.GetService(typeof(IPropertyMappingStrategy));
					if (ps != null) {
						result = ps.GetRelationalExpression(n.Qualifier);
						return;
		            }
					else {
						// Without a mapping strategy, the property is accepted only if it has a
						// select expression, and the name is kept unchanged.
						if (pd.SelectExpression != null) {
							result = new ExpressionName(n.Qualifier, n.Value);
							return;
						}
						throw new Exception("error in propertyinfo " + n.Value);
					}
				}
				
				if (correlation.EntityData.ReferenceInfos.Contains(n.Value)) {

					ReferenceData reference = correlation.EntityData.ReferenceInfos[n.Value];

					if (reference == null)
						throw new Exception("qualifier " + n.Qualifier + " not found");


					// Choose the alias for the reference expression. A linked correlation supplies
					// the target alias. A reversed link swaps source and target. With neither, the
					// reference name doubles as the alias.
					Correlation referenceCorrelation = (Correlation)correlation.LinkedCorrelations[reference];
					Correlation reversedReferenceCorrelation = (Correlation)correlation.ReversedLinkedCorrelations[reference];
									
                    IReferenceMappingStrategy rs = (IReferenceMappingStrategy) reference.GetService(typeof(IReferenceMappingStrategy));

                    if (referenceCorrelation != null) {
						result = rs.GetRelationalExpression(n.Qualifier, n.Value, referenceCorrelation.Name);
						return;
					}
					else 
					if (reversedReferenceCorrelation != null) {
						result = rs.GetRelationalExpression(reversedReferenceCorrelation.Name, n.Value, n.Qualifier);
						return;
					}
					else {
						result = rs.GetRelationalExpression(n.Qualifier, n.Value, n.Value);
						return;
					}
				}

				// MAP THE REFERENCE AS INVERSE REFERENCE ...
                if (!correlation.NeededInverseRelations.Contains(n.Value))
                {
					correlation.NeededInverseRelations.Add(n.Value);
				}

				// LOOK FOR THE INVERSE REFERENCE...
				ReferenceData item = null;

                // The inverse reference is looked for on the entity named by the value, first
                // through a correlation of that name, then in the root domain, or in the domain
                // itself when there is no root.
                if (context.Correlations.Contains(n.Value))
                {
					Correlation valueCorrelation = (Correlation)context.Correlations[n.Value];
					item = valueCorrelation.EntityData.ReferenceInfos[n.Qualifier];
				}

				if (item == null) {
					EntityData entityData = (context.Domain.RootDomain ?? context.Domain).EntityInfos[n.Value];
					if (entityData != null)
						item = entityData.ReferenceInfos[n.Qualifier];
				}

				// No inverse reference matched, so the name is cloned unchanged.
				if (item == null) {
					base.VisitName(n);
					return;
				}

				IReferenceMappingStrategy referenceStrategy = (IReferenceMappingStrategy) item.GetService(typeof(IReferenceMappingStrategy));
				result = referenceStrategy.GetRelationalExpression(n.Qualifier, n.Value, n.Value); 

			} else
				base.VisitName(n);
		}

		/// <summary>
		/// Saves and restores the previous filter, so nested filters each see their own correlation
		/// and the outer one returns even when visiting throws.
		/// </summary>
		public override void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c) {
			Correlation temp = currentCorrelationFilter;
			try {
				currentCorrelationFilter = context.Correlations[c.Qualifier.Qualifier] as Correlation;
				if (currentCorrelationFilter == null)
					throw new Exception("cannot find correlation \"" + c.Qualifier.Qualifier + "\"");
				base.VisitCorrelationFilteredNode(c);
			} finally {
				currentCorrelationFilter = temp;
			}
		}
	}
}
