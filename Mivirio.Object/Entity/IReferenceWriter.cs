/*
 * Write contracts for entity references, plus a single-valued variant that sets one target.
 */
using System;
using System.Collections;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Entity {
	/// <summary>
	/// ReferenceData and Collect come from both bases, so calls through this interface are
	/// ambiguous and need a cast; Collect's return types differ, so one of them must be implemented
	/// explicitly.
	/// </summary>
	public interface ISingleReferenceWriter : ISingleReferenceReader, IReferenceReader, IReferenceWriter {
		void SetValue(IEntity sourceEntity, IEntity targetEntity);
	}

	public interface IReferenceWriter {
		ReferenceData ReferenceData { get; }
		void InitInverseReferenceWriter(ReferenceData inverseReferenceData);
		bool Aggregate { get; }
		IList Collect( IEntity entity );
		void Add( IEntity sourceEntity, IEntity targetEntity, bool checkForIntegrity );
		void Remove( IEntity sourceEntity, IEntity targetEntity );
		void Clear(IObjectStorage storage);
		void Cancel( IObjectStorage storage );
		void Update( Guid idTransaction, Disconnected.ObjectContext context, IObjectStorage storage );
		void Commit( Disconnected.ObjectContext context );
	}

}
