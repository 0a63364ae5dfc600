namespace Mivirio.Object.Disconnected {

    /// <summary>
	/// Delegate do evento de retentativas
	/// </summary>
	public delegate void RemoteSourceRetryEventHandler( object sender, RemoteSourceRetryEventArgs e );
}
