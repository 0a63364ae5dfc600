/*
 * Rewrites a query expression tree for relational mapping. Evaluate runs a fresh expander over a
 * node and returns the cloned tree together with a list of extra columns collected during the
 * visit. A bare alias becomes that entity's oid expression. A name such as "alias.*" becomes the
 * entity's single key column, and each property of the entity adds its own columns to the side
 * list. Both rewrites resolve the alias through the context's correlations and take the mapping
 * strategy that matches the chosen mapping kind; the base cloner handles every other name.
 */
using System;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;

namespace Mivirio.Object.Relational
{
	public class ExpressionExpander : ExpressionCloner
	{
        /// <summary>
        /// Holds the columns that properties add while an "alias.*" name is expanded, and reaches
        /// callers through Evaluate's newColumns.
        /// </summary>
        private ArrayList listResult;

        private MappingStrategyEnum mappingKind;

        /// <summary>
        /// A new expander per call keeps columns from earlier calls out of the list; newColumns
        /// stays empty when no "*" name was visited.
        /// </summary>
        public static ExpressionNode Evaluate(ExpressionNode n, ObjectPath context, MappingStrategyEnum mappingKind, out IList newColumns)
        {
            ExpressionExpander ee = new ExpressionExpander(context, mappingKind);
            n.Accept(ee);
            newColumns = ee.listResult;
            return ee.result;
        }

        protected ObjectPath context;

		protected ExpressionExpander(ObjectPath context, MappingStrategyEnum mappingKind)
		{
            this.context = context;
            this.mappingKind = mappingKind;
            listResult = new ArrayList();
		}

        public override void VisitName(ExpressionName n)
        {
            // filtre des virtualitems, elles ne sont pas ici (elles peuvent etre dans un where)
            if (n.Value.StartsWith("@"))
                return;

			// An unqualified name must be a from-clause alias, e.g. "p" is replaced by the oid
			// expression for alias p.
			if (n.Qualifier == "")
			{
				string entityName = n.Value;

                Correlation c = (Correlation) context.Correlations[entityName];
   
                if(c == null)
				    throw new Exception("invalid column " + entityName + " : column names should be either the name of an alias as defined in the from clause, in which case it represents the oid of the entity, or the name of a property, qualified by an alias (i.e. \"alias.property\")");

                // recuperer l'entity Factory
                IEntityMappingStrategyProvider entityFactoryProvider = (IEntityMappingStrategyProvider) c.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
                IEntityMappingStrategy entityMappingStrategy = entityFactoryProvider.GetMappingStrategy(mappingKind);
				result = entityMappingStrategy.KeyMappingStrategy.GetOidExpression(entityName); 
			}
			else
				if (n.Value == "*" )
			{
				// For "p.*", the key column replaces the name in the tree, while each property's
				// columns go into listResult rather than into the returned tree.
				Correlation c = (Correlation) context.Correlations[n.Qualifier];

                // recuperer l'entity Factory
                IEntityMappingStrategyProvider entityFactoryProvider = (IEntityMappingStrategyProvider)c.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
                IEntityMappingStrategy entityMappingStrategy = entityFactoryProvider.GetMappingStrategy(mappingKind);
                ExpressionName[] columnNames = entityMappingStrategy.KeyMappingStrategy.GetKeyColumns(n.Qualifier);
                // Only a single key column can stand in for the name, so a compound key throws
                // here.
                if (columnNames.Length != 1)
                    throw new Exception("compound keys cannot be specified in select clause");
                result = columnNames[0];

				foreach(PropertyData pd in c.EntityData.PropertyInfos)
				{
                    IPropertyMappingStrategy propertyFactory = (IPropertyMappingStrategy) pd.GetService(typeof(IPropertyMappingStrategy));
                    propertyFactory.InsertRelationalColumn(listResult, n.Qualifier); // rajouter les ExpressionName a la liste
				}
			}
			else
				base.VisitName(n);

        }

    }
}
