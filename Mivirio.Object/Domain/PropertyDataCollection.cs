/*
 * Stores an entity's property descriptions in a case-insensitive hashtable keyed by property name
 * and exposes the descriptions as an ICollection. The owning EntityData is used only to name the
 * class in the error raised when a lookup fails.
 */
namespace Mivirio.Object.Domain
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Reflection.Emit;

	public class PropertyDataCollection : ICollection
	{
		private EntityData entityData;
		private IDictionary propertyFactories = CollectionsUtil.CreateCaseInsensitiveHashtable();

		public PropertyDataCollection(EntityData entityData)
		{
			this.entityData = entityData;
		}

		public void Add(string name, PropertyData propertyData)
		{
			// Hashtable.Add throws on a duplicate name, and names that differ only in case count
			// as duplicates.
			propertyFactories.Add(name, propertyData);
		}

		#region ICollection Members

		public IEnumerator GetEnumerator()
		{
			return propertyFactories.Values.GetEnumerator();
		}

		public bool IsSynchronized
		{
			get
			{
				return propertyFactories.IsSynchronized;
			}
		}

		public int Count
		{
			get
			{
				return propertyFactories.Count;
			}
		}

		public void CopyTo(Array array, int index)
		{
			// CopyTo copies the hashtable's DictionaryEntry pairs, while GetEnumerator yields only
			// the PropertyData values.
			propertyFactories.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get
			{
				return propertyFactories.SyncRoot;
			}
		}

		#endregion

		public PropertyData this[string name]
		{
			get
			{
				// An unknown name throws instead of returning null; use Contains to test for it
				// first.
				PropertyData propertyData = (PropertyData) propertyFactories[name];
				if (propertyData != null)
					return propertyData;
				throw new Exception("property \"" + name + "\" not found in class \"" + entityData.EntityType.Name + "\"");
			}
		}

		public bool Contains(string name)
		{
			return propertyFactories.Contains(name);
		}
	}
}
