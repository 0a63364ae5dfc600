namespace Mivirio.Relational.SqlDriver
{
	/// <summary>
	/// RecordLock and PageLock are aliases that equal Default and RowLock respectively.
	/// </summary>
	public enum LockMode
	{
		Default,
		NoLock,
		RowLock,
		RecordLock = Default,
		PageLock = RowLock
	}
}
