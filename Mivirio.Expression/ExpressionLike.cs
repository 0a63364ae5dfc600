/*
 * Represents a LIKE comparison between two operand subtrees, with IsNotLike marking the negated
 * form; Accept routes the node to VisitLike, and ExpressionNavigator walks Exp1 before Exp2.
 */
using System;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionLike.
	/// </summary>
	public class ExpressionLike : ExpressionNode
	{
		/// <summary>
		/// Exp1 and Exp2 take the same node types, so every XmlSerializer element name ends in 1 or
		/// 2 to show which field it fills; these names are part of the stored XML, so changing one
		/// breaks reading XML written earlier.
		/// </summary>
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionUnary),		ElementName = "ExpressionUnary1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionPrimary),	ElementName = "ExpressionPrimary1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionBinary),		ElementName = "ExpressionBinary1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionIs),			ElementName = "ExpressionIs1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionLike),		ElementName = "ExpressionLike1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionFunction),	ElementName = "ExpressionFunction1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionName),		ElementName = "ExpressionName1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionEscape),		ElementName = "ExpressionEscape1")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionParen),		ElementName = "ExpressionParen1")]
		public ExpressionNode Exp1;

		/// <summary>
		/// False for a plain LIKE and true for NOT LIKE; visitors that evaluate the node must check
		/// it themselves, because nothing else in the node records the negation.
		/// </summary>
		public bool						IsNotLike;

		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionIs),			ElementName = "ExpressionIs2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionParen),		ElementName = "ExpressionParen2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionPrimary),	ElementName = "ExpressionPrimary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionUnary),		ElementName = "ExpressionUnary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionBinary),		ElementName = "ExpressionBinary2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionLike),		ElementName = "ExpressionLike2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionFunction),	ElementName = "ExpressionFunction2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionName),		ElementName = "ExpressionName2")]
		[System.Xml.Serialization.XmlElement(Type = typeof(ExpressionEscape),		ElementName = "ExpressionEscape2")]
		public ExpressionNode				Exp2;

		/// <summary>
		/// Needed by XmlSerializer, which sets the three public fields after creating the object.
		/// </summary>
		public ExpressionLike()
		{				   
		}

		public ExpressionLike(
			ExpressionNode exp1, 
			bool isNotLike,
			ExpressionNode exp2)
		{
			Exp1 = exp1;
			IsNotLike = isNotLike;
			Exp2 = exp2;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitLike(this);
		}
	}
}
