/*
 * Callback shape for the CommandCreated event declared on IDbRelationalSource.
 */
namespace Mivirio.Relational
{
	public delegate void CommandEventHandler(object sender, CommandEventArgs e);
}
