/*
 * Defines the base of the expression tree and three of its node kinds. Each node's Accept calls
 * the visitor method for its own kind, so the cloner, the stringizer and other visitors dispatch
 * without type checks. Nodes are plain holders with public fields, built by the parser and by
 * visitors that copy them.
 */
using System.Collections;
using System.Collections.Generic;


namespace Mivirio.Expression
{
    public abstract class ExpressionNode
    {
        /// <summary>
        /// Double dispatch: each subclass calls the IExpressionVisitor method for its own type and
        /// passes itself.
        /// </summary>
        public abstract void Accept(IExpressionVisitor visitor);        
    }

    public class ExpressionEscape : ExpressionNode
    {
        public string Content;

        public ExpressionEscape()
        {
        }

        public ExpressionEscape(string content)
        {
            Content = content;
        }
        public override void Accept(IExpressionVisitor visitor)
        {
            visitor.VisitEscape(this);
        }

    }

    public class ExpressionCorrelationFilteredNode : ExpressionNode
    {
        /// <summary>
        /// When the parser builds this node, each key is the name written before ':' or '.' inside
        /// the braces, mapped to its parsed expression. DefaultNode holds the single entry written
        /// without such a name.
        /// </summary>
        public IDictionary Nodes;
        public ExpressionNode DefaultNode;
        public ExpressionName Qualifier;

        public ExpressionCorrelationFilteredNode()
        {
        }

        public ExpressionCorrelationFilteredNode(ExpressionName qualifier, IDictionary nodes, ExpressionNode defaultNode)
        {
            Qualifier = qualifier;
            Nodes = nodes;
            DefaultNode = defaultNode;
        }

        public override void Accept(IExpressionVisitor visitor)
        {
            visitor.VisitCorrelationFilteredNode(this);
        }
    }

    public class ExpressionName : ExpressionNode
    {
        public string Qualifier,
               Value;

        public ExpressionName()
        {
        }

        public ExpressionName(string qualifier, string value)
        {
            // strip brackets for mssql frontend
            if (!string.IsNullOrEmpty(qualifier) && qualifier[0] == '[' && qualifier[qualifier.Length-1] == ']')
            {
                // Each part loses one pair of enclosing brackets, so "[Order]" becomes "Order". An
                // empty string, or one that does not both start with '[' and end with ']' (such as
                // "[" alone), is kept as it is.
                qualifier = qualifier.Substring(1, qualifier.Length-2);    
            }
            Qualifier = qualifier;
            if (!string.IsNullOrEmpty(value) && value[0] == '[' && value[value.Length-1] == ']')
            {
                value = value.Substring(1, value.Length-2);    
            }
            
            Value = value;
        }
        public override void Accept(IExpressionVisitor visitor)
        {
            visitor.VisitName(this);
        }
    }
}
