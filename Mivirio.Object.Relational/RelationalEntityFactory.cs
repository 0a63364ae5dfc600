/*
 * Serves as the base for relational entity factories: it holds the entity data, the list of mapped
 * data columns and one mapping strategy, and registers itself on the entity data as service,
 * loader and mapping provider. Initialize completes DataColumns by adding columns for each
 * property, then each reference, then the key columns. Loading and reference completion are either
 * forwarded to the loader of the entity data that actually owns an oid or fanned out to each child
 * entity data. The nested strategy builds queries over an inheritance tree by combining this
 * entity's own query with its children's through renames, projections and unions.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Relational;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Disconnected;

namespace Mivirio.Object.Relational
{


	public abstract class RelationalEntityFactory : IService, IEntityLoader, IEntityMappingStrategyProvider
	{
		private EntityData entityData;
		private EntityMappingStrategy mappingStrategy;
		/// <summary>
		/// Empty until Initialize runs, so code reading DataColumns must come after that call.
		/// </summary>
		protected IList dataColumns = new ArrayList();

		public RelationalEntityFactory(EntityData entityData, XmlNode metadata, XmlNamespaceManager nsmgr)
		{
			this.entityData = entityData;

			// This virtual call runs from the base constructor, before any derived constructor
			// body, so an override cannot rely on fields the derived class sets.
			this.mappingStrategy = this.CreateMappingStrategy();

			entityData.RegisterService(typeof(IService), this);
			entityData.RegisterService(typeof(IEntityMappingStrategyProvider), this);
			entityData.RegisterService(typeof(IEntityLoader), this);
		}

		public void Initialize()
		{
			foreach (PropertyData propertyData in this.EntityData.PropertyInfos)
			{
				this.RegisterPropertyData(propertyData.Name, propertyData);
			}

			foreach (ReferenceData referenceData in this.EntityData.ReferenceInfos)
			{
				this.RegisterReferenceData(referenceData.TargetRole, referenceData);
			}

			IKeyMappingStrategy keyMappingStrategy = (IKeyMappingStrategy) this.EntityData.OidData.GetService(typeof(IKeyMappingStrategy));
			keyMappingStrategy.InsertKeyColumns(this.dataColumns);
		}

		protected virtual EntityMappingStrategy CreateMappingStrategy()
		{
			return new EntityMappingStrategy(this);
		}

		/// <summary>
		/// The argument is ignored; every mapping strategy kind returns the same instance.
		/// </summary>
		public IEntityMappingStrategy GetMappingStrategy(MappingStrategyEnum ms)
		{
			return this.mappingStrategy;
		}

		public EntityData EntityData
		{
			get { return this.entityData; }
		}

		public IKeyMappingStrategy KeyMappingStrategy
		{
			get
			{
				return (IKeyMappingStrategy) this.EntityData.OidData.GetService(typeof (IKeyMappingStrategy));
			}
		}

		public ICollection DataColumns
		{
			get
			{
				return this.dataColumns;
			}
		}

		public void RegisterPropertyData(string name, PropertyData propertyData)
		{
			IPropertyMapping propertyMapper = (IPropertyMapping) propertyData.GetService(typeof(IPropertyMapping));
			propertyMapper.InsertDataColumn(this.dataColumns);
		}

		public void RegisterReferenceData(string role, ReferenceData referenceData)
		{
			IReferenceMapping referenceMapper = (IReferenceMapping) referenceData.GetService(typeof(IReferenceMapping));
			referenceMapper.InsertDataColumn(this.dataColumns);
		}

		public virtual RelationalQuery ProperInstancesQuery
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Passes the same correlation, path and arguments on to each child entity's loader.
		/// </summary>
		public virtual void Load(ObjectContext context, string correlation, Mivirio.Object.Query.ObjectPath path, object args)
		{
			Mivirio.Object.Query.Correlation corr = (Mivirio.Object.Query.Correlation) path.Correlations[correlation];
			
			foreach (EntityData childData in this.EntityData.ChildrenInfo)
			{
				IEntityLoader entityLoader = (IEntityLoader) childData.GetService(typeof(IEntityLoader));
				entityLoader.Load(context, correlation, path, args);
			}
		}


		/// <summary>
		/// Hands the request to whichever loader the entity data for this oid has registered.
		/// </summary>
		public virtual void CompleteReference(IObjectStorage storage, string oid, string roleName, PreloadFlags flags)
		{
			EntityData actualEntityData = this.EntityData.GetActualEntityData(oid);
			IEntityLoader entityLoader = (IEntityLoader) actualEntityData.GetService(typeof(IEntityLoader));

			entityLoader.CompleteReference(storage, oid, roleName, flags);
		}

		public virtual void Load(ObjectContext context, String oid)
		{
			EntityData actualEntityData = this.EntityData.GetActualEntityData(oid);
			IEntityLoader entityLoader = (IEntityLoader) actualEntityData.GetService(typeof(IEntityLoader));

			entityLoader.Load(context, oid);
		}

		/// <summary>
		/// Keeps only a reference to the factory, so each property below reflects the factory's
		/// current columns and children whenever it is read.
		/// </summary>
		protected class EntityMappingStrategy : IEntityMappingStrategy
		{
			private RelationalEntityFactory entityFactory;

			public EntityMappingStrategy(RelationalEntityFactory factory)
			{
				this.entityFactory = factory;
			}

			public EntityData EntityData
			{
				get { return this.entityFactory.EntityData; }
			}

			/// <summary>
			/// Starts from this entity's own query, null for an abstract entity, and adds each
			/// child's full query projected onto this entity's columns, joining them with unions.
			/// </summary>
			public virtual RelationalQuery AllInstancesQuery
			{
				get
				{
					RelationalQuery query = this.entityFactory.ProperInstancesQuery;

					foreach (EntityData childData in this.entityFactory.EntityData.ChildrenInfo)
					{
						IEntityMappingStrategyProvider entityFactoryProvider = 
							(IEntityMappingStrategyProvider) childData.GetService(
							typeof(IEntityMappingStrategyProvider));

						IEntityMappingStrategy childMappingStrategy =
							entityFactoryProvider.GetMappingStrategy(MappingStrategyEnum.Remote2);

						SelectExpression[] columns = new SelectExpression[this.entityFactory.DataColumns.Count];
						int i = 0;

						foreach (DataColumn dataColumn in this.entityFactory.DataColumns)
						{
							string parentPk = this.KeyMappingStrategy.PrimaryKey;
							string childPk = childMappingStrategy.KeyMappingStrategy.PrimaryKey;

							// When the child keys its rows under another column name, that column
							// is selected under the parent's key name; for a parent key ParentId
							// and child key ChildId, the output column ParentId reads [ChildId].
							if (dataColumn.ColumnName == parentPk && childPk != parentPk)
							{
								// Artificial issue for allow the oid in the type info
								columns[i++] = new SelectExpression(parentPk, new ExpressionName("", "[" + childPk + "]"));
							}
							else
							{
								columns[i++] = new SelectExpression(dataColumn.ColumnName, new ExpressionName("", dataColumn.ColumnName));
							}
						}

						RelationalQuery childQuery = childMappingStrategy.AllInstancesQuery.Rename(childData.EntityType.Name).Project(columns);
						childQuery.Parent = query;

						// With no own query the first child's projection becomes the result, so an
						// abstract parent with two children yields one union of the two child
						// queries.
						if(query == null )
						{
							query = childQuery;
						} else {
							// The union's output columns carry only the parent's column names,
							// without types or constraints.
							DataColumn[] renameColInfoArray = new DataColumn[this.entityFactory.DataColumns.Count];
							i = 0;
							foreach (DataColumn colInfo in this.entityFactory.DataColumns)
							{
								renameColInfoArray[i++] = new DataColumn(colInfo.ColumnName);
							}
							query = new UnionQuery(query, childQuery, renameColInfoArray);
						}
					}

					return query;
				}
			}

			/// <summary>
			/// Lists this entity's own query first and then each child's list in turn, a
			/// depth-first order that includes null for an abstract entity.
			/// </summary>
			public virtual ICollection AllInstancesQueryArray
			{
				get
				{
					ArrayList list = new ArrayList();
					list.Add(this.entityFactory.ProperInstancesQuery);

					foreach (EntityData childData in this.entityFactory.EntityData.ChildrenInfo)
					{
						IEntityMappingStrategyProvider entityFactoryProvider = 
							(IEntityMappingStrategyProvider) childData.GetService(
							typeof(IEntityMappingStrategyProvider));

						IEntityMappingStrategy childMappingStrategy =
							entityFactoryProvider.GetMappingStrategy(MappingStrategyEnum.Remote2);

						list.AddRange(childMappingStrategy.AllInstancesQueryArray);
					}

					return list;
				}
			}
			
			/// <summary>
			/// Lists this entity data followed by every descendant, in the same depth-first order
			/// as AllInstancesQueryArray.
			/// </summary>
			public virtual ICollection AllChildsArray
			{
				get
				{
					ArrayList list = new ArrayList();
					list.Add(this.entityFactory.EntityData);

					foreach (EntityData childData in this.entityFactory.EntityData.ChildrenInfo)
					{
						IEntityMappingStrategyProvider entityFactoryProvider = 
							(IEntityMappingStrategyProvider) childData.GetService(
							typeof(IEntityMappingStrategyProvider));

						IEntityMappingStrategy childMappingStrategy =
							entityFactoryProvider.GetMappingStrategy(MappingStrategyEnum.Remote2);

						list.AddRange(childMappingStrategy.AllChildsArray);
					}

					return list;
				}
			}

			public virtual RelationalQuery ProperInstancesQuery
			{
				get
				{
					return this.entityFactory.ProperInstancesQuery;
				}
			}

			public IKeyMappingStrategy KeyMappingStrategy
			{
				get
				{
					return (IKeyMappingStrategy) this.entityFactory.EntityData.OidData.GetService(typeof (IKeyMappingStrategy));
				}
			}
		}
	}

}
