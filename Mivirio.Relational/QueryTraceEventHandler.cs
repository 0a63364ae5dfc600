/*
 * Callback shape for the QueryTrace event declared on IDbRelationalSource.
 */
namespace Mivirio.Relational
{
	public delegate void QueryTraceEventHandler(object sender, QueryTraceEventArgs e);
}
