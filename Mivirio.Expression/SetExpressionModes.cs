namespace Mivirio.Expression
{
	/// <summary>
	/// Summary description for SetExpressionModes.
	/// </summary>
	public enum SetExpressionModes
	{
		/// <summary>
		/// The aliases below share these values, so Set equals Assign.
		/// </summary>
		Assign,
		Add,
		Remove,

		// noms sous lesquels les appelants écrivent les modes ci-dessus
		Set = Assign,
		PlusSet = Add,
		MinusSet = Remove,
	}
}
