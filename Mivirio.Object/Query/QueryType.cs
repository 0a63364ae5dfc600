/*
 * Kinds of query statement: select, insert, update and delete.
 */
namespace Mivirio.Object.Query {
	public enum QueryType {
		Select,
		Insert,
		Update,
		Delete
	}
}
