/*
 * Join strategy hints; Default and Unknown are aliases that equal None, which is zero.
 */
namespace Mivirio.Relational
{
	public enum JoinHint
	{
		None,
		Merge,
		Loop,
		Hash,
		Remote1,
		Default = None,
		Unknown = None
	}
}
