/*
 * Implements the inverse side of a foreign-key reference. It stores nothing itself and reads and
 * writes the foreign key held on the target entities through the ForeignKeyFactory it is given.
 * The constructor registers the instance on its ReferenceData as reader, writer, mapping strategy
 * and provider. When the reference is single it also registers as single-reference reader and
 * writer, and Initialize adds the IReferenceMapping registration. Reads go through
 * ReferenceListCache or through object queries over the target type filtered on the parent's role,
 * preloading from a connected ObjectContext when the reference is not yet complete. Single-value
 * access is layered on Collect, Add and Remove.
 */
using System;

using Mivirio.Expression;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;

using Mivirio.Relational;
using System.Collections;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Query;

namespace Mivirio.Object.Relational
{
	public class InverseForeignKeyFactory : IService, IReferenceMapping, ISingleReferenceWriter, ISingleReferenceReader, IReferenceReader, IReferenceWriter, IReferenceMappingStrategyProvider, IReferenceMappingStrategy
    {
		private ReferenceData referenceData;

        /// <summary>
        /// Every write and integrity check goes through this factory's GetValue and SetValue on the
        /// target entity, so it must be set before Add, Remove or Join is called.
        /// </summary>
        public ForeignKeyFactory parentFactory;

		public InverseForeignKeyFactory(ReferenceData referenceData, ForeignKeyFactory parentFactory)
		{
			this.referenceData = referenceData;
            this.parentFactory = parentFactory;
            ReferenceData.RegisterService(typeof(IReferenceReader), this);
            ReferenceData.RegisterService(typeof(IReferenceWriter), this);
            if (ReferenceData.IsSingleReference)
            {
                ReferenceData.RegisterService(typeof(ISingleReferenceReader), this);
                ReferenceData.RegisterService(typeof(ISingleReferenceWriter), this);
            }
            // IReferenceMapping is not registered here but in Initialize, so until Initialize runs
            // this instance is not reachable through that service.
            ReferenceData.RegisterService(typeof(IReferenceMappingStrategyProvider), this);
            ReferenceData.RegisterService(typeof(IReferenceMappingStrategy), this);
        }
        
        public void Initialize()
        {
            ReferenceData.RegisterService(typeof(IReferenceMapping), this);
        }

        #region IReferenceMapping implementation

        public ReferenceData ReferenceData
        {
            get { return referenceData; }
        }

        /// <summary>
        /// Always false: this side never claims aggregation of its targets.
        /// </summary>
        public bool Aggregate
        {
            get { return false; }
        }

        /// <summary>
        /// Adds no columns, so this side of the reference contributes nothing to the source's
        /// column list.
        /// </summary>
        public void InsertDataColumn(IList dataColumns)
        {
        }

        #endregion

        #region IReferenceReadWrite implementation

        public void Clear(IObjectStorage localStore)
        {
            // not used
        }

        public void Cancel(IObjectStorage localStore)
        {
            // not used
        }

        /// <summary>
        /// Update, Commit, Clear and Cancel do nothing; the actual change is made on the target
        /// entities through parentFactory in Add and Remove.
        /// </summary>
        public void Update(Guid idTransaction, Mivirio.Object.Disconnected.ObjectContext context, IObjectStorage p_storage)
        {
            // not used
        }

        public void Commit(Mivirio.Object.Disconnected.ObjectContext context)
        {
            // not used 
        }

	    #endregion

        #region IReferenceReader implementation

        /// <summary>
        /// The explicit ICollection version forwards to the public IList version.
        /// </summary>
        System.Collections.ICollection IReferenceReader.Collect(IEntity sourceEntity)
        {
            return Collect(sourceEntity);
        }

        /// <summary>
        /// GetValue and SetValue both build on this call, so the cached list is what decides
        /// whether a single reference holds zero, one or too many targets.
        /// </summary>
        public IList Collect(IEntity sourceEntity)
        {
            // get the target entities from the source entity state store in store object cache
            return ReferenceListCache.GetReferenceCollectionFromCache(this, sourceEntity);
        }

        #endregion

        #region IReferenceRead/Write implementation

