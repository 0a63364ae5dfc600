/*
 * Delegate signature for handlers of update events, taking sender and arguments.
 */
namespace Mivirio.Object.Domain {

	public delegate void UpdateEventHandler( object sender, UpdateEventArgs e );
}
