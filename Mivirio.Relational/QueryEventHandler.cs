/*
 * Callback shape for the OnQuery event declared on IRelationalSource.
 */
namespace Mivirio.Relational
{
	public delegate void QueryEventHandler(object sender, QueryEventArgs e);
}
