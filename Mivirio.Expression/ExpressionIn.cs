/*
 * Defines three membership-style nodes: ExpressionIn tests an expression against a list of value
 * nodes, ExpressionInSubquery tests it against a subquery, and ExpressionExistsSubquery wraps a
 * subquery alone. Each forwards itself to its own visitor method in Accept, and each has a
 * parameterless constructor for XmlSerializer.
 */
namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionIn.
	/// </summary>
	public class ExpressionIn : ExpressionNode
	{
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		public ExpressionNode Exp;

		/// <summary>
		/// The candidate values; ExpressionNavigator visits every entry before Exp, so the array
		/// and its entries must be non-null when the node is navigated.
		/// </summary>
		public ExpressionNode[] Nodes;

		public ExpressionIn()
		{				   
		}

		public ExpressionIn(
			ExpressionNode	exp, 
			ExpressionNode []nodes)
		{
			Exp = exp;
			Nodes = nodes;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitIn(this);
		}
	}

	public class ExpressionExistsSubquery : ExpressionNode
	{
		/// <summary>
		/// Held as a plain object, so its shape is left to whoever builds and consumes the node;
		/// ExpressionNavigator does not descend into it.
		/// </summary>
		public object SubQuery;

		public ExpressionExistsSubquery()
		{				   
		}

		public ExpressionExistsSubquery(
			object subQuery)
		{
			SubQuery = subQuery;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitExistsSubQuery(this);
		}
	}

	public class ExpressionInSubquery : ExpressionNode
	{
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		public ExpressionNode Exp;

		/// <summary>
		/// As in the exists form, the subquery is untyped here; only Exp is walked by
		/// ExpressionNavigator.
		/// </summary>
		public object SubQuery;


		public ExpressionInSubquery()
		{				   
		}

		public ExpressionInSubquery(
			ExpressionNode	exp,
			object			subQuery)
		{
			Exp = exp;
			SubQuery = subQuery;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitInSubQuery(this);
		}
	}

}
