/*
 * Represents an IS test on one operand: What holds the token being tested for and IsNot marks the
 * negated form, and Accept sends the node to the visitor's VisitIs.
 */
namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionIs.
	/// </summary>
	public class ExpressionIs : ExpressionNode
	{
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		public ExpressionNode Exp;

		/// <summary>
		/// True for the negated form; visitors must read it alongside What, because the token alone
		/// does not carry the negation.
		/// </summary>
		public bool	IsNot;

		public ScannerToken What;

		public ExpressionIs()
		{
		}

		public ExpressionIs(
			ExpressionNode	exp,
			bool				isNot,
			ScannerToken	what)
		{
			Exp = exp;
			IsNot = isNot;
			What = what;
		}
		
		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitIs(this);
		}
	}
}
