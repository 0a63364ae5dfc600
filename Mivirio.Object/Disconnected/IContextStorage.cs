/*
 * Contract for storing, reading and removing persistent values under a string key.
 */
using System;

namespace Mivirio.Object.Disconnected {

	public interface IContextStorage {
		object GetPersistentValues( string key );
		void SetPersistentValues( string key, object value );
		void RemovePersistentValues( string key );
	}
}
