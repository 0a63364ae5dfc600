/*
 * Parse failure that carries, besides its message and inner exception, a position and a character
 * array supplied by the thrower.
 */
using System;

namespace Mivirio.Object.Query
{
	public class ParseException : Exception
	{
		public int Pos;
		public char[] CharArray;

		public ParseException(string message, Exception inner, int pos, char[] charArray)
			: base(message, inner)
		{
			this.Pos = pos;
			this.CharArray = charArray;
		}
	}
}