        /// <summary>
        /// Links by setting the target's foreign-key value to sourceEntity. With checkForIntegrity,
        /// a target that already points at any entity, even this same source, throws. SetValue
        /// passes false because it has already cleared the old link.
        /// </summary>
        public void Add(IEntity sourceEntity, IEntity targetEntity, bool checkForIntegrity)
        {
            if (targetEntity == null)
                throw new ArgumentNullException("targetEntity");
            if (checkForIntegrity && parentFactory.GetValue(targetEntity) != null)
                throw new Exception("constraint violation");
            parentFactory.SetValue(targetEntity, sourceEntity);
        }

        /// <summary>
        /// Before clearing the target's foreign key to null, this throws unless it currently refers
        /// to exactly this sourceEntity (reference comparison on object).
        /// </summary>
        public void Remove(IEntity sourceEntity, IEntity targetEntity)
        {
            if (targetEntity == null)
                throw new ArgumentNullException("targetEntity");
            if (parentFactory.GetValue(targetEntity) != sourceEntity)
                throw new Exception("constraint violation");
            parentFactory.SetValue(targetEntity, null);
        }

        #endregion

        /// <summary>
        /// Both init methods always throw NotSupportedException, so callers must not ask this
        /// factory to set up a further inverse reader or writer.
        /// </summary>
        public void InitInverseReferenceReader( ReferenceData inverseReferenceData )
        {
            throw new NotSupportedException("InverseForeignKeyFactory.GetInverseReferenceReader should never be called...");
           
        }

        public void InitInverseReferenceWriter( ReferenceData inverseReferenceData )
        {
            throw new NotSupportedException( "InverseForeignKeyFactory.GetInverseStoredFactory should never be called..." );
        }

        /// <summary>
        /// The query runs over the target type, joins along the parent's role and filters that role
        /// against the source entity, which is bound as the query parameter. After an optional
        /// preload it collects the matching entities from local storage and returns an enumerator
        /// over their keys. The storage must be a DataSetObjectStorage or the cast throws.
        /// </summary>
        public IEnumerator EnumTargetKeys(IEntity sourceEntity)
        {
            ICollection items;
            IList retVal = new ArrayList();
			
            DataSetObjectStorage storage = (DataSetObjectStorage)(sourceEntity.State.Storage);

            string multiplicity = ReferenceData.SourceToTargetMultiplicity;

            // Exact string comparison: only "1" takes this branch, and any other value, including
            // null, takes the general one.
            if (multiplicity == "1")
            {
                string foreignKeyColumn = parentFactory.ReferenceData.TargetRole;

                string definedParent = sourceEntity.State.EntityFactory.EntityData.EntityType.Name;
                string classFName = foreignKeyColumn; //name of the class we are looking for columns from
                // The comparison ignores case. With role "Owner", source type "Person" and target
                // type "Car", the join segment becomes "(Car.Owner!Person as Owner)". With role
                // "person" and type "Person" it stays "(Car.person)".
                if (classFName.ToLower() != definedParent.ToLower())
                {
                    classFName = classFName + "!" + definedParent + " as " + classFName;
                }
                ObjectPath path = this.ReferenceData.TargetData.GetPath(this.ReferenceData.TargetData.EntityType.Name).Join("(" + ReferenceData.TargetData.EntityType.Name + "." + classFName + ")").Where(parentFactory.ReferenceData.TargetRole + "=?");
                // Empty qualifier and alias with the target type name select whole target
                // entities, which the loop below then treats as IEntity.
                SelectExpression column = new SelectExpression(new ExpressionName("", this.ReferenceData.TargetData.EntityType.Name), "");
                ObjectQuery query = new ObjectQuery(path, new SelectExpression[] { column });

                //preload correctely
                PreloadFlags preloadMode = PreloadFlags.Reference;
                ObjectContext context = storage.Context;
                // Without a context, or with a disconnected one, nothing is preloaded and only
                // entities already in local storage are found.
                if (context != null && !context.Disconnected)
                {
                    // preload the entities when necessary
                    if (!sourceEntity.State.IsReferenceComplete(this.ReferenceData.TargetRole, ref preloadMode))
                    {
                        context.Preload(path, new object[] { sourceEntity });
                        sourceEntity.State.CompleteReference(this.ReferenceData.TargetRole, (PreloadFlags.Reference | PreloadFlags.Lite));
                    }

                }

                items = storage.Collect(query, sourceEntity);


            }
            else
            {
                //1toN or mutiplicity of N
                ObjectPath path = this.ReferenceData.TargetData.GetPath(this.ReferenceData.TargetData.EntityType.Name).Join("(" + ReferenceData.TargetData.EntityType.Name + "." + parentFactory.ReferenceData.TargetRole + ")").Where(parentFactory.ReferenceData.TargetRole + "=?");
                SelectExpression column = new SelectExpression(new ExpressionName("", this.ReferenceData.TargetData.EntityType.Name), "");
                ObjectQuery query = new ObjectQuery(path, new SelectExpression[] { column });

                //preload correctely
                PreloadFlags preloadMode = PreloadFlags.Reference;
                ObjectContext context = storage.Context;
                if (context != null && !context.Disconnected)
                {
                    // preload the entities when necessary
                    if (!sourceEntity.State.IsReferenceComplete(this.ReferenceData.TargetRole, ref preloadMode))
                    {
                        context.Preload(path, new object[] { sourceEntity });
                        sourceEntity.State.CompleteReference(this.ReferenceData.TargetRole, (PreloadFlags.Reference | PreloadFlags.Lite));
                    }

                }
                items = storage.Collect(query, sourceEntity);


                
            }
        

            foreach (IEntity item in items)
            {
                // Each item's state must implement IRelationalEntityState or this cast throws. If
                // nothing is found, the result is an empty enumerator.
                retVal.Add(((IRelationalEntityState)item.State).Key);
            }

            return retVal.GetEnumerator();
        }

