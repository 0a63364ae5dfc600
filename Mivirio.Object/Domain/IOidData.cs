/*
 * Contract exposing entity metadata and a lookup of services by type.
 */
using System;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Domain {

	public interface IOidData {
		EntityData EntityData { get; }

		object GetService(Type type);
	}
}
