/*
 * Represents a literal or other single-token value: Type is the scanner token kind and Value its
 * text as a string, with no conversion done here.
 */
using System;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for ExpressionPrimary.
	/// </summary>
	public class ExpressionPrimary : ExpressionNode
	{
		public ScannerToken Type;

		public string Value;

		public ExpressionPrimary()
		{
		}

		public ExpressionPrimary(
			ScannerToken	type,
			string			value)
		{
			Type = type;
			Value = value;
		}

		public override void Accept(IExpressionVisitor visitor)
		{
			visitor.VisitPrimary(this);
		}
	}
}
