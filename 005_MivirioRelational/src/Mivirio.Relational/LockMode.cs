namespace Mivirio.Relational.SqlDriver
{
	public enum LockMode
	{
		Default,
		NoLock,
		RowLock
	}
}
