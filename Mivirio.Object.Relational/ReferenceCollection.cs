/*
 * Presents the target entities of one reference from a source entity as an ICollection. The
 * constructor records the target keys once, taken from the reference's IReferenceReader service.
 * Enumeration first asks the same reader to fetch the target entities, then turns each recorded
 * key into an entity through the object context, or through the storage when there is no context.
 */
using System;

using Mivirio.Object.Entity;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Relational {
	public class ReferenceCollection : System.Collections.ICollection {
		protected ReferenceData		referenceData;
		protected IEntity			sourceEntity;

		public ReferenceCollection(IReferenceWriter referenceFactory, IEntity sourceEntity) : this(referenceFactory.ReferenceData, sourceEntity) {
		}

		protected System.Collections.IList keyList = new System.Collections.ArrayList();
		public ReferenceCollection(ReferenceData referenceData, IEntity sourceEntity) {
			this.referenceData	= referenceData;
			this.sourceEntity	= sourceEntity;

			IReferenceReader referenceReader = (IReferenceReader) this.referenceData.GetService(typeof(IReferenceReader));
			
			System.Collections.IEnumerator keyEnumerator = referenceReader.EnumTargetKeys(sourceEntity);
			while (keyEnumerator.MoveNext()) {
				// KeyValue keys are stored as their string form; the enumerator wraps each stored
				// key in a new KeyValue before lookup.
				if (keyEnumerator.Current is KeyValue)
					keyList.Add(keyEnumerator.Current.ToString());
				else
					keyList.Add(keyEnumerator.Current);
			}
		}

		/// <summary>
		/// Counts the keys recorded by the constructor, so it does not follow later changes to the
		/// reference.
		/// </summary>
		public int		Count				{	get { return keyList.Count; }					}

        public void CopyTo(Array array, int index) {
            // Enumerating this goes through GetEnumerator, so CopyTo also triggers the fetch and
            // throws if any key has no entity.
            foreach (object _o in this) {
                array.SetValue(_o, index++);
            }                        
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return null; }
        }

		public System.Collections.IEnumerator GetEnumerator() {
			IReferenceReader referenceReader = (IReferenceReader) referenceData.GetService(typeof(IReferenceReader));
			// Loads the targets so that GetEntity can find each recorded key.
			referenceReader.FetchTargetEntities(sourceEntity);

			return new ReferenceEnumerator(this);
		}

		private class ReferenceEnumerator : System.Collections.IEnumerator {
			private ReferenceCollection		collection;
			private System.Collections.IEnumerator	keyEnumerator;

			public ReferenceEnumerator(ReferenceCollection collection) {
				this.collection		= collection;
				this.keyEnumerator	= collection.keyList.GetEnumerator();
			}

			object System.Collections.IEnumerator.Current {
				get {
					// Each read of Current performs a new lookup, even at the same position.
					return collection.GetEntity(new KeyValue(keyEnumerator.Current));
				}
			}

			bool System.Collections.IEnumerator.MoveNext() {
				return keyEnumerator.MoveNext();
			}

			void System.Collections.IEnumerator.Reset() {
				keyEnumerator.Reset();
			}
		}

		protected object GetEntity(KeyValue key) {
			DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
			ObjectContext context = storage.Context;
			object target;
			// The target's key mapping strategy turns the key into an oid for Find.
			if (context != null) {
				target = context.Find(referenceData.TargetData, 
					((IKeyMappingStrategy) referenceData.TargetData.OidData).GetOid(key)
				);
			}
			else {			
				target = storage.Find(referenceData.TargetData, 
					((IKeyMappingStrategy) referenceData.TargetData.OidData).GetOid(key)
				);
			}
			// A key with no matching entity raises an error instead of being skipped.
			if (target == null)
				throw new Exception(string.Format("EntityCollection$EntityEnumerator.GetEntity: Entity {0}, row {1} not found",
					referenceData.TargetData.EntityType.Name, key)
				);
			return target;
		}
	}
}
