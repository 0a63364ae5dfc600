/*
 * Entity statuses and the per-entity state contract tying an entity to its storage, factory, oid
 * and status.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Disconnected;

namespace Mivirio.Object.Entity {
	public enum EntityStatus {
		Unchanged,
		Modified,
		Added,
		Deleted,
		Null
	}

	public interface IEntityState {
		IObjectStorage Storage { get; }
		IEntityFactory EntityFactory { get; }
		EntityStatus Status { get; }
		string Oid { get; }
		void Touch();
		void Delete();
		/// <summary>
		/// flags is passed by ref, so an implementation may change the caller's flags while
		/// checking.
		/// </summary>
		bool IsReferenceComplete(string roleName, ref PreloadFlags flags);
		void CompleteReference(string roleName, PreloadFlags flags);
	}
}
