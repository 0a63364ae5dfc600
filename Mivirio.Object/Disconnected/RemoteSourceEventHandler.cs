/*
 * Delegate signature for handlers of remote source events, taking sender and arguments.
 */
namespace Mivirio.Object.Disconnected {

	public delegate void RemoteSourceEventHandler( object sender, RemoteSourceEventArgs e );
}
