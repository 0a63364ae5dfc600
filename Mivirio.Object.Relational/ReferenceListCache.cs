/*
 * Keeps a static three-level dictionary keyed by the storage's hash-code string, then the entity's
 * string form, then a string key, down to a ReferenceList. GetReferenceCollectionFromCache builds
 * a new ReferenceList on each call without consulting the dictionary. The removal and move methods
 * are Conditional on REFERENCE_DATA_CACHE_ENABLED, so calls to them are compiled away unless the
 * calling code defines that symbol. Each access to the dictionary locks on it.
 */
using System.Diagnostics;
using Mivirio.Object.Entity;
using Mivirio.Object.Disconnected;
using System.Collections.Generic;

namespace Mivirio.Object.Relational {
  public class ReferenceListCache {
    static readonly Dictionary<string, Dictionary<string, Dictionary<string, ReferenceList>>> collectionCache = new Dictionary<string, Dictionary<string, Dictionary<string, ReferenceList>>>();

    public static ReferenceList GetReferenceCollectionFromCache(IReferenceWriter referenceFactory, IEntity sourceEntity) {
      return new ReferenceList(referenceFactory, sourceEntity);
    }

    [Conditional("REFERENCE_DATA_CACHE_ENABLED")]
    public static void RemoveReferenceCollectionsFromCache(IEntity entity) {
      string internalKey;
      // If the entity's ToString throws, it cannot be keyed and removal is skipped.
      try { internalKey = entity.ToString(); } catch { return; }
      // Storages are keyed by hash code, so two storages with the same hash code share one entry.
      string objectStorageKey = entity.State.Storage.GetHashCode().ToString();
      lock(collectionCache) {
        Dictionary<string, Dictionary<string, ReferenceList>> oidedReferenceListCache;
				if (collectionCache.TryGetValue(objectStorageKey, out oidedReferenceListCache)) {
          oidedReferenceListCache.Remove(internalKey);
        }
      }
    }

    [Conditional("REFERENCE_DATA_CACHE_ENABLED")]
    public static void RemoveReferenceCollectionsFromCache(IObjectStorage storage) {
      string objectStorageKey = storage.GetHashCode().ToString();
      if(!string.IsNullOrEmpty(objectStorageKey)) {
        lock(collectionCache) {
          collectionCache.Remove(objectStorageKey);
        }
      }
    }

    [Conditional("REFERENCE_DATA_CACHE_ENABLED")]
    public static void MoveCache(IObjectStorage source, IObjectStorage dest) {
			string sourceKey = source.GetHashCode().ToString();
			string destKey = dest.GetHashCode().ToString();
			lock(collectionCache) {
				Dictionary<string, Dictionary<string, ReferenceList>> sourceOidedReferenceListCache;
        Dictionary<string, Dictionary<string, ReferenceList>> destOidedReferenceListCache;
				// Merging happens only when both storages have entries. For each entity key
				// present in both, the source's lists overwrite the destination's lists with the
				// same key, so source {E1:{a,b}} into dest {E1:{b,c}} gives E1:{a,b,c} with b from
				// the source. Entity keys found only in the source are not copied.
				if (collectionCache.TryGetValue(destKey, out destOidedReferenceListCache)
						&& collectionCache.TryGetValue(sourceKey, out sourceOidedReferenceListCache)) {
          foreach(KeyValuePair<string, Dictionary<string, ReferenceList>> destEntry in destOidedReferenceListCache) {
            Dictionary<string, ReferenceList> sourceReferenceListCache;
            if(sourceOidedReferenceListCache.TryGetValue(destEntry.Key, out sourceReferenceListCache)) {
              Dictionary<string, ReferenceList> destReferenceListCache = destOidedReferenceListCache[destEntry.Key];
							foreach(KeyValuePair<string, ReferenceList> sourceReferenceListEntry in sourceReferenceListCache) {
                destReferenceListCache[sourceReferenceListEntry.Key] = sourceReferenceListEntry.Value;
              }
            }
          }
        }
      }
    }
  }
}
