/*
 * Abstract base for reference mappings that reach targets through a source and a target foreign
 * key name. The constructor registers it as IReferenceReader, and also as ISingleReferenceReader
 * when the reference is single-valued. Initialize adds IReferenceMapping. FetchTargetEntities
 * loads a source entity's targets through the target's entity loader and then marks the reference
 * complete, and GetValue reads a single-valued reference from the subclass's Collect.
 */
using System.Data;
using Mivirio.Object;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Query;
using System.Collections;
namespace Mivirio.Object.Relational
{
	public abstract class MultipleReferenceMapping : IService, IReferenceMapping, ISingleReferenceReader, IReferenceReader {
		private ReferenceData referenceData;
		private string sourceForeignKey;
		private string targetForeignKey;
		public abstract void InitInverseReferenceReader(ReferenceData inverseReferenceData);
		public MultipleReferenceMapping(ReferenceData referenceData, string sourceForeignKey, string targetForeignKey) {
			this.referenceData = referenceData;
			this.targetForeignKey = targetForeignKey;
			this.sourceForeignKey = sourceForeignKey;
			ReferenceData.RegisterService(typeof(IReferenceReader), this);
			if (ReferenceData.IsSingleReference)
				ReferenceData.RegisterService(typeof(ISingleReferenceReader), this);
		}
		public void Initialize() {
			ReferenceData.RegisterService(typeof(IReferenceMapping), this);
		}
		public ReferenceData ReferenceData {
			get {
				return referenceData;
			}
		}
		public string SourceForeignKey {
			get {
				return sourceForeignKey;
			}
		}
		public string TargetForeignKey {
			get {
				return targetForeignKey;
			}
		}
		public void InsertDataColumn(System.Collections.IList dataColumns) {
		}
		public abstract ICollection Collect(IEntity sourceEntity);
		public abstract IEnumerator EnumTargetKeys(IEntity sourceEntity);
		public void FetchTargetEntities(IEntity sourceEntity) {
			DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
			// Passed by ref to IsReferenceComplete, which may update it; the loaded reference is
			// then marked FetchPartially regardless.
			PreloadFlags flag = PreloadFlags.FetchPartially;
			ObjectContext context = storage.Context;
			// A query runs only with a connected context and an incomplete reference; otherwise
			// nothing is fetched here.
			if (context != null && !context.Disconnected 
				&& !sourceEntity.State.IsReferenceComplete(ReferenceData.TargetRole,ref flag)) {
        ObjectPath path = ReferenceData.SourceData.GetPath(ReferenceData.SourceData.EntityType.Name);
        // For source type Order and role Lines the path becomes a scan of Order filtered by
        // "[Order] = ?", bound to sourceEntity, then joined to Lines.
        path = path.Where("[" + ReferenceData.SourceData.EntityType.Name + "] = ?");
        path = path.Join(false, ReferenceData.SourceData.EntityType.Name, ReferenceData.TargetRole, ReferenceData.TargetRole, null, JoinHint.Default);
        IEntityLoader loader = (IEntityLoader) ReferenceData.TargetData.GetService(typeof(IEntityLoader));
        loader.Load(context, this.ReferenceData.TargetRole, path, new object[] { sourceEntity });
				// Marking the reference complete makes later calls skip the query for this entity
				// and role.
				sourceEntity.State.CompleteReference(ReferenceData.TargetRole, PreloadFlags.FetchPartially);
      }
		}
		public object GetValue(IEntity sourceEntity) {
			ICollection collected = Collect(sourceEntity);
			IEnumerator collectedEnumerator = collected.GetEnumerator();
			// An empty collection gives null, and two or more targets throw, so a single reference
			// must resolve to at most one entity.
			if (!collectedEnumerator.MoveNext())
				return null;
			object value = collectedEnumerator.Current;
			if (collectedEnumerator.MoveNext())
				throw new System.Exception("constraint violation: too many entities found");
			return value;
		}

		public abstract void FetchReference(Mivirio.Object.Disconnected.ObjectContext context, Mivirio.Object.Query.ObjectPath path, object args, string root, string alias, bool isGloballyLoaded);
	}
}
