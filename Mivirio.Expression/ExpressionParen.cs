/*
 * Represents a parenthesized subexpression as a wrapper around one child node; it keeps grouping
 * visible in the tree, and ExpressionNavigator passes straight through it to Exp.
 */
namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionParen.
	/// </summary>
	public class ExpressionParen : ExpressionNode
	{
		/// <summary>
		/// XmlSerializer writes and reads Exp only as one of the listed types; a node type missing
		/// from this list cannot be serialized in this field.
		/// </summary>
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		public ExpressionNode Exp;

		public ExpressionParen()
		{
		}

		public ExpressionParen(ExpressionNode exp)
		{
			Exp = exp;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitParen(this);
		}
	}
}
