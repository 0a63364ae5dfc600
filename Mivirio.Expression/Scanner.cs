/*
 * Splits an expression string into tokens one at a time: Scan skips whitespace, records where the
 * token starts, advances pos past it and sets Token, while GetString returns the text of the last
 * token. Parsers read Token after each Scan and can peek with NextToken, which scans ahead and
 * then restores position, start and token. The text is copied with a trailing '\0' sentinel that
 * the single-character lookaheads rely on instead of length checks. Keywords are matched
 * case-insensitively, and an unrecognised character becomes an Unexpected token rather than an
 * error.
 */
using System;

namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for Scanner.
	/// </summary>
	public class Scanner
	{
		private char [] text;

		private int start;

		private int pos;

		private ScannerToken token;

		private object tag;

		public Scanner(string text)
		{
			// One extra slot for the sentinel; for input "a<" the check after '<' reads text[2],
			// the '\0', rather than running past the end.
			this.text = new char[text.Length + 1];
			text.CopyTo(0, this.text, 0, text.Length);
			this.text[text.Length] = '\0';
			pos = 0;
		}

		public string GetString()
		{
			return GetString(start, pos - start);
		}

		public string GetString(int start, int count)
		{
			// Bracketed names keep their brackets in the text, so they are trimmed here: "[my
			// col]" spans 8 characters and yields the 6-character "my col". The test uses the
			// current Token, whatever range is passed in.
			if (Token == ScannerToken.Name && text[start] == '[')
			{
				return new string(text, start + 1, count - 2);
			}
			else
			{
				return new string(text, start, count);
			}
		}

		public void Scan()
		{
			ScanWhite();
			start = pos;
			switch (text[pos])
			{
				case '\0':
				{
					// A '\0' before the final slot is a null character inside the input itself and
					// is reported as Unexpected; only the sentinel gives End.
					if (pos != text.Length - 1)
					{
						token = ScannerToken.Unexpected;
					}
					else
					{
						token = ScannerToken.End;
					}
					// pos moves past the '\0' even at End, so after End pos equals the array
					// length.
					pos += 1;
					break;
				}
				case '&':
				{
					pos += 1;
					token = ScannerToken.BitWiseAnd;
					break;
				}
				case '|':
				{
					pos += 1;
					token = ScannerToken.BitWiseOr;
					break;
				}
				case '~':
				{
					pos += 1;
					token = ScannerToken.BitWiseNot;
					break;
				}
				case '(':
				{
					pos += 1;
					token = ScannerToken.LeftParen;
					break;
				}
				case ')':
				{
					pos += 1;
					token = ScannerToken.RightParen;
					break;
				}
				case '{':
				{
					pos += 1;
					token = ScannerToken.LeftBrace;
					break;
				}
				case '}':
				{
					pos += 1;
					token = ScannerToken.RightBrace;
					break;
				}
				case '.':
				{
					pos += 1;
					token = ScannerToken.Period;
					break;
				}
				case ',':
				{
					pos += 1;
					token = ScannerToken.Comma;
					break;
				}
				case '[':
				{
					ScanEscapedName(']');
					break;
				}
				case '+':
				{
					pos += 1;
					token = ScannerToken.PlusSign;
					break;
				}
				case '-':
				{
					pos += 1;
					token = ScannerToken.MinusSign;
					break;
				}
				case '*':
				{
					pos += 1;
					token = ScannerToken.Asterisk;
					break;
				}
				case '/':
				{
					pos += 1;
					token = ScannerToken.Solidus;
					break;
				}
				case '=':
				{
					token = ScannerToken.Eq;
					pos += 1;
					break;
				}
				case '<':
				{
					pos += 1;
					// Two-character operators are chosen by one character of lookahead: "<>" gives
					// Ne, "<=" gives Le, otherwise Lt with pos just after '<'.
					if (text[pos] == '>')
					{
						pos += 1;
						token = ScannerToken.Ne;
					}
					else if (text[pos] == '=')
					{
						pos += 1;
						token = ScannerToken.Le;
					}
					else
					{
						token = ScannerToken.Lt;
					}
					break;
				}
				case '>':
				{
					pos += 1;
					if (text[pos] == '=')
					{
						pos += 1;
						token = ScannerToken.Ge;
					}
					else
					{
						token = ScannerToken.Gt;
					}
					break;
				}
				case '#':
				{
					ScanDate();
					break;
				}
				case '\'':
				{
					ScanString('\'');
					break;
				}
				case '"':
				{
					ScanString('"');
					break;
				}
				case ':':
				{
					pos += 1;
					// ":?" is one PlaceHolder token; a lone ':' is Colon.
					if (text[pos] == '?')
					{
						pos += 1;
						token = ScannerToken.PlaceHolder;
					}
					else
					{
						token = ScannerToken.Colon;
					}
					break;
				}
				case '?':
				{
					pos += 1;
					token = ScannerToken.QuestionMark;
					break;
				}
				case '!':
				{
					pos += 1;
					token = ScannerToken.Exclamation;
					break;
				}
				case '%':
				{
					pos += 1;
					token = ScannerToken.Modulo;
					break;
				}
				default:
				{
					// Digits are checked before names, so a name cannot start with a digit: "12ab"
					// scans as Integer 12 and then Name ab.
					if (IsDigit(text[pos]))
					{
						ScanNumeric();
					}
					else if (IsAlphaNumeric(text[pos]))
					{
						ScanName();
						string name = new string(text, start, pos - start);
						// Keywords match in any case, so "select" and "Select" both give Select;
						// any word not listed stays a Name.
						switch (name.ToUpperInvariant())
						{
							case "AND":
							{
								token = ScannerToken.And;
								break;
							}
							case "AS":
							{
								token = ScannerToken.As;
								break;
							}
							case "ASC":
							{
								token = ScannerToken.Asc;
								break;
							}
							case "BY":
							{
								token = ScannerToken.By;
								break;
							}
							case "DESC":
							{
								token = ScannerToken.Desc;
								break;
							}
							case "DISTINCT":
							{
								// DISTINCT directly followed by '(' is treated as a Name so it can
								// be parsed as a function call; NextToken peeks without consuming.
								if (NextToken() == ScannerToken.LeftParen)
								{
									token = ScannerToken.Name;
								}
								else
								{
									token = ScannerToken.Distinct;
								}
								break;
							}
							case "EXISTS":
							{
								token = ScannerToken.Exists;
								break;
							}
							case "FALSE":
							{
								token = ScannerToken.False;
								break;
							}
							case "FROM":
							{
								token = ScannerToken.From;
								break;
							}
							case "GROUP":
							{
								token = ScannerToken.Group;
								break;
							}
							case "HAVING":
							{
								token = ScannerToken.Having;
								break;
							}
							case "IN":
							{
								token = ScannerToken.In;
								break;
							}
							case "INNER":
							{
								token = ScannerToken.Inner;
								break;
							}
							case "IS":
							{
								token = ScannerToken.Is;
								break;
							}
							case "JOIN":
							{
								token = ScannerToken.Join;
								break;
							}
							case "LEFT":
							{
								token = ScannerToken.Left;
								break;
							}
							case "RIGHT":
							{
								token = ScannerToken.Right;
								break;
							}
							case "LIKE":
							{
								token = ScannerToken.Like;
								break;
							}
							case "NOT":
							{
								token = ScannerToken.Not;
								break;
							}
							case "NULL":
							{
								token = ScannerToken.Null;
								break;
							}
							case "ON":
							{
								token = ScannerToken.On;
								break;
							}
							case "OR":
							{
								token = ScannerToken.Or;
								break;
							}
							case "ORDER":
							{
								token = ScannerToken.Order;
								break;
							}
							case "OUTER":
							{
								token = ScannerToken.Outer;
								break;
							}
                            case "SELECT":
							{
								token = ScannerToken.Select;
								break;
							}
                            case "TOP":
                            {
                                token = ScannerToken.Top;
                                break;
                            }
                            case "TRUE":
							{
								token = ScannerToken.True;
								break;
							}
							case "WHERE":
							{
								token = ScannerToken.Where;
								break;
							}
							case "UNION":
							{
								token = ScannerToken.Union;
								break;
							}
							case "ALL":
							{
								token = ScannerToken.All;
								break;
							}
							case "INSERT":
							{
								token = ScannerToken.Insert;
								break;
							}
							case "UPDATE":
							{
								token = ScannerToken.Update;
								break;
							}
							case "DELETE":
							{
								token = ScannerToken.Delete;
								break;
							}
							case "INTO":
							{
								token = ScannerToken.Into;
								break;
							}
							case "SET":
							{
								token = ScannerToken.Set;
								break;
							}
							case "VALUES":
							{
								token = ScannerToken.Values;
								break;
							}
							case "LOOP":
							{
								token = ScannerToken.Loop;
								break;
							}
							case "MERGE":
							{
								token = ScannerToken.Merge;
								break;
							}
							case "HASH":
							{
								token = ScannerToken.Hash;
								break;
							}
							default:
							{
								token = ScannerToken.Name;
								break;
							}
						}
					}
					else
					{
						// Consumes the bad character so repeated Scan calls still make progress;
						// the parser decides what to do with Unexpected.
						pos += 1;
						token = ScannerToken.Unexpected;
					}
					break;
				}
			}
		}

		/// <exception cref="Exception">
		/// If the date is invalid.
		/// </exception>
		private void ScanDate()
		{
			// Advances to the closing '#' with no check of the contents; the Date token spans both
			// '#' characters, and a missing close throws.
			while (true)
			{
				pos += 1;
				if (text[pos] == '#')
				{
					break;
				}
				else if (text[pos] == '\0')
				{
					throw new Exception("invalid date");
				}
			}
			if (text[pos] != '#')
			{
				throw new Exception("invalid date");
			}
			token = ScannerToken.Date;
			pos += 1;
		}

		private void ScanName()
		{
			// Names run over letters, digits, '_' and '@', so "@p1" and "_x2" are single names.
			while (IsAlphaNumeric(text[pos]))
			{
				pos += 1;
			}
			token = ScannerToken.Name;
		}

		private void ScanEscapedName(
			char escapeChar)
		{
			ScanString(escapeChar);
			token = ScannerToken.Name;
		}

		private void ScanNumeric()
		{
			// The token kind records the shape: "12" is Integer, "1.5" Single, and "1e3" or
			// "1.5E-2" Double, because an exponent wins over a fraction. "1." and "1e" throw,
			// since a digit must follow.
			bool fractionPart = false;
			bool expPart = false;
			while (IsDigit(text[pos]))
			{
				pos += 1;
			}
			if (text[pos] == '.')
			{
				fractionPart = true;
				pos += 1;
				if (!IsDigit(text[pos]))
				{
					throw new Exception("digit expected");
				}
				do
				{
					pos += 1;
				}while (
					IsDigit(text[pos]));
			}

			if (text[pos] == 'e' || text[pos] == 'E')
			{
				expPart = true;
				pos += 1;
				if (text[pos] == '-' || text[pos] == '+')
				{
					pos += 1;
				}
				if (!IsDigit(text[pos]))
				{
					throw new Exception("digit expected");
				}
				do
				{
					pos += 1;
				}while (
					IsDigit(text[pos]));
			}

			if (expPart)
			{
				token = ScannerToken.Double;
			}
			else if (fractionPart)
			{
				token = ScannerToken.Single;
			}
			else
			{
				token = ScannerToken.Integer;
			}
		}

		private void ScanString(char escape)
		{
			pos += 1;
			// Ends at the first matching delimiter with no escape sequence, so the delimiter
			// cannot occur inside; the token keeps both delimiters, and reaching the sentinel
			// throws.
			while (text[pos] != escape)
			{
				if (text[pos] == '\0')
				{
					throw new Exception("invalid string");
				}
				pos += 1;
			}
			pos += 1;
			token = ScannerToken.String;
		}

		private void ScanWhite()
		{
			while (IsWhiteSpace(text[pos]))
			{
				pos += 1;
			}
		}

		protected static bool IsWhiteSpace(char ch)
		{
			// Every control character and the space count as whitespace, but '\0' is excluded so
			// ScanWhite stops at the sentinel.
			return ch <= ' ' && ch != '\0';
		}

		protected static bool IsAlphaNumeric(char ch)
		{
			return (ch >= 'a' && ch <= 'z') ||
					(ch >= 'A' && ch <= 'Z') ||
					(ch >= '0' && ch <= '9') ||
					ch == '_' ||
					ch == '@';
		}

		protected static bool IsDigit(char ch)
		{
			return ch >= '0' && ch <= '9';
		}

		public ScannerToken Token
		{
			get
			{
				return token;
			}
			set
			{
				token = value;
			}
		}

		public int Pos
		{
			get
			{
				return pos;
			}
			// Settable, so a parser can rewind to a saved position and rescan.
			set
			{
				pos = value;
			}
		}

		public int Start
		{
			get
			{
				return start;
			}
		}

		public char[] Text
		{
			get
			{
				return text;
			}
		}

		/// <summary>
		/// Free slot for callers to attach data; the scanner itself never reads it.
		/// </summary>
		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}

		public ScannerToken NextToken()
		{
			// After End pos is already past the sentinel, so scanning again would read beyond the
			// array; End is returned directly instead.
			if (Token == ScannerToken.End)
			{
				return ScannerToken.End;
			}

			int oldPos = pos;
			int oldStart = start;
			ScannerToken oldToken = Token;
			Scan();
			ScannerToken next = Token;
			// Restoring all three fields makes the peek invisible; GetString afterwards still
			// returns the current token's text.
			pos = oldPos;
			start = oldStart;
			Token = oldToken;

			return next;
		}
	}
}
