/*
 * Names four expression kinds: select, delete, count and aggregate.
 */
namespace Mivirio.Relational
{
	public enum ExpressionKind
	{
		Select,
		Delete,
		Count,
		Aggregate
	}
}
