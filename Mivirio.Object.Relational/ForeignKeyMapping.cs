/*
 * Describes how a single-valued reference is stored as one foreign-key column in the source row
 * and how queries follow it. The column name and its CLR type come from XML attributes read once
 * in the constructor. Query building joins that column to the target's primary key. Reading turns
 * the raw column value into a KeyValue, then into an object id through the target's key mapping
 * strategy, and looks the entity up in the object context or, without one, in the data-set
 * storage.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;

using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;

namespace Mivirio.Object.Relational
{
    public class ForeignKeyMapping : IService, IReferenceMapping, ISingleReferenceReader, IReferenceReader, IReferenceMappingStrategyProvider, IReferenceMappingStrategy
    {
        private ReferenceData referenceData;
        /// <summary>
        /// Name of the foreign-key column in the source row, taken from the required foreignKey
        /// attribute.
        /// </summary>
        private string foreignKey;
        /// <summary>
        /// CLR type of the foreign-key column; int when no type attribute is given.
        /// </summary>
        private Type type;

        public ForeignKeyMapping(ReferenceData referenceData, XmlNode metadata)
        {
            this.referenceData = referenceData;
            // A missing foreignKey attribute makes SelectSingleNode return null and the
            // constructor fails on .Value.
            this.foreignKey = metadata.SelectSingleNode("@foreignKey").Value;
            XmlNode typeAttr = metadata.SelectSingleNode("@type");
            // With throwOnError set to true, a type name that cannot be resolved throws here
            // rather than leaving a null column type.
            this.type = typeAttr == null ? typeof (int) : Type.GetType(typeAttr.Value, true);
            ReferenceData.RegisterService(typeof (IReferenceReader), this);
            ReferenceData.RegisterService(typeof (ISingleReferenceReader), this);
            ReferenceData.RegisterService(typeof (IReferenceMappingStrategyProvider), this);
            ReferenceData.RegisterService(typeof (IReferenceMappingStrategy), this);
        }

        #region IReferenceMapping Members

        /// <summary>
        /// IReferenceMapping is registered only here, not in the constructor, so it becomes
        /// available only after Initialize is called.
        /// </summary>
        public void Initialize()
        {
            ReferenceData.RegisterService(typeof (IReferenceMapping), this);
        }

        public ReferenceData ReferenceData
        {
            get { return referenceData; }
        }


        public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, JoinHint joinHint)
        {
            // Joins the source on this foreign-key column against the target key's primary key.
            return new JoinOperator(isOuterJoin, source, foreignKey, targetQuery, targetKey.PrimaryKey, selector, alias, joinHint);
        }

        /// <summary>
        /// The partial and sourceEntity arguments are ignored; the result is the same as the
        /// shorter overload.
        /// </summary>
        public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, bool partial, EntityData sourceEntity, JoinHint joinHint)
        {
            return Join(isOuterJoin, source, targetQuery, targetKey, selector, alias, joinHint);
        }


        public RelationalOperator Cross(RelationalOperator source, RelationalQuery targetQuery, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
        {
            // The correlation argument is not used; the given join condition alone relates the two
            // sides.
            return new CrossOperator(source, targetQuery, alias, joinCondition, isOuterJoin, joinHint);
        }

        public RelationalOperator Cross(RelationalOperator source, RelationalOperator source2, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint)
        {
            return new CrossOperator(source, source2, alias, joinCondition, isOuterJoin, joinHint);
        }

        /// <summary>
        /// The column accepts DBNull and defaults to it, so a new row starts with no target.
        /// </summary>
        public void InsertDataColumn(IList dataColumns)
        {
            DataColumn col = new DataColumn(foreignKey, type);
            col.AllowDBNull = true;
            col.DefaultValue = DBNull.Value;
            dataColumns.Add(col);
        }

        /// <summary>
        /// An empty column, null or DBNull, gives null without any lookup. The storage must be a
        /// DataSetObjectStorage, or the cast throws.
        /// </summary>
        public virtual object GetValue(IEntity sourceEntity)
        {
            object value = ((IRelationalEntityState) sourceEntity.State)[foreignKey];
            if (value == null || value is DBNull)
            {
                return null;
            }
            KeyValue key = new KeyValue(value);
            DataSetObjectStorage dsStore = (DataSetObjectStorage) sourceEntity.State.Storage;
            ObjectContext context = dsStore.Context;
            // The object context is searched when the storage has one; otherwise the storage
            // itself is searched.
            if (context != null)
            {
                return context.Find(ReferenceData.TargetData, ((IKeyMappingStrategy) ReferenceData.TargetData.OidData).GetOid(key));
            }
            else
            {
                return dsStore.Find(ReferenceData.TargetData, ((IKeyMappingStrategy) ReferenceData.TargetData.OidData).GetOid(key));
            }
        }

        /// <summary>
        /// Returns an empty array or a one-element array holding the target entity.
        /// </summary>
        public ICollection Collect(IEntity sourceEntity)
        {
            object val = GetValue(sourceEntity);
            if (val == null)
                return new object[] {};
            return new object[] {val};
        }

        /// <summary>
        /// Yields zero or one key taken straight from the column, without loading the target
        /// entity.
        /// </summary>
        public IEnumerator EnumTargetKeys(IEntity sourceEntity)
        {
            object value = ((IRelationalEntityState) sourceEntity.State)[foreignKey];
            if (value == null || value is DBNull)
            {
                return new KeyValue[0].GetEnumerator();
            }
            KeyValue[] keys = new KeyValue[]
                                  {
                                      new KeyValue(value)
                                  };
            return keys.GetEnumerator();
        }

        /// <summary>
        /// Does nothing unless isGloballyLoaded is set. In that case it selects the root of every
        /// entity in local storage along the path and asks each non-null one to complete this
        /// reference with PreloadAll.
        /// </summary>
        public void FetchReference(ObjectContext context, ObjectPath path, object args, string root, string alias, bool isGloballyLoaded)
        {
            if (isGloballyLoaded)
            {
                SelectExpression rootExp = new SelectExpression(new ExpressionName("", root), "");
                ObjectQuery query = new ObjectQuery(path, new SelectExpression[] { rootExp });
                ICollection entities = context.LocalStorage.Collect(query, args);
                foreach (IEntity entity in entities)
                {
                    if (entity != null)
                    {
                        IEntityFactory factory = entity.State.EntityFactory;
                        entity.State.CompleteReference(ReferenceData.TargetRole, PreloadFlags.PreloadAll);
                    }
                }
            }
        }

        /// <summary>
        /// The result of GetValue is discarded; the call is made only for the lookup it performs.
        /// </summary>
        public void FetchTargetEntities(IEntity sourceEntity)
        {
            GetValue(sourceEntity);
        }

        public void InitInverseReferenceReader(ReferenceData inverseReferenceData)
        {
            // A foreign-key reader cannot build an inverse reader, so the call always throws.
            throw new NotSupportedException();
        }
        #endregion

        public string ForeignKey
        {
            get { return foreignKey; }
        }

        #region IReferenceMappingStrategyProvider Members

        /// <summary>
        /// The requested strategy kind is ignored; this mapping is its own single strategy.
        /// </summary>
        public IReferenceMappingStrategy GetMappingStrategy(MappingStrategyEnum ms)
        {
            return this;
        }

        #endregion

        #region IReferenceMappingStrategy Members

        /// <summary>
        /// The value and alias arguments are ignored; the expression is always the foreign-key
        /// column under the given correlation.
        /// </summary>
        public ExpressionNode GetRelationalExpression(string correlation, string value, string alias)
        {
            return new ExpressionName(correlation, foreignKey);
        }

        #endregion
    }
}