		#region IReferenceMappingStrategyProvider Members

        /// <summary>
        /// The join pairs the primary key of the Remote2 strategy of the parent reference's target
        /// with the parent's foreign key. The selector, alias and hint are passed through
        /// unchanged.
        /// </summary>
        public Mivirio.Relational.RelationalOperator Join(bool isOuterJoin, Mivirio.Relational.RelationalOperator source, Mivirio.Relational.RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, Mivirio.Relational.JoinHint joinHint)
        {
            IEntityMappingStrategyProvider entityMappingStrategyProvider = (IEntityMappingStrategyProvider)parentFactory.ReferenceData.TargetData.GetService(typeof(IEntityMappingStrategyProvider));
            IEntityMappingStrategy remoteStrategy = entityMappingStrategyProvider.GetMappingStrategy(MappingStrategyEnum.Remote2);
            

           
            return new JoinOperator(isOuterJoin, source, remoteStrategy.KeyMappingStrategy.PrimaryKey, targetQuery, parentFactory.ForeignKey, selector, alias, joinHint);
        }

        /// <summary>
        /// Forwards to the shorter overload.
        /// </summary>
        public Mivirio.Relational.RelationalOperator Join(bool isOuterJoin, Mivirio.Relational.RelationalOperator source, Mivirio.Relational.RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, bool partial, EntityData sourceEntity, Mivirio.Relational.JoinHint joinHint)
		{
 			return Join( isOuterJoin, source, targetQuery, targetKey, selector, alias, joinHint );
		}

		/// <summary>
		/// Both Cross overloads wrap a CrossOperator over the source and either a target query or a
		/// second operator, passing the alias, join condition, outer-join flag and hint through.
		/// </summary>
		public Mivirio.Relational.RelationalOperator Cross(Mivirio.Relational.RelationalOperator source, Mivirio.Relational.RelationalQuery targetQuery, string correlation, string alias, Mivirio.Expression.ExpressionNode joinCondition, bool isOuterJoin, Mivirio.Relational.JoinHint joinHint)
		{
			return new Mivirio.Relational.CrossOperator(source,targetQuery,alias,joinCondition,isOuterJoin, joinHint);
		}

		public Mivirio.Relational.RelationalOperator Cross(Mivirio.Relational.RelationalOperator source, Mivirio.Relational.RelationalOperator source2, string correlation, string alias, Mivirio.Expression.ExpressionNode joinCondition, bool isOuterJoin, Mivirio.Relational.JoinHint joinHint)
		{
 			return new Mivirio.Relational.CrossOperator(source, source2, alias, joinCondition, isOuterJoin, joinHint);
		}

