/*
 * Per-type entity factory contract: it exposes the entity metadata and concrete type, and finds,
 * creates, validates, cancels or clears entities within a given local store.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Disconnected;

namespace Mivirio.Object.Entity {

	public interface IEntityFactory {
		EntityData EntityData { get; }
		System.Type ImplementationType { get; }
		IEntity Find(IObjectStorage localStore, string oid);
		object Create(IObjectStorage localStore, params object[] args);
		void Validate(IObjectStorage localStore, ObjectContext context);
		void Cancel(IObjectStorage localStore);
		void Clear(IObjectStorage localStore);
	}
}
