/*
 * Represents a binary operation as a node holding an operator token and two operand subtrees,
 * built either through the three-argument constructor or by XmlSerializer through the empty one.
 * Accept hands the node to the visitor's VisitBinary, so a walker such as ExpressionNavigator
 * decides how and in what order the operands are visited.
 */
using System;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionBinary.
	/// </summary>
	public class ExpressionBinary : ExpressionNode
	{
		public ScannerToken Op;
		
		/// <summary>
		/// Both operands accept the same node types, so each element name carries a 1 or 2 suffix
		/// to tell XmlSerializer which field an element belongs to; the names, spelling included,
		/// are the serialized format, and renaming one changes what XML is read and written.
		/// </summary>
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionIs),			ElementName = "ExpressionIs1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionUnary),		ElementName = "ExpressionUnary1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionBinary),		ElementName = "ExpressionBinary1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionLike),		ElementName = "ExpressionLike1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionFunction),	ElementName = "ExpressionFunction1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionName),		ElementName = "ExpessionName1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionEscape),	ElementName = "ExpressionEscape1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionParen),		ElementName = "ExpressionParen1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionPrimary),	ElementName = "ExpressionPrimary1")]
		public ExpressionNode	Exp1;

		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionParen),		ElementName = "ExpressionParen2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionFunction),	ElementName = "ExpressionFunction2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionEscape),		ElementName = "ExpressionEscape2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionName),		ElementName = "ExpressionName2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionPrimary),	ElementName = "ExpressionPrimary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionUnary),		ElementName = "ExpressionUnary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionBinary),		ElementName = "ExpressionBinary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionIs),			ElementName = "ExpressionIs2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionLike),		ElementName = "ExpressionLike2")]
		public ExpressionNode	Exp2;

		/// <summary>
		/// Required by XmlSerializer, which fills the public fields after construction.
		/// </summary>
		public ExpressionBinary()
		{
		}

		public ExpressionBinary(
			ScannerToken op,
			ExpressionNode exp1,
			ExpressionNode exp2)
		{
			Op = op;
			Exp1 = exp1;
			Exp2 = exp2;
		}

		/// <summary>
		/// Double dispatch: the visitor's overload for binary nodes runs with this node.
		/// </summary>
		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitBinary(this);
		}
	}
}
