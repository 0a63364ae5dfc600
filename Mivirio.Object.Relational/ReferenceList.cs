/*
 * Presents an entity's references as a non-generic IList. Each change goes first to the reference
 * writer and then to keyList, which stores each entity as the string from its ToString. Reads turn
 * a stored key back into an entity through GetEntity. Inserting at a position and assigning by
 * index throw NotSupportedException.
 */
using System;
using System.Collections;

using Mivirio.Object.Entity;

namespace Mivirio.Object.Relational
{
	public class ReferenceList : ReferenceCollection, IList
	{
        /// <summary>
        /// Writes and removes the actual links from sourceEntity; its ReferenceData also sets up
        /// the base collection.
        /// </summary>
        private IReferenceWriter referenceFactory;

		public ReferenceList(IReferenceWriter referenceFactory, IEntity sourceEntity)
            : base(referenceFactory.ReferenceData, sourceEntity)
		{
            this.referenceFactory = referenceFactory;
        }

        int IList.Add(System.Object value)
        {
            IObjectStorage storage = sourceEntity.State.Storage;
            Type valueType = storage.GetType(value);
            Type referenceType = referenceData.TargetData.EntityType;
            // The storage reports the value's type, which must be the target type or derive from
            // it; any other type throws before anything is written.
            if (!referenceType.IsAssignableFrom(valueType))
            {
                throw new Exception(String.Format(
                    "Wrong type : excepting {0}, found {1}",
                    referenceType.Name,
                    valueType.Name));
            }
            // The link is written before the key is recorded, so an exception from the writer
            // leaves keyList unchanged; the return value is the new key's index.
            referenceFactory.Add(sourceEntity, (IEntity) value, storage.CheckIntegrity);
            return keyList.Add(value.ToString());
        }

        void System.Collections.IList.Clear()
        {
            foreach (object e in this)
            {
                ((System.Collections.IList) this).Remove(e);
            }
        }

        void System.Collections.IList.Remove(object value)
        {
            referenceFactory.Remove(sourceEntity,(IEntity)value);
            keyList.Remove(value.ToString());
        }

        void System.Collections.IList.RemoveAt(int index)
        {
            // The entity is read through the indexer first, because the indexer needs the key
            // still in place at that index.
            referenceFactory.Remove(sourceEntity,(IEntity)((System.Collections.IList)this)[index]);
            keyList.RemoveAt(index);
        }

        void System.Collections.IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        bool System.Collections.IList.Contains(object value)
        {
            // Only string forms are compared, so any object whose ToString equals a stored key
            // counts as present.
            return keyList.Contains(value.ToString());
        }

        int System.Collections.IList.IndexOf(object value)
        {
            return keyList.IndexOf(value.ToString());
        }

        bool System.Collections.IList.IsFixedSize
        {
            get { return false; }
        }

        bool System.Collections.IList.IsReadOnly
        {
            get { return false; }
        }

        object System.Collections.IList.this[int index]
        {
            get 
            { 
                object ki = this.keyList[index];
                // A key is either a KeyValue or a plain string; a string is wrapped as a one-part
                // KeyValue before the entity is fetched.
                if(ki is KeyValue)
                    return GetEntity((KeyValue)keyList[index]); 
                else if(ki is string)
                    return GetEntity(new KeyValue(new object[]{keyList[index]}));
                else
                    throw new Exception("invalid keyvalue");
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
