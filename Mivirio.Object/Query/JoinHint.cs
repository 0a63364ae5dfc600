/*
 * Join strategy hints; Default is an alias of None, value 0.
 */
namespace Mivirio.Object.Query {
	public enum JoinHint {
		None,
		Merge,
		Loop,
		Hash,
		Remote1,
		Default = None
	}
}
