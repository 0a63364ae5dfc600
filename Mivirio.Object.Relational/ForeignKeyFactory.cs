/*
 * Maps a single-valued reference onto a foreign-key column of the source entity's row and lets
 * callers set, add, remove and collect its target. Reading, joins and column creation come from
 * ForeignKeyMapping; this class adds writing. Every write funnels through SetValue, which stores
 * either DBNull or the first value of the target's key. Add and Remove check first that both
 * entities live in the same storage, so a key from another store never lands in the column.
 */
using System;
using System.Collections;

using System.Xml;

using Mivirio.Data;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Relational
{
    public class ForeignKeyFactory : ForeignKeyMapping, ISingleReferenceWriter, ISingleReferenceReader, IReferenceReader, IReferenceWriter
    {
        private bool aggregate;

        /// <summary>
        /// The base constructor registers the reader and strategy services; this one adds the two
        /// writer services, so one object serves both sides of the reference.
        /// </summary>
        public ForeignKeyFactory(ReferenceData referenceData, XmlNode metadata) : base(referenceData, metadata)
        {
            ReferenceData.RegisterService(typeof (IReferenceWriter), this);
            ReferenceData.RegisterService(typeof (ISingleReferenceWriter), this);
        }

        public void InitInverseReferenceWriter(ReferenceData inverseReferenceData)
        {
            // The new instance is not stored here; only the constructor call is made, with this
            // mapping passed along.
            new InverseForeignKeyFactory(inverseReferenceData, this);
        }

        #region IReferenceMapping Members

        public bool Aggregate
        {
            get { return aggregate; }
        }

        /// <summary>
        /// A null target clears the column to DBNull; otherwise the target's first key value is
        /// copied into the source row, e.g. a target with key 42 stores 42.
        /// </summary>
        public virtual void SetValue(IEntity sourceEntity, IEntity targetEntity)
        {
            object value;
            if (targetEntity == null)
            {
                value = System.DBNull.Value;
            }
            else
            {
                IRelationalEntityState targetState = (IRelationalEntityState) targetEntity.State;
                KeyValue targetKey = (KeyValue) targetState.Key;
                if (!targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
                {
                    throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");
                }
                // Only the first key value is used, so the target key must be single-column.
                value = targetKey.Values[0];
            }
            IRelationalEntityState sourceState = (IRelationalEntityState) sourceEntity.State;
            // The row is written only when the value differs, so setting the same target twice, 42
            // over 42, leaves the row untouched.
            if (!sourceState[ForeignKey].Equals(value))
            {
                sourceState[ForeignKey] = value;
            }
        }

        #endregion

        #region IReferenceWriter Members

        public void Clear(IObjectStorage localStore)
        {
        }

        public void Update(Guid idTransaction, ObjectContext context, IObjectStorage p_storage)
        {
        }

        public void Commit(ObjectContext context)
        {
        }

        public void Cancel(IObjectStorage localStore)
        {
        }

        /// <summary>
        /// The column is cleared only when the current target is the very object passed, compared
        /// by reference; any other target is left alone. The target must be non-null, since its
        /// storage is read first.
        /// </summary>
        public void Remove(IEntity sourceEntity, IEntity targetEntity)
        {
            if (!targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
            {
                throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");
            }
            if (GetValue(sourceEntity) == targetEntity)
            {
                SetValue(sourceEntity, null);
            }
        }


        /// <summary>
        /// With checkForIntegrity set, a source that already points at a target is rejected instead
        /// of being silently repointed. A null target skips the storage check and clears the
        /// column.
        /// </summary>
        public void Add(IEntity sourceEntity, IEntity targetEntity, bool checkForIntegrity)
        {
            if (targetEntity != null)
            {
                if (!targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
                {
                    throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");
                }
            }
            if (checkForIntegrity)
            {
                if (GetValue(sourceEntity) != null)
                {
                    throw new Exception("Cannot add entity to the reference");
                }
            }
            SetValue(sourceEntity, targetEntity);
        }

        #endregion


        /// <summary>
        /// Returns an empty list or a list holding exactly one target entity.
        /// </summary>
        public IList Collect(IEntity sourceEntity)
        {
            IList list = new ArrayList();
            object val = GetValue(sourceEntity);
            if (val != null)
                list.Add(val);
            return list;
        }
    }
}
