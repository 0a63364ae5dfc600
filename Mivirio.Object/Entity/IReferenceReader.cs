/*
 * Read contracts for a reference between entities: collecting targets, enumerating target keys and
 * fetching referenced data into a context; the single variant adds reading one target value.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Query;

namespace Mivirio.Object.Entity {

	public interface ISingleReferenceReader : IReferenceReader {
		object GetValue( IEntity sourceEntity );
	}

	public interface IReferenceReader {
		ReferenceData ReferenceData { get; }
		void InitInverseReferenceReader(ReferenceData inverseReferenceData);
		System.Collections.ICollection Collect( IEntity entity );
		System.Collections.IEnumerator EnumTargetKeys(IEntity entity);
		void FetchReference( Disconnected.ObjectContext context, ObjectPath path, object args, string root, string alias, bool isGloballyLoaded );
		void FetchTargetEntities( IEntity entity );
	}
}
