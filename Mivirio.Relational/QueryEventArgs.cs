/*
 * Carries a relational query and an ExpressionKind in event arguments; both properties have
 * setters, so a handler can replace either value.
 */
using System;
using System.Data.Common;
using System.Xml.Serialization;

namespace Mivirio.Relational
{
	public class QueryEventArgs: EventArgs
	{
		RelationalQuery query;
		ExpressionKind kind;

		public QueryEventArgs(RelationalQuery query, ExpressionKind kind)
		{
			this.query = query; this.kind = kind;
		}

		public RelationalQuery Query
		{
			get { return query; }
			set { query = value; }
		}

		public ExpressionKind Kind
		{
			get { return kind; }
			set { kind = value; }
		}
	}
}
