namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for SetExpressionModes.
	/// </summary>
	public enum SetExpressionModes
	{
		Assign,
		Add,
		Remove,
	}
}
