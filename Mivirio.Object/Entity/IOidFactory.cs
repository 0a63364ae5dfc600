using System;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Entity {

	public interface IOidFactory {
		IOidData OidData { get; }
		object Discriminator { get; }
		/// <summary>
		/// Writes the key into the given entity state instead of returning it.
		/// </summary>
		void CreateKey( IEntityState state );
	}
}
