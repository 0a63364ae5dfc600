/*
 * Callback shape for the DbRelationSourceRetry event declared on IDbRelationalSource.
 */
namespace Mivirio.Relational
{
	public delegate void DbRelationSourceRetryEventHandler(object sender, DbRelationSourceRetryEventArgs e);
}
