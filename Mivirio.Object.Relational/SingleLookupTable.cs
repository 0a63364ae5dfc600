using System;
using System.Collections;
using System.Data;

using Mivirio.Object.Entity;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;

using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;
using Mivirio.Expression;
using Mivirio.Data;

using System.Xml;

namespace Mivirio.Object.Relational {
	/// <summary>
	/// Implementation of the IReferenceReader interface for a lookup tables.
	/// </summary>
	public class SingleLookupTableMapping : IService, IReferenceMapping, ISingleReferenceReader, IReferenceMappingStrategyProvider, IReferenceMappingStrategy {
		/// <summary>
		/// Each lookup row pairs one source key with at most one target key. The source column is
		/// marked unique in DataColumns, so a source entity can never hold two rows.
		/// </summary>
		ReferenceData	referenceData;
		ICollection		dataColumns;
		string			tableName;
		string			sourceForeignKey;
		string			targetForeignKey;

		/// <summary>
		/// Creates a new lookup table mapping strategy.
		/// </summary>
		/// <param name="referenceData">The reference to which this mapping strategy is associated.</param>
		/// <param name="sourceForeignKey">The foreign key to the source entity (the entity referencing the target).</param>
		/// <param name="targetForeignKey">The foreign key to the target entity.</param>
		/// <param name="tableName">The name of the lookup table.</param>
		public SingleLookupTableMapping(ReferenceData referenceData, string sourceForeignKey, string targetForeignKey, string tableName) {
			this.referenceData		= referenceData;
			this.tableName			= tableName;
			this.sourceForeignKey	= sourceForeignKey;
			this.targetForeignKey	= targetForeignKey;

			// The reader services are registered at construction. IReferenceMapping is registered
			// only later, in Initialize.
			ReferenceData.RegisterService(typeof(IReferenceReader), this);
			ReferenceData.RegisterService(typeof(ISingleReferenceReader), this);
			ReferenceData.RegisterService(typeof(IReferenceMappingStrategyProvider), this);
			ReferenceData.RegisterService(typeof(IReferenceMappingStrategy), this);
		}

		public void Initialize() {
			ReferenceData.RegisterService(typeof(IReferenceMapping), this);
		}

		/// <summary>
		/// The reference associated to this lookup table.
		/// </summary>
		public ReferenceData ReferenceData {
			get {
				return referenceData;
			}
		}

