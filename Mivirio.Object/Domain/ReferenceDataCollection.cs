/*
 * Maps role names to the ReferenceData of one EntityData, comparing the names case-insensitively.
 * Looking up an unknown role throws an exception that names the role and the owner's type, so
 * callers test Contains first.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Object.Domain
{
	public class ReferenceDataCollection
	{
		EntityData entityData;


		IDictionary factories = CollectionsUtil.CreateCaseInsensitiveHashtable();


		public ReferenceDataCollection(EntityData entityData)
		{

			this.entityData = entityData;

		}

			

			

		public void Add(string role, ReferenceData referenceData)
		{
			factories.Add(role, referenceData);
		}

		public IEnumerator GetEnumerator()
		{
			return factories.Values.GetEnumerator();
		}

		public ReferenceData this[string role]
		{
			get
			{
				ReferenceData referenceData = (ReferenceData)factories[role];
				if( referenceData != null)
					return referenceData;

				throw new Exception("Reference \"" + role + "\" not found in class \"" + entityData.EntityType.Name + "\"");
			}
		}

		public bool Contains(string name)
		{
			// The null test is needed because Hashtable.Contains throws on a null key.
			return name != null && factories.Contains(name);
		}
	}
}