		/// <summary>
		/// Does anything only when isGloballyLoaded. It then collects the root entities matching
		/// path and args from the context's local storage and marks this reference complete on each
		/// non-null one with the Reference flag alone, so it reads nothing from the database
		/// itself.
		/// </summary>
		public void FetchReference(Mivirio.Object.Disconnected.ObjectContext context, Mivirio.Object.Query.ObjectPath path, object args, string root, string alias, bool isGloballyLoaded)
		{
            // preload the entities when necessary
            if (isGloballyLoaded)
            {
                SelectExpression column = new SelectExpression(new ExpressionName("", root), "");
                ObjectQuery query = new ObjectQuery(path, new SelectExpression[] { column });
                ICollection items;
                items = context.LocalStorage.Collect(query, args);
                foreach (IEntity item in items)
                {
                    if (item != null)
                    {
                        IEntityFactory factory = item.State.EntityFactory;
                        item.State.CompleteReference(this.ReferenceData.TargetRole, PreloadFlags.Reference);
                    }
                }
            }  

        }


        /// <summary>
        /// Runs the same preload as the general branch of EnumTargetKeys when connected and
        /// incomplete. It only preloads and neither marks the reference complete nor returns
        /// entities.
        /// </summary>
        public void FetchTargetEntities( IEntity sourceEntity )
        {
            DataSetObjectStorage storage = (DataSetObjectStorage)(sourceEntity.State.Storage);
            PreloadFlags preloadMode = PreloadFlags.Reference;
            ObjectContext context = storage.Context;
            
            if ( context != null && !context.Disconnected )
            {
            // preload the entities when necessary

            if ( !sourceEntity.State.IsReferenceComplete(this.ReferenceData.TargetRole, ref preloadMode) )
                {
                
                ObjectPath path = this.ReferenceData.TargetData.GetPath( this.ReferenceData.TargetData.EntityType.Name ).Join( "(" + ReferenceData.TargetData.EntityType.Name + "." + parentFactory.ReferenceData.TargetRole + ")" ).Where( parentFactory.ReferenceData.TargetRole + "=?" );
                    context.Preload( path, new object[] { sourceEntity } );
                }
            }
        }

        /// <summary>
        /// Returns this instance for every MappingStrategyEnum value.
        /// </summary>
        public IReferenceMappingStrategy GetMappingStrategy(MappingStrategyEnum ms)
		{
			return this;
        }
        #endregion

        #region ISingleReferenceReader/Writer Members

        /// <summary>
        /// Returns null when no target refers to the source, the single target when exactly one
        /// does, and throws when two or more do.
        /// </summary>
        public object GetValue(IEntity sourceEntity)
        {
            ICollection collection = this.Collect(sourceEntity);
            IEnumerator iter = collection.GetEnumerator();
            if (!iter.MoveNext())
                return null;

            object value = iter.Current;

            if (iter.MoveNext())
                throw new Exception("constraint violation: too many entities found");

            return value;
        }

        /// <summary>
        /// Example: if A currently links to T1, SetValue(A, T2) first sets T1's foreign key to
        /// null, then sets T2's to A. If T2 already pointed at another entity it is overwritten
        /// without error, and SetValue(A, null) only clears.
        /// </summary>
        public void SetValue(IEntity sourceEntity, IEntity targetEntity)
        {
            //  InverseForeignKeyFactory relation has only one element
            //  so, removes the element or call the addition methot
            //  for assign a new element.

            object old = this.GetValue(sourceEntity);

            if (old != null)
                this.Remove(sourceEntity, (IEntity)old);

            if (targetEntity != null)
                this.Add(sourceEntity, targetEntity, false);
        }

        #endregion

        /// <summary>
        /// Builds the expression from the same arguments through the parent foreign-key factory.
        /// </summary>
        public ExpressionNode GetRelationalExpression(string correlation, string value, string alias)
        {
            return parentFactory.GetRelationalExpression(correlation, value, alias);

        }
    }
}
