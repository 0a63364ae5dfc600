/*
 * Represents a prefix operator applied to one operand subtree, pairing the operator token with the
 * child; Accept routes it to VisitUnary, and ExpressionNavigator visits only the operand.
 */
namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionUnary.
	/// </summary>
	public class ExpressionUnary : ExpressionNode
	{
		public ScannerToken Op;

		/// <summary>
		/// XmlSerializer picks the element name from the runtime type of Exp, so a new node kind
		/// has to be added here before it can be stored.
		/// </summary>
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		public ExpressionNode Exp;

		public ExpressionUnary()
		{
		}

		public ExpressionUnary(
			ScannerToken	op,
			ExpressionNode	exp)
		{
			Op = op;
			Exp = exp;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitUnary(this);
		}
	}
}
