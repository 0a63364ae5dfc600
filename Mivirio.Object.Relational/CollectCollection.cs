/*
 * Wraps a DataView as a non-generic collection whose elements are entities from a local object
 * storage rather than rows. CollectEnumerator walks the view's rows and maps each row to a key and
 * then an oid through the entity data's key mapping strategy. It then looks the entity up in the
 * store and skips entities it has already returned in the same pass. Count and CopyTo both run a
 * full enumeration, so each call walks the view and resolves every row again.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using System.Data;
using System.Collections;
using System.Reflection;
namespace Mivirio.Object.Relational {
	public class CollectCollection : ICollection {
		protected static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private EntityData factory;
		private IObjectStorage localStore;
		private DataView view;
		public CollectCollection(EntityData factory, IObjectStorage localStore, DataView view) {
			this.factory = factory;
			this.localStore = localStore;
			this.view = view;
			if (log.IsDebugEnabled)
				log.Debug("CollectCollection.CollectCollection: view.Count = " + view.Count);
		}
		bool ICollection.IsSynchronized {
			get {
				return false;
			}
		}
		IEnumerator IEnumerable.GetEnumerator() {
			// Each call builds a fresh enumerator with an empty seen-set, so duplicate removal
			// applies within one enumeration only.
			return new CollectEnumerator(factory, localStore, view.GetEnumerator());
		}
		void ICollection.CopyTo(System.Array array, int index) {
			// Entities are written from index onward in enumeration order, so the array needs room
			// for the distinct entities, not for view.Count.
			foreach (object o in (IEnumerable)this)
				array.SetValue(o, index++);
		}
		int ICollection.Count {
			get {
				int count = 0;
				// The count is linear in the view's rows and can be smaller than view.Count when
				// several rows resolve to the same entity.
				foreach (object o in (IEnumerable)this)
					count++;
				return count;
			}
		}
		object ICollection.SyncRoot {
			get {
				return this;
			}
		}
	}
	class CollectEnumerator : IEnumerator {
		private EntityData entityData;
		private IObjectStorage localStore;
		private IEnumerator dataViewEnumerator;
		private object current;
		/// <summary>
		/// Used as a set keyed by the entity itself, so duplicate detection depends on the
		/// entities' Equals and GetHashCode.
		/// </summary>
		private IDictionary alreadyEnumerated = new System.Collections.Hashtable();
		public CollectEnumerator(EntityData entityData, IObjectStorage localStore, IEnumerator dataViewEnumerator) {
			this.entityData = entityData;
			this.localStore = localStore;
			this.dataViewEnumerator = dataViewEnumerator;
		}
		object IEnumerator.Current {
			get {
				return current;
			}
		}
		void IEnumerator.Reset() {
			dataViewEnumerator.Reset();
			// Clearing the seen-set together with the view lets a restarted enumeration return
			// every entity again.
			alreadyEnumerated.Clear();
		}
		bool IEnumerator.MoveNext() {
			while (true) {
				if (!dataViewEnumerator.MoveNext())
				{
					return false;
				}

				DataRowView view = (DataRowView)dataViewEnumerator.Current;
				IKeyMappingStrategy strategy = (IKeyMappingStrategy)entityData.OidData;
				KeyValue key = strategy.GetKey(view.Row);
				string oid = strategy.GetOid(key);
				current = localStore.Find(entityData, oid);
				// A row with no entity in the store yields null as Current, and null bypasses the
				// seen-set, so null can appear more than once.
				if (current == null)
					return true;
				if (alreadyEnumerated.Contains(current)) // I roll my own DISTINCT
					continue;
				alreadyEnumerated[current] = current;
				return true;
			}
		}
	}
}
