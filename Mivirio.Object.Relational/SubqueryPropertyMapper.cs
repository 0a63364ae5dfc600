/*
 * Lets a property come from a given select expression, such as a subquery, instead of a table
 * column.
 */
using System.Collections;

using Mivirio.Data;
using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Relational;

namespace Mivirio.Object.Relational
{
    public class SubqueryPropertyMapper: IPropertyMappingStrategy
    {
        private SelectExpression selectExp;

        public SubqueryPropertyMapper(SelectExpression selectExp)
        {
            this.selectExp = selectExp;
        }

        #region IPropertyMappingStrategy Members

        public ExpressionNode GetRelationalExpression(string correlation)
        {
            // Refers to the expression by its alias under the correlation, so the select
            // expression must carry an alias.
            return new ExpressionName(correlation, selectExp.Alias);
        }

        public void InsertRelationalColumn(IList columns, string correlation)
        {
            // The correlation is ignored; the stored expression is added as it is.
            columns.Add(selectExp);
        }

        #endregion
    }
}
