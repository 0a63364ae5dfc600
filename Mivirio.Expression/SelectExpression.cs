/*
 * Parses a select list into SelectExpression items, each an expression from ExpressionParser with
 * an optional alias. The list parser scans before each item and continues while a comma follows,
 * and the string overload wraps the whole parse, requires the input to end there, and adds the
 * scanner position to any error message.
 */
using System;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for SelectExpression.
	/// </summary>
	public class SelectExpression
	{
		[System.Xml.Serialization.XmlElement(typeof(ExpressionName))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionUnary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionIs))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionLike))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionFunction))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionBinary))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionEscape))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionParen))]
		[System.Xml.Serialization.XmlElement(typeof(ExpressionPrimary))]
		public ExpressionNode Expr;

		public string Alias;

		public SelectExpression()
		{				   
		}

		public SelectExpression(ExpressionNode expr, string alias)
		{
			Expr = expr;
			Alias = alias;
		}

		/// <summary>
		/// Same as the other constructor with the arguments swapped; both set the same two fields.
		/// </summary>
		public SelectExpression(string alias, ExpressionNode expr)
		{
			Expr = expr;
			Alias = alias;
		}

        public static SelectExpression ParseSelectExpression(Scanner scanner)
		{
			ExpressionParser parser = new ExpressionParser();
			ExpressionNode expr = parser.ParseRowValueConstructor(scanner);
			// Empty string, not null, when no alias is given.
			string alias = "";
			if (scanner.Token == ScannerToken.As)
			{
				scanner.Scan();
				if (scanner.Token != ScannerToken.Name)
				{
					throw new Exception("name expected");
				}
			}

			// An alias may follow AS or stand alone after the expression, so "price AS p" and
			// "price p" both give alias p; a bracketed alias loses its brackets through GetString.
			if (scanner.Token == ScannerToken.Name)
			{
				alias = scanner.GetString();
				scanner.Scan();
			}
			return new SelectExpression(expr, alias);
		}

        public static SelectExpression [] ParseSelectExpressionList(Scanner scanner)
		{
			System.Collections.IList list = new System.Collections.ArrayList();
			do
			{
				scanner.Scan();
				list.Add(ParseSelectExpression(scanner));
			}while (scanner.Token == ScannerToken.Comma);
			SelectExpression [] selectExpressions = new SelectExpression[list.Count];
			list.CopyTo(selectExpressions, 0);
			return selectExpressions;
		}

		public static SelectExpression [] ParseSelectExpressionList(string s)
		{
			Scanner scanner = new Scanner(s);
			try 
			{
				SelectExpression [] selectExpressions = ParseSelectExpressionList(scanner);
				if (scanner.Token != ScannerToken.End)
				{
					throw new Exception("syntax error");
				}
				return selectExpressions;
			}
			catch (Exception ex)
			{
				// Wraps any failure as, for example, "syntax error (pos = 12)", keeping the
				// original as the inner exception; pos is where scanning stopped.
				throw new Exception(ex.Message + " (pos = " + scanner.Pos + ")", ex);
			}
		}
    }
}
