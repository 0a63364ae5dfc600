/*
 * Handler type for events carrying QueryPersistentValueArgs and their sender.
 */
using Mivirio.Object.Query;

namespace Norvatro.Web
{
    public delegate void QueryPersistentValueDelegate(object sender, QueryPersistentValueArgs e);
}
