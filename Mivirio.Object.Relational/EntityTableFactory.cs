/*
 * Maps one entity type onto one table of a DataSet-based local storage. It creates and finds
 * entity objects over rows, loads rows from the domain's remote relational source, and writes
 * changes back to it. The constructor reads the table name, optional update, insert and delete
 * commands and a distinct mode from XML mapping metadata, and checks them against whether the
 * entity is abstract. Each entity object is cached in its table's ExtendedProperties, keyed by its
 * DataRow, so Create and Find hand out one object per row. UpdateAll writes entity rows and then
 * relations from a copy of the local storage, and the per-table "Updated" flag, reset by Validate,
 * lets UpdateEntities write a table once per round.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Collections;
using System.Data;

using Mivirio.Data;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Query;
using Mivirio.Expression;
using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;

namespace Mivirio.Object.Relational
{
	public class EntityTableFactory : RelationalEntityFactory, IEntityFactory, IEntityUpdater, IEntityLoader
	{
		/// <summary>
		/// Supported makes Load ask the source for DISTINCT rows over all columns; Emulated selects
		/// distinct keys first and joins them back to all instances to get the remaining columns.
		/// </summary>
		enum DistinctMode { Supported, Emulated }

		/// <summary>
		/// Defaults to Supported, the enum's zero value, when the metadata has no distinctMode
		/// attribute.
		/// </summary>
		private DistinctMode distinctMode;

		/// <summary>
		/// Resolved from the OID data's services on every access; Create needs it to assign a key
		/// before the entity constructor runs.
		/// </summary>
		public IOidFactory OidFactory
		{
			get
			{
				return (IOidFactory) this.EntityData.OidData.GetService(typeof (IOidFactory));
			}
		}

		/// <summary>
		/// Null exactly when the entity is abstract, which the constructor enforces.
		/// </summary>
		private Type implementationType;
		/// <summary>
		/// Empty for abstract entities, which makes ProperInstancesQuery return null.
		/// </summary>
		private string tableName;
		private ConstructorInfo constructorInfo;
		/// <summary>
		/// The three command strings stay null when their metadata attribute is absent and are
		/// handed to UpdateTable as they are.
		/// </summary>
		private string updateCommand;
		private string insertCommand;
		private string deleteCommand;
		/// <summary>
		/// Serializes UpdateAll only among calls made through this same factory instance.
		/// </summary>
		private object _oLock = new object();
		/// <summary>
		/// Static, so one handler list receives validation of every table from every factory.
		/// </summary>
		private static ValidateEventHandler validateEntity;

		/// <summary>
		/// The base constructor runs first and registers this object as the loader and mapping
		/// provider before any of the checks below can throw.
		/// </summary>
		public EntityTableFactory(EntityData entityData, Type implementationType, XmlNode metadata, XmlNamespaceManager nsmgr)
			: base(entityData, metadata, nsmgr)
		{
			this.implementationType = implementationType;


			if (this.implementationType != null)
			{
				if (this.EntityData.IsAbstract)
				{
					throw new Exception("Abstract entity " + this.EntityData.EntityType.FullName + " should not have an implementation type");
				}
				// Looks among public and non-public instance constructors for the (IEntityState,
				// object[]) signature; Create passes its args array into it and Find passes null.
				this.constructorInfo = this.ImplementationType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] {typeof(IEntityState), typeof(object[])}, null);
				if (constructorInfo == null)
				{
					throw new Exception("Class " + this.ImplementationType.Name + " has no protected constructor");
				}

				// GetField(string) finds only public fields, and the value is written with a null
				// target, so the field is set as a static member pointing at this factory.
				FieldInfo factoryField = this.ImplementationType.GetField("Factory");

				if (factoryField != null)
				{
					factoryField.SetValue(null, this);
				}
			}
			else
			{
				if (!this.EntityData.IsAbstract)
				{
					throw new Exception("Concrete entity " + this.EntityData.EntityType.FullName + " should an implementation type");
				}
			}

			// The "mapping" prefix must be registered in nsmgr for these attribute lookups to
			// resolve.
			XmlNode tableNode = metadata.SelectSingleNode("mapping:entity/@table", nsmgr);
			if (tableNode == null)
			{
				if (!this.EntityData.IsAbstract)
				{
					throw new Exception("Concrete entity " + this.EntityData.EntityType.FullName + " should have a table name");
				}
				this.tableName = "";
			} else {
				if (this.EntityData.IsAbstract)
				{
					throw new Exception("Abstract entity " + this.EntityData.EntityType.FullName + " should not have a table name");
				}
				this.tableName = tableNode.Value;
			}

			XmlNode updateCommandNode = metadata.SelectSingleNode("mapping:entity/@updateCommand", nsmgr);
			if (updateCommandNode != null) this.updateCommand = updateCommandNode.Value;

			XmlNode insertCommandNode = metadata.SelectSingleNode("mapping:entity/@insertCommand", nsmgr);
			if (insertCommandNode != null) this.insertCommand = insertCommandNode.Value;

			XmlNode deleteCommandNode = metadata.SelectSingleNode("mapping:entity/@deleteCommand", nsmgr);
			if (deleteCommandNode != null) this.deleteCommand = deleteCommandNode.Value;

			XmlNode distinctModeNode = metadata.SelectSingleNode("mapping:entity/@distinctMode", nsmgr);
			// Parsing ignores case, so "emulated" selects Emulated; any other unknown word makes
			// Enum.Parse throw.
			if (distinctModeNode != null) this.distinctMode = (DistinctMode) Enum.Parse(typeof(DistinctMode), distinctModeNode.Value, true);

			// Only concrete entities register as factory and updater here, so UpdateAll finds no
			// updater registered by this code for abstract entity data.
			if (this.implementationType != null)
			{
				this.EntityData.RegisterService(typeof (IEntityFactory), this);
				this.EntityData.RegisterService(typeof (IEntityUpdater), this);
			}
		}

		public Type ImplementationType
		{
			get { return this.implementationType; }
		}

		public string TableName
		{
			get { return this.tableName; }
		}

		/// <summary>
		/// A storage that is not a DataSetObjectStorage fails the cast below with an
		/// InvalidCastException.
		/// </summary>
		public object Create(IObjectStorage storage, params object[] args)
		{
			if (this.EntityData.IsAbstract)
			{
				throw new Exception("Cannot instantiate instances of abstract entity types");
			}
			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;
			DataRow row = dataSet.CreateRow(this.tableName, this.DataColumns);
			EntityState entityState = new EntityState(row, dataSet, this);

			// The key is written into the row before the implementation constructor runs, so that
			// constructor already sees a keyed entity.
			this.OidFactory.CreateKey(entityState);

			IEntity entity = (IEntity) this.constructorInfo.Invoke(new object[] {entityState, args});
			// Caching the object under its row lets Find return this same instance later instead
			// of building a second wrapper.
			row.Table.ExtendedProperties[row] = entity;

			return entity;
		}

		internal KeyValue GetKey(EntityState state)
		{
			DataRow dataRow = state.Row;

			return this.KeyMappingStrategy.GetKey(dataRow);
		}

		internal String GetOid(EntityState state)
		{
			return this.KeyMappingStrategy.GetOid(this.KeyMappingStrategy.GetKey(state.Row));
		}

		/// <summary>
		/// Returns null when the table has no index yet or no row matches the key; otherwise it
		/// builds and caches the entity wrapper on first access.
		/// </summary>
		public IEntity Find(IObjectStorage storage, String oid)
		{
			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;
			DataView index = dataSet.GetIndex(this.tableName, this.KeyMappingStrategy.SortString);

			if (index == null)
			{
				return null;
			}

			// Turns the oid into the key values that DataView.Find matches against the index's
			// sort columns.
			KeyValue key = this.KeyMappingStrategy.ExtractKey(oid);
			int pos = index.Find(key.Values);
			
			if (pos == -1)
			{
				return null;
			}

			DataRow dataRow = index[pos].Row;
			IEntity entity = (IEntity) dataRow.Table.ExtendedProperties[dataRow];

			if (entity == null)
			{
				EntityState entityState = new EntityState(dataRow, dataSet, this);
				entity = (IEntity) this.constructorInfo.Invoke(new object[] {entityState, null});
				dataRow.Table.ExtendedProperties[dataRow] = entity;
			}

			return entity;
		}

		/// <summary>
		/// Reads the rows this path selects under the given correlation into a temporary table,
		/// merges them into the local table, then lets the base version load each child entity with
		/// the same arguments.
		/// </summary>
		public override void Load(ObjectContext context, string correlation, Mivirio.Object.Query.ObjectPath path, object args)
		{
			RelationalObjectSource objectSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(this.EntityData.Domain);
			if(objectSource == null)
			{
				throw new Exception("Remote source not found in the context for domain " + this.EntityData.Domain);
			}

			object args2 = RelationalQueryGenerator.GenerateArgs(args);
			RelationalOperator op = PreloadQueryGenerator.GenerateOperator(MappingStrategyEnum.Remote2, path, correlation, EntityData);

			ArrayList projection = new ArrayList();

			foreach (DataColumn column in this.DataColumns)
			{
				// Each column is read as correlation.column and aliased to its own name, so the
				// filled table's columns match DataColumns.
				projection.Add(new SelectExpression(column.ColumnName, new ExpressionName(correlation, column.ColumnName)));
			}

			RelationalQuery query;

			if (this.distinctMode == DistinctMode.Supported)
			{
				query = op.Project(projection);
				query.Distinct = true;

			}
			else
			{
				// The correlation is only checked to exist in the path; a missing one throws
				// before any query is built.
				Correlation corr = (Correlation) path.Correlations[correlation];
				if (corr == null)
				{
					throw new Exception("Correlation " + correlation + " not found in the ObjectPath");
				}
				IEntityMappingStrategy entityMapping = this.GetMappingStrategy(MappingStrategyEnum.Remote2);

				RelationalQuery keyQuery = entityMapping.KeyMappingStrategy.Project(op, correlation);
				keyQuery.Distinct = true;

				// The distinct key set becomes a derived table named t_1, joined on the primary
				// key to all instances under the correlation's alias before projecting the full
				// columns.
				op = new AliasOperator(keyQuery, "t_1");

				string primaryKey = entityMapping.KeyMappingStrategy.PrimaryKey;
				op = op.Join(false, 
					primaryKey, entityMapping.AllInstancesQuery, primaryKey, "t_1", 
					correlation, JoinHint.None);

				query = op.Project(projection);
			}
			// The temporary table's columns are case-insensitive, so the source's column name
			// casing need not match DataColumns.
			DataTable dataTable = DataUtils.CreateCaseInsesitiveDataTable();

			objectSource.RelationalSource.Fill(query, args2, dataTable);

			DataSetObjectStorage local = (DataSetObjectStorage) context.LocalStorage;
			DataView dataView = new DataView(dataTable);

			local.FillTable(this.tableName, this.DataColumns, dataView);

			// Runs after this table is filled, so a hierarchy loads from parent to children.
			base.Load(context, correlation, path, args);
		}

		/// <summary>
		/// Builds a path rooted at the entity type name with a single "= ?" filter bound to the
		/// extracted key; unlike the base version it does not hand off to the entity data that
		/// actually owns the oid.
		/// </summary>
		public override void Load(ObjectContext context, String oid)
		{
			string root = this.EntityData.EntityType.Name;
			ObjectPath path = this.EntityData.GetPath(root).Where("[" + root + "] = ?");

			RelationalObjectSource objectSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(this.EntityData.Domain);
			if(objectSource == null)
			{
				throw new Exception("Remote source not found in the context for domain " + this.EntityData.Domain);
			}

			KeyValue key = this.KeyMappingStrategy.ExtractKey(oid);

			object args = RelationalQueryGenerator.GenerateArgs(new object[] {key});
			RelationalOperator op = RelationalQueryGenerator.GenerateOperator(MappingStrategyEnum.Remote2, path);
			DataTable dataTable = DataUtils.CreateCaseInsesitiveDataTable();

			objectSource.RelationalSource.Fill(op.AsQuery(), args, dataTable);

			DataSetObjectStorage local = (DataSetObjectStorage) context.LocalStorage;

			local.FillTable(this.tableName, this.DataColumns, new DataView(dataTable));
		}

		/// <summary>
		/// Drops the cached entity objects together with the rows, then clears each reference
		/// writer's data; a table never created is left alone.
		/// </summary>
		public void Clear(IObjectStorage storage)
		{
			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;
			DataTable table = dataSet.GetTable(this.tableName, null);

			if (table == null)
			{
				return;
			}

			// This also removes the "Updated" flag, which Convert.ToBoolean reads as false, so the
			// next UpdateEntities writes the table again.
			table.ExtendedProperties.Clear();
			table.Clear();

			foreach (ReferenceData referenceData in this.EntityData.ReferenceInfos)
			{
				IReferenceWriter refWriter = (IReferenceWriter) referenceData.GetService(typeof(IReferenceWriter));
				if (refWriter != null)
				{
					refWriter.Clear(storage);
				}
			}
		}

		/// <summary>
		/// Resetting "Updated" to false re-arms UpdateEntities for this table before the static
		/// ValidateEntity handlers run.
		/// </summary>
		public void Validate(IObjectStorage storage, ObjectContext context)
		{
			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;
			DataTable table = dataSet.GetTable(this.tableName, null);

			if (table == null)
			{
				return;
			}

			table.ExtendedProperties["Updated"] = false;

			this.RaiseValidate(table, context);			
		}

		/// <summary>
		/// For each domain in turn, every entity updater writes its rows before any of them writes
		/// relations, so relation rows can refer to entities already written in that domain.
		/// </summary>
		public void UpdateAll(Guid idTransaction, ObjectContext context, ArrayList domains)
		{
			IEntityUpdater entityUpdater;
 
			lock (_oLock) 
			{	
				DataSetObjectStorage dataSet = (DataSetObjectStorage) context.LocalStorage;
				// Updaters work on a copy, and the local DataSet accepts its changes only after
				// every domain has been written; if an updater throws, the local storage keeps its
				// pending changes.
				DataSetObjectStorage copyDataSet = dataSet.Copy();

				foreach (ObjectDomain domain in domains)
				{
					foreach (EntityData entityData in domain.EntityInfos)
					{
						entityUpdater = (IEntityUpdater) entityData.GetService(typeof(IEntityUpdater));
						if (entityUpdater != null)
						{
							entityUpdater.UpdateEntities(idTransaction, context, copyDataSet);
						}
					}

					foreach (EntityData entityData in domain.EntityInfos)
					{
						entityUpdater = (IEntityUpdater) entityData.GetService(typeof(IEntityUpdater));
						if (entityUpdater != null)
						{
							entityUpdater.UpdateRelations(idTransaction, context, copyDataSet);
						}
					}
				}

				((DataSetObjectStorage) context.LocalStorage).DataSet.AcceptChanges();
			}
		}

		/// <summary>
		/// Uses the given storage when it is a DataSetObjectStorage and otherwise falls back to the
		/// context's local storage.
		/// </summary>
		public void UpdateEntities(Guid idTransaction, ObjectContext context, IObjectStorage p_storage)
		{
			RelationalObjectSource objectSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(this.EntityData.Domain);
			if(objectSource == null)
			{
				throw new Exception("Remote source not found for domain " + this.EntityData.Domain.Name);
			}


			DataSetObjectStorage dataSet;

			if (p_storage == null || !(p_storage is DataSetObjectStorage) )
				dataSet = (DataSetObjectStorage) context.LocalStorage;
			else
				dataSet = (DataSetObjectStorage) p_storage;
			
			DataTable table = dataSet.GetTable(this.tableName, null);

			if (table == null)
			{
				return;
			}

			// The check and set of "Updated" happen under the table's lock, so of two calls racing
			// on one table only the first writes it.
			lock (table) 
			{				
				// Convert.ToBoolean(null) is false, so a table whose flag was never set is
				// written.
				if (Convert.ToBoolean(table.ExtendedProperties["Updated"]))
				{
					return;
				}

				table.ExtendedProperties["Updated"] = true;

				// The update event receives the source's transaction for this id before the rows
				// are sent.
				this.EntityData.RaiseUpdateEvent(objectSource.GetTransaction(idTransaction));

				objectSource.UpdateTable(
					idTransaction,
					table,
					this.GetMappingStrategy(MappingStrategyEnum.Remote2).KeyMappingStrategy.Identity,
					this.updateCommand,
					this.insertCommand,
					this.deleteCommand,
					this.DataColumns);				
			}

		}

		/// <summary>
		/// Throws when the domain has no remote source; otherwise accepts the local table's changes
		/// and commits every reference writer.
		/// </summary>
		public void Commit(ObjectContext context)
		{
			RelationalObjectSource objectSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(this.EntityData.Domain);
			if(objectSource == null)
			{
				throw new Exception("Remote source not found for domain " + this.EntityData.Domain.Name);
			}

			DataSetObjectStorage dataSet = (DataSetObjectStorage) context.LocalStorage;
			DataTable table = dataSet.GetTable(this.tableName, null);

			if (table == null)
			{
				return;
			}

			table.AcceptChanges();

			foreach (ReferenceData referenceData in this.EntityData.ReferenceInfos)
			{
				IReferenceWriter refWriter = (IReferenceWriter) referenceData.GetService(typeof(IReferenceWriter));
				if (refWriter != null)
				{
					refWriter.Commit(context);
				}
			}
		}

		/// <summary>
		/// Relation rows are written only by the reference writers, each using the same transaction
		/// and storage.
		/// </summary>
		public void UpdateRelations(Guid transactionId, ObjectContext context, IObjectStorage p_storage)
		{
			foreach (ReferenceData referenceData in this.EntityData.ReferenceInfos)
			{
				IReferenceWriter refWriter = (IReferenceWriter) referenceData.GetService(typeof(IReferenceWriter));
				if (refWriter != null)
				{
					refWriter.Update(transactionId, context, p_storage);
				}
			}
		}

		/// <summary>
		/// Rolls the table back to its last accepted state, then asks each reference writer to do
		/// the same for its data.
		/// </summary>
		public void Cancel(IObjectStorage storage)
		{
			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;
			DataTable table = dataSet.GetTable(this.tableName, null);

			if (table == null)
			{
				return;
			}

			table.RejectChanges();

			foreach (ReferenceData referenceData in this.EntityData.ReferenceInfos)
			{
				IReferenceWriter refWriter = (IReferenceWriter) referenceData.GetService(typeof(IReferenceWriter));
				if (refWriter != null)
				{
					refWriter.Cancel(storage);
				}
			}
		}

		/// <summary>
		/// Removes from flags the preload bits already recorded on the row for roleName and reports
		/// whether any remain; if A|B is requested and the row records A, flags becomes B and the
		/// result is true.
		/// </summary>
		internal bool NeedsPreloading(EntityState state, string roleName, ref PreloadFlags flags)
		{
			if (state.Status == EntityStatus.Deleted)
			{
				return false;
			}

			KeyValue key = this.GetKey(state);
			DataSetObjectStorage dataSet = (DataSetObjectStorage) state.Storage;
			DataView index = dataSet.GetIndex(this.tableName, this.KeyMappingStrategy.SortString);
			int pos = index.Find(key.Values);
			EntityRow entityRow = (EntityRow) index[pos].Row;

			if (entityRow.RowState == DataRowState.Deleted)
			{
				return false;
			}

			PreloadFlags currentFlags = (PreloadFlags) entityRow.GetExtendedProperty(roleName);

			flags &=  ~currentFlags;

			return flags != PreloadFlags.None;
		}

		/// <summary>
		/// Forwards to the loader of the entity data that owns the oid when that is another type;
		/// otherwise ORs flags into the row's record for roleName, so recording A and then B leaves
		/// A|B.
		/// </summary>
		public override void CompleteReference(IObjectStorage storage, string oid, string roleName, PreloadFlags flags)
		{
			EntityData actualEntityData = this.EntityData.GetActualEntityData(oid);

			if (actualEntityData != this.EntityData)
			{
				IEntityLoader entityLoader = (IEntityLoader) actualEntityData.GetService(typeof(IEntityLoader));
				entityLoader.CompleteReference(storage, oid, roleName, flags);
				return;
			}

			DataSetObjectStorage dataSet = (DataSetObjectStorage) storage;			
			DataView index = dataSet.GetIndex(this.tableName, KeyMappingStrategy.SortString);
			KeyValue key = KeyMappingStrategy.ExtractKey(oid);
			int pos = index.Find(key.Values);
			EntityRow entityRow = (EntityRow) index[pos].Row;
			DataRowState dataRowState = entityRow.RowState;

			//Caso a linha tenha sido deletada, não devemos carregar os seus relacionamentos.
			if (dataRowState == DataRowState.Deleted)
			{
				return;
			}

			PreloadFlags currentFlags = (PreloadFlags) entityRow.GetExtendedProperty(roleName);

			currentFlags = currentFlags | flags;
			entityRow.SetExtendedProperty(roleName, (int) currentFlags);
		}

		/// <summary>
		/// Builds fresh column objects, accepting both DataColumn and DataColumnInfo entries,
		/// because a DataColumn can belong to only one DataTable; the scan therefore never reuses
		/// the columns held in DataColumns.
		/// </summary>
		public override RelationalQuery ProperInstancesQuery
		{
			get
			{
				ArrayList list = new ArrayList();

				foreach (object colInfo in this.DataColumns) {
					if(colInfo is DataColumn) {
						DataColumn dataColumn = (DataColumn) colInfo;			
						DataColumn dataColumn2 = new DataColumn();
						dataColumn2.AllowDBNull = dataColumn.AllowDBNull;
						dataColumn2.Caption = dataColumn.Caption;
						dataColumn2.ColumnName = dataColumn.ColumnName;
						dataColumn2.DataType = dataColumn.DataType;
						dataColumn2.DefaultValue = dataColumn.DefaultValue;
						dataColumn2.Expression = dataColumn.Expression;
						dataColumn2.MaxLength = dataColumn.MaxLength;
						dataColumn2.Unique = dataColumn.Unique;
						list.Add(dataColumn2);
					} else {
						DataColumnInfo dataColumnInfo = (DataColumnInfo) colInfo;			
						DataColumnInfo dataColumnInfo2 = new DataColumnInfo();
						dataColumnInfo2.AllowDBNull = dataColumnInfo.AllowDBNull;
						dataColumnInfo2.Caption = dataColumnInfo.Caption;
						dataColumnInfo2.ColumnName = dataColumnInfo.ColumnName;
						dataColumnInfo2.Type = dataColumnInfo.Type;
						dataColumnInfo2.DefaultValue = dataColumnInfo.DefaultValue;
						dataColumnInfo2.Expression = dataColumnInfo.Expression;
						dataColumnInfo2.MaxLength = dataColumnInfo.MaxLength;
						dataColumnInfo2.Unique = dataColumnInfo.Unique;
						list.Add(dataColumnInfo2);
					}
				}

				if (TableName != "")
					return new ScanQuery(TableName, list);
				else
					return null;
			}
		}

		/// <summary>
		/// The Synchronized attribute on these static accessors makes additions and removals lock
		/// on the type, so concurrent subscriptions do not lose handlers.
		/// </summary>
		public static event ValidateEventHandler ValidateEntity
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				validateEntity += value; 
			}
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { 
				validateEntity -= value; 
			}
		}

		/// <summary>
		/// Passes this factory as the sender together with the entity data, the table and the
		/// context.
		/// </summary>
		public void RaiseValidate(DataTable dt, ObjectContext context)
		{
			if (validateEntity != null)
			{
				validateEntity(this, new ValidateEventArgs(this.EntityData, dt, context));
			}
		}
	}
}
