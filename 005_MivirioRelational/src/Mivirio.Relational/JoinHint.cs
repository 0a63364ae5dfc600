namespace Mivirio.Relational
{
	public enum JoinHint
	{
		None,
		Merge,
		Loop,
		Hash
	}
}
