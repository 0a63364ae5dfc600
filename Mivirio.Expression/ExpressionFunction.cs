/*
 * Represents a function call as a name plus an ordered array of argument subtrees, with
 * XmlArrayItem entries listing which node types XmlSerializer may place in the array; Accept
 * routes it to the visitor's VisitFunction.
 */
using System.Xml.Serialization;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionFunction.
	/// </summary>
	public class ExpressionFunction : ExpressionNode
	{
        public string Name;

        [XmlArrayItem(typeof(ExpressionBinary))]
		[XmlArrayItem(typeof(ExpressionLike))]
		[XmlArrayItem(typeof(ExpressionFunction))]
		[XmlArrayItem(typeof(ExpressionEscape))]
		[XmlArrayItem(typeof(ExpressionParen))]
		[XmlArrayItem(typeof(ExpressionPrimary))]
		[XmlArrayItem(typeof(ExpressionUnary))]
		[XmlArrayItem(typeof(ExpressionName))]
		[XmlArrayItem(typeof(ExpressionIs))]
		public ExpressionNode [] Parameters;

		public ExpressionFunction()
		{				   
		}

		/// <summary>
		/// With no arguments after the name, params passes an empty array, so a visitor looping
		/// over Parameters simply does nothing.
		/// </summary>
		public ExpressionFunction(
			string name, 
			params ExpressionNode [] parameters)
		{
			Name = name;
			Parameters = parameters;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitFunction(this);
		}
    }
}