		/// <summary>
		/// The data columns of the lookup table.
		/// </summary>
		protected ICollection DataColumns {
			get {
				// The columns are built on first use, not in the constructor, so the entity
				// mapping strategies of both ends are only looked up when a row or query first
				// needs them.
				if (dataColumns == null) {
					IEntityMappingStrategyProvider source = (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService(typeof(IEntityMappingStrategyProvider));
					IEntityMappingStrategyProvider target = (IEntityMappingStrategyProvider) ReferenceData.TargetData.GetService(typeof(IEntityMappingStrategyProvider));
					// Only the first key column of each side is used, so both entities must have
					// single-column keys. Each lookup column takes that key column's data type.
					dataColumns = new DataColumn[] {
						new DataColumn(sourceForeignKey, source.GetMappingStrategy(MappingStrategyEnum.Remote2).KeyMappingStrategy.DataColumns[0].DataType),
						new DataColumn(targetForeignKey, target.GetMappingStrategy(MappingStrategyEnum.Remote2).KeyMappingStrategy.DataColumns[0].DataType)
					};
					((DataColumn[]) dataColumns)[0].Unique = true;
				}
				return dataColumns;
			}
		}

		/// <summary>
		/// The foreign key of the source entity.
		/// </summary>
		public string SourceForeignKey {
			get {
				return sourceForeignKey;
			}
		}

		/// <summary>
		/// The foreign key of the target entity.
		/// </summary>
		public string TargetForeignKey {
			get {
				return targetForeignKey;
			}
		}

		/// <summary>
		/// The name of the lookup table.
		/// </summary>
		public string TableName {
			get {
				return tableName;
			}
		}

		/// <summary>
		/// Not used.
		/// </summary>
		/// <param name="dataColumns">Not used.</param>
		public void InsertDataColumn(IList dataColumns) {
		}

		/// <summary>
		/// Retrieve the target entity.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <returns>The target entity.</returns>
		public object GetValue(IEntity sourceEntity) {
			DataRow row = LoadRow(sourceEntity);
			if (row == null)
				return null;

			// Target foreign key in the lookup table
			KeyValue foreignTargetKey = new KeyValue(row[TargetForeignKey]);

			// With a context the target is resolved through it. Without one, only entities already
			// in this storage can be found.
			DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
			ObjectContext context = storage.Context;
			if (context != null) {
				return context.Find(referenceData.TargetData, 
					((IKeyMappingStrategy) referenceData.TargetData.OidData).GetOid(foreignTargetKey)
				);
			}
			else {
				return storage.Find(referenceData.TargetData, 
					((IKeyMappingStrategy) referenceData.TargetData.OidData).GetOid(foreignTargetKey)
				);
			}
		}

		/// <summary>
		/// Retrieve the set of target entities related to the given source entity. In the current implementation it never returns more than one element.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <returns>The array of target entities.</returns>
		public ICollection Collect(IEntity sourceEntity) {
			// Wraps GetValue, so the result always has 0 or 1 element.
			object target = GetValue(sourceEntity);
			if (target == null)
				return new object[0];
			return new object[] { target };
		}

		/// <summary>
		/// Auxiliary method to retrieve the row within the lookup table related to the given source entity.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <returns>The data row related to the source entity.</returns>
		protected DataRow LoadRow(IEntity sourceEntity) {
			// Stays -1 when nothing is found, and -1 is also what DataView.Find returns on a miss.
			int rowIndex = -1;

			DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
			// The index can be absent until the table has been filled once. That is why it is
			// fetched again after LoadRelation.
			DataView linkIndex = storage.GetIndex(TableName, SourceForeignKey);
			if (linkIndex != null) 
				rowIndex = linkIndex.Find(sourceEntity.State.Oid);
			// Goes to the database only on a local miss. LoadRelation returns false once the
			// reference is complete, so an entity with no row does not query again.
			if (rowIndex == -1 && LoadRelation(sourceEntity)) {
				if (linkIndex == null)
					linkIndex = storage.GetIndex(TableName, SourceForeignKey);
				if (linkIndex != null)
					rowIndex = linkIndex.Find(sourceEntity.State.Oid);
			}
			if (rowIndex == -1)
				return null;

			// A deleted row still sits in the view. It is reported as missing, so GetValue returns
			// null and SetValue writes a new row.
			DataRow row = linkIndex[rowIndex].Row;
			if (row.RowState != DataRowState.Deleted)
				return row;

			// note: the row can be partially present, we return null
			// and let the caller to implement the proper action
			return null;
		}

		/// <summary>
		/// Implementation of the IReferenceMappingStategy interface.
		/// </summary>
		/// <param name="targetKey">The key mapping strategy of the target entity.</param>
		/// <returns>The relational operator.</returns>
		public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string correlation, string alias, JoinHint joinHint) {

			MappingStrategyEnum MS = MappingStrategyEnum.Remote2;
			// Names the lookup table inside the query, e.g. correlation "Order" and alias "c" give
			// "Order_c". The target join reuses this name to reach the lookup columns.
			string lsharedCorrelation = correlation + "_" + alias;
			IEntityMappingStrategyProvider otherMS = (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService(typeof(IEntityMappingStrategyProvider));

			// First join: the source primary key equals the lookup's source foreign key.
			RelationalOperator result = new JoinOperator(
				isOuterJoin, source,
				otherMS.GetMappingStrategy(MS).KeyMappingStrategy.PrimaryKey,
				new ScanQuery(TableName, DataColumns),
				SourceForeignKey,
				correlation, lsharedCorrelation, joinHint);


			// Second join: the lookup's target foreign key equals the target primary key. The
			// target is then exposed under alias.
			return new JoinOperator(
				isOuterJoin, result,
				TargetForeignKey,
				targetQuery,
				targetKey.PrimaryKey,
				lsharedCorrelation, alias, joinHint);
		}

		/// <summary>
		/// NOT IMPLEMENTED.
		/// </summary>
		/// <param name="targetKey">Not used.</param>
		/// <returns>The relational operator.</returns>
		public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, bool partial, EntityData sourceEntity, JoinHint joinHint) {
			// Only the overload without the partial flag is supported.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Implementation of the IReferenceMappingStategy interface.
		/// </summary>
		/// <returns>The relational operator.</returns>
		public RelationalOperator Cross(RelationalOperator source, RelationalQuery targetQuery, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint) {

			// Same correlation naming as Join. Only the source side is joined here; the target is
			// attached by a cross with the caller's condition.
			string lsharedCorrelation = correlation + "_" + alias; 
			MappingStrategyEnum MS = MappingStrategyEnum.Remote2;

			IEntityMappingStrategyProvider otherMS = (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService(typeof(IEntityMappingStrategyProvider));

			// JOIN THE SOURCE
			RelationalOperator result = new JoinOperator(
				isOuterJoin, source,
				otherMS.GetMappingStrategy(MS).KeyMappingStrategy.PrimaryKey,
				new ScanQuery(TableName, DataColumns),
				SourceForeignKey,
				correlation, lsharedCorrelation, joinHint);

			
			return new CrossOperator(result, targetQuery, alias, joinCondition, isOuterJoin, joinHint);
		}
		/// <summary>
		/// Implementation of the IReferenceMappingStategy interface - cross v2.
		/// </summary>
		/// <returns>The relational operator.</returns>
		public RelationalOperator Cross(RelationalOperator source, RelationalOperator source2, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint) {

			// JOIN THE SOURCE
			IEntityMappingStrategyProvider otherMS = (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService(typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy mappingStrategy = otherMS.GetMappingStrategy(MappingStrategyEnum.Remote2);
			// Unlike the other overloads, the lookup alias is built from the table name, e.g.
			// table "OrderCustomer" and alias "c" give "OrderCustomer_c".
			string lsharedCorrelation = TableName + "_" + alias;
			CrossOperator result = null;

			// Names qualified with the source entity type are rewritten to the lookup alias. This
			// must run before the equality below is added. Otherwise the source primary key
			// operand would be rewritten too, and the lookup would be joined to itself.
			joinCondition = ExpressionReplace.ReplaceNameQualifer(joinCondition, ReferenceData.SourceData.EntityType.Name, lsharedCorrelation);
			joinCondition = new ExpressionBinary(
				ScannerToken.AND,
				joinCondition,
				new ExpressionBinary(
					ScannerToken.EQUAL,
					new ExpressionName(lsharedCorrelation, SourceForeignKey),
					new ExpressionName(ReferenceData.SourceData.EntityType.Name, mappingStrategy.KeyMappingStrategy.PrimaryKey)
					)
				);
			
			// The lookup is crossed in with no condition of its own. Its link to the source is
			// enforced by the combined joinCondition on the second cross.
			result = new CrossOperator(
				source, 
				new AliasOperator(
					new ScanQuery(TableName, DataColumns), lsharedCorrelation),
					lsharedCorrelation, null,
					isOuterJoin, joinHint);

			result = new CrossOperator(
				result,
				source2, alias, joinCondition,
				isOuterJoin, joinHint);

			return result;
		}

		/// <summary>
		/// It loads the referenced entities for the given source. It is invoked by the LoadRow.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <returns>False if the reference was already complete or the storage has no context, true if it has been loaded.</returns>
		public bool LoadRelation(IEntity sourceEntity) {

			// PreloadFlags.Single is the flag both checked here and set by CompleteReference
			// below.
			PreloadFlags loadFlags = PreloadFlags.Single;
			if (sourceEntity.State.IsReferenceComplete(ReferenceData.TargetRole, ref loadFlags))
				return false;

			// Selects just this source entity. The "?" is bound to the entity through the
			// parameters below.
			ObjectPath path = ReferenceData.SourceData.GetPath(ReferenceData.SourceData.EntityType.Name).
				Where("[" + ReferenceData.SourceData.EntityType.Name + "] = ?");
        
		    string correlation = ReferenceData.SourceData.EntityType.Name+"_"+ReferenceData.TargetRole;

			ICollection parameters = RelationalQueryGenerator.GenerateArgs(new object[] { sourceEntity });
		    RelationalOperator q = RelationalQueryGenerator.GenerateOperator(MappingStrategyEnum.Remote2, path).AsQuery().Rename(correlation);

            // Joins on the source's "OID" column. This is a fixed name, not the mapped primary key
            // used by Join and Cross.
            q = new JoinOperator(false, q, 
				"OID", 
				new ScanQuery(TableName, DataColumns),
				SourceForeignKey, 
				ReferenceData.SourceData.EntityType.Name, correlation, 
				JoinHint.None);

			// Only the two foreign keys are returned, so the result matches the lookup table's own
			// columns for FillTable.
			RelationalQuery query = q.Project(
				new SelectExpression(TargetForeignKey, new ExpressionName(correlation, TargetForeignKey)),
				new SelectExpression(SourceForeignKey, new ExpressionName(correlation, SourceForeignKey))
			);
			// Distinct stops duplicate link rows from reaching the unique source column.
			query.Distinct = true;

			// EXECUTE THE QUERY

			DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
			// Without a context the reference is not marked complete, so a later call tries again.
			ObjectContext context = storage.Context;
			if (context == null)
				return false;
			// A missing remote source throws before anything is marked complete.
			RelationalObjectSource rdbSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(ReferenceData.SourceData.Domain);
			if (rdbSource == null)
				throw new Exception("Remote source not found for entity " + ReferenceData.SourceData.EntityType.FullName);

			// The rows are filled into a case-insensitive table, so column names from the database
			// need not match the configured case exactly.
			DataTable data = DataUtils.CreateCaseInsesitiveDataTable();

			rdbSource.RelationalSource.Fill(query, parameters, data);

			storage.FillTable(TableName, DataColumns, new DataView(data));
			// The reference is marked complete only after the rows are stored. A failed fill
			// leaves it open for another attempt.
			sourceEntity.State.CompleteReference(ReferenceData.TargetRole, PreloadFlags.Single);

			return true;
		}

		/// <summary>
		/// NOT IMPLEMENTED - used only on aggregates.
		/// </summary>
		public IEnumerator EnumTargetKeys(IEntity sourceEntity) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// NOT IMPLEMENTED - used only on aggregates.
		/// </summary>
		public void FetchReference(ObjectContext context, ObjectPath path, object args, string root, string alias, bool isGloballyLoaded) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// NOT IMPLEMENTED - used only on aggregates.
		/// </summary>
		public void FetchTargetEntities(IEntity sourceEntity) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called when the mapping strategy is built using a xml mapping. The xml tags are processed in the order they appear in the xml, so this method could be called
		/// before the inverse reference's mapping strategy is initilialized if the inverse tag simbling (e.g. the one declairing sourceForeignKey and targetForeignKey). This is 
		/// why the creator of this LookupTable always creates a "inverse" LookupTable (either a Factory or a Mapping). In this way we guarantee that all the inverse mappings are
		/// initilized.
		/// </summary>
		/// <param name="inverseReferenceData">The inverse referende data</param>
		public void InitInverseReferenceReader(ReferenceData inverseReferenceData) {

			// When the mapping is created by a xml scanner, the xml nodes need to be processed by order but the inverse reference if any
			// could not be initializable when the direct reference is triggered (direct in the sense that the single lookup table is
			// built using the forward order of the keys). If the inverse strategy is not present it is created. At the end, all references
			// should have their strategies set.

			new LookupTableMapping(inverseReferenceData, TargetForeignKey, SourceForeignKey, TableName);
		}

		/// <summary>
		/// Returns this mapping strategy, whatever strategy is requested.
		/// </summary>
		/// <param name="ms">The requested strategy.</param>
		/// <returns>The mapping strategy.</returns>
		public IReferenceMappingStrategy GetMappingStrategy(MappingStrategyEnum ms) {
			// One object serves every strategy kind, so the requested kind is not checked.
			return this;
		}

		/// <summary>
		/// Return a qualified expression name.
		/// </summary>
		/// <param name="correlation">The correlation object data name.</param>
		/// <param name="value">The value.</param>
		/// <param name="alias">The alias name.</param>
		/// <returns>An expression name (an ExpressionName).</returns>
		public ExpressionNode GetRelationalExpression(string correlation, string value, string alias) {
			return new ExpressionName(correlation, value);
		}
	}
	/// <summary>
	/// Implementation of the IReferenceReader and IReferenceWriter interfaces for a lookup tables.
	/// </summary>
	public class SingleLookupTableFactory : SingleLookupTableMapping, ISingleReferenceWriter {
		bool	aggregate	= false;
		string	updateCommand;
		string	insertCommand;
		string	deleteCommand;

		/// <summary>
		/// Construct a new SingleLookupTableFactory.
		/// </summary>
		/// <param name="referenceData">The ReferenceData to which the strategy is associated.</param>
		/// <param name="sourceForeignKey">The source foreign key of the lookup table.</param>
		/// <param name="targetForeignKey">The target foreign key of the lookup table.</param>
		/// <param name="tableName">The name of the lookup table.</param>
		public SingleLookupTableFactory(ReferenceData referenceData, string sourceForeignKey, string targetForeignKey, string tableName) : base(referenceData, sourceForeignKey, targetForeignKey, tableName) {
			// These are added on top of the reader services registered by the base constructor.
			ReferenceData.RegisterService(typeof(IReferenceWriter), this);
			ReferenceData.RegisterService(typeof(ISingleReferenceWriter), this);
		}

		/// <summary>
		/// Contruct a new SingleLookupTableFactory using the definition found within an xml mapping file.
		/// </summary>
		/// <param name="referenceData">The ReferenceData to which the strategy is associated.</param>
		/// <param name="metadata">The xml mapping.</param>
		public SingleLookupTableFactory(ReferenceData referenceData, XmlNode metadata) : this(
			referenceData, GetSourceForeignKey(metadata), GetTargetForeignKey(metadata), metadata.SelectSingleNode("@tableName").Value) {
			// The three commands are optional and stay null when their attribute is absent.
			// tableName, sourceForeignKey and targetForeignKey must be present.
			XmlNode u = metadata.SelectSingleNode("@updateCommand");
			if (u != null)
				updateCommand = u.Value;
			XmlNode i = metadata.SelectSingleNode("@insertCommand");
			if (i != null)
				insertCommand = i.Value;
			XmlNode d = metadata.SelectSingleNode("@deleteCommand");
			if (d != null)
				deleteCommand = d.Value;
		}

		/// <summary>
		/// Returns the definition of the source foreign key from an xml node.
		/// </summary>
		/// <param name="metadata">The xml node.</param>
		/// <returns>The source foreign key definition.</returns>
		private static string GetSourceForeignKey(XmlNode metadata) {
			return metadata.SelectSingleNode("@sourceForeignKey").Value;
		}

		/// <summary>
		/// Returns the definition of the target foreign key from an xml node.
		/// </summary>
		/// <param name="metadata">The xml node.</param>
		/// <returns>The target foreign key definition.</returns>
		private static string GetTargetForeignKey(XmlNode metadata) {
			return metadata.SelectSingleNode("@targetForeignKey").Value;
		}

		/// <summary>
		/// Creates the lookup table factory of the inverse reference.
		/// </summary>
		/// <param name="inverseReferenceData">The inverse reference data.</param>
		public void InitInverseReferenceWriter(ReferenceData inverseReferenceData) {
			// Same table with the keys swapped, so the inverse side reads the same rows from the
			// other end.
			new LookupTableFactory(inverseReferenceData, TargetForeignKey, SourceForeignKey, TableName);
		}

		/// <summary>
		/// True if this lookup table represents an aggregate, false otherwise.
		/// </summary>
		public bool Aggregate {
			get {
				return aggregate;
			}
		}

		/// <summary>
		/// Link an entity to another.
		/// </summary>
		/// <param name="sourceEntity">The source entity (the one referencing the target entity).</param>
		/// <param name="targetEntity">The target entity.</param>
		public void SetValue(IEntity sourceEntity, IEntity targetEntity) {
			// Both ends must share one storage, because the link row is written into the source's
			// storage only.
			if (targetEntity != null && !targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
				throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");			
			
			DataRow row = LoadRow(sourceEntity);
			if (row == null) {
				// Clearing a link that does not exist creates no row.
				if (targetEntity == null)
					return;

				DataSetObjectStorage storage = (DataSetObjectStorage) sourceEntity.State.Storage;
				row = storage.CreateRow(TableName, DataColumns);
			} 
			
			row.BeginEdit();
			row[SourceForeignKey] = sourceEntity.State.Oid;
			// Unlinking keeps the row and stores DBNull in the target column. The row is not
			// deleted.
			row[TargetForeignKey] = (targetEntity != null) ? (object) targetEntity.State.Oid : DBNull.Value;
			row.EndEdit();

			// Marks the source entity as changed, since its reference changed even though none of
			// its own columns did.
			sourceEntity.State.Touch();
		}

		/// <summary>
		/// Clear the lookup table.
		/// NOTE: currently filtering on storage not implemented
		/// </summary>
		/// <param name="storage">The data storage.</param>
		public void Clear(IObjectStorage storage) {
			DataSetObjectStorage _storage = (DataSetObjectStorage) storage;
			DataTable table = _storage.GetTable(TableName, null);
			if (table != null)
				table.Clear();
		}

		/// <summary>
		/// Send modification to the database.
		/// </summary>
		/// <param name="idTransaction">The transaction Id.</param>
		/// <param name="context">The context.</param>
		/// <param name="p_storage">The data storage.</param>
		public void Update(Guid idTransaction, ObjectContext context, IObjectStorage p_storage) {
			DataSetObjectStorage storage = null;

			// A storage of another type is ignored in favour of the context's local storage.
			if (p_storage != null && p_storage is DataSetObjectStorage) {
				storage = p_storage as DataSetObjectStorage;
			}
			else {
				storage = (DataSetObjectStorage) context.LocalStorage;
			}
			// No table means no link was ever loaded or set, so there is nothing to send.
			DataTable table = storage.GetTable(TableName, null);
			if (table != null) {
				RelationalObjectSource rdbSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain(ReferenceData.SourceData.Domain);
				if (rdbSource == null)
					throw new Exception("Remote source not found for entity " + ReferenceData.SourceData.EntityType.FullName);
				rdbSource.GetTransaction(idTransaction);
				rdbSource.UpdateTable(idTransaction, table, false, updateCommand, insertCommand, deleteCommand, table.Columns);
			}
		}

		/// <summary>
		/// Commit changes to the table.
		/// NOTE: currently filtering on storage not implemented
		/// </summary>
		/// <param name="context">The context.</param>
		public void Commit(ObjectContext context) {
			DataSetObjectStorage storage = (DataSetObjectStorage) context.LocalStorage;
			DataTable table = storage.GetTable(TableName, null);
			if (table != null)
				table.AcceptChanges();
		}

		/// <summary>
		/// Rollback changes to the table.
		/// NOTE: currently filtering on storage not implemented
		/// </summary>
		/// <param name="storage">The data storage.</param>
		public void Cancel(IObjectStorage storage) {
			DataSetObjectStorage _storage = (DataSetObjectStorage) storage;
			DataTable table = _storage.GetTable(TableName, null);
			// Restores every row of the table to its last accepted state, for all entities at
			// once.
			if (table != null)
				table.RejectChanges();
		}

		/// <summary>
		/// Remove the target entity from the link.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <param name="targetEntity">The target entity (passed only for checking purpose).</param>
		public void Remove(IEntity sourceEntity, IEntity targetEntity) {
			if (!targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
				throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");	
			// Clears the link only while it still points at this very target object. A link to
			// another target is left as it is.
			if (GetValue(sourceEntity) == targetEntity)
				SetValue(sourceEntity, null);
		}

		/// <summary>
		/// Add a target entity to the link.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <param name="targetEntity">The target entity.</param>
		public void Add(IEntity sourceEntity, IEntity targetEntity, bool checkForIntegrity) {
			if (targetEntity != null && !targetEntity.State.Storage.Equals(sourceEntity.State.Storage))
				throw new Exception("storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");	
			// Without the integrity check, Add replaces any existing link.
			if (checkForIntegrity && GetValue(sourceEntity) != null)
				throw new Exception("Cannot add entity to the reference");
			SetValue(sourceEntity, targetEntity);
		}

		/// <summary>
		/// Return the collection of the target entities.
		/// </summary>
		/// <param name="sourceEntity">The source entity.</param>
		/// <returns>The list of the target entities - it contains always contains 0 or 1 element.</returns>
		public IList Collect(IEntity sourceEntity) {
			IList collection = new ArrayList();
			object target = GetValue(sourceEntity);
			if (target != null)
				collection.Add(target);
			return collection;
		}
	}
}
