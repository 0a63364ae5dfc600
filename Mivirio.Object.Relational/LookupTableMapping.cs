using System;
using System.Collections;
using Mivirio.Data;
using Mivirio.Expression;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;
using System.Data;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// reference mapping which uses a mapping table between tables.
	/// the lookup table is using strategy remote2
	/// </summary>
	public class LookupTableMapping : MultipleReferenceMapping, IReferenceMappingStrategyProvider, IReferenceMappingStrategy
	{
		private string tableName;
		/// <summary>
		/// the update command for the lookup table
		/// </summary>
		protected string updateCommand;
		/// <summary>
		/// the insert command for the lookup table
		/// </summary>
		protected string insertCommand;
		/// <summary>
		/// the delete command for the lookup table
		/// </summary>
		protected string deleteCommand;

		private ICollection dataColumns;
		/// <summary>
		/// creates a lookup table mapping
		/// </summary>
		/// <param name="referenceData">the reference to which the mapping is for</param>
		/// <param name="sourceForeignKey">the lookup table source foreign key</param>
		/// <param name="targetForeignKey">the lookup table target foreign key</param>
		/// <param name="tableName">the lookup table name</param>
		public LookupTableMapping(ReferenceData referenceData, string sourceForeignKey, string targetForeignKey, string tableName) : base( referenceData, sourceForeignKey, targetForeignKey) {	
			this.tableName = tableName;
			// register mapping strategy
			ReferenceData.RegisterService( typeof( IReferenceMappingStrategyProvider), this);
			ReferenceData.RegisterService( typeof( IReferenceMappingStrategy), this);
		}

		/// <summary>
		/// the data collumns for the lookup table
		/// </summary>
		public ICollection DataColumns {
			get {
				// compute lazily the columns for the lookup table
				if ( dataColumns == null) {
					// Column types come from the first key column of each side's Remote2 key
					// mapping. For example, an int source key and a Guid target key give columns
					// of those two types. The array is built once and cached after the first read.
					IEntityMappingStrategyProvider sourceMappingStrategyProvider
						= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
					IEntityMappingStrategyProvider targetMappingStrategyProvider
						= (IEntityMappingStrategyProvider) ReferenceData.TargetData.GetService( typeof( IEntityMappingStrategyProvider));

					IEntityMappingStrategy sourceMS = sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);
					IEntityMappingStrategy targetMS = targetMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

					DataColumn[] c = new DataColumn[]
						{
							// we can assume that there is only one data column from the key mapping strategy
							new DataColumn( SourceForeignKey, sourceMS.KeyMappingStrategy.DataColumns[ 0].DataType),
							new DataColumn( TargetForeignKey, targetMS.KeyMappingStrategy.DataColumns[0].DataType)
						};
					dataColumns = c;
				}
				return dataColumns;
			}
		}

		/// <summary>
		/// returns the lookup table name
		/// </summary>
		public string TableName {
			get {
				return tableName;
			}
		}
		#region IReferenceMappingStrategy Members
		/// <summary>
		/// joinin the lookup table
		/// </summary>
		/// <param name="isOuterJoin">is outer</param>
		/// <param name="source">the left part of the join</param>
		/// <param name="targetQuery">the right part of the join</param>
		/// <param name="targetKey">the target reference key mapping strategy</param>
		/// <param name="correlation">the correlation of the origin</param>
		/// <param name="alias">the alias of the reference</param>
		/// <param name="joinHint">additional join hints</param>
		/// <returns></returns>
		public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string correlation, string alias, JoinHint joinHint) {
			// correlation2 names the lookup table inside the query; for example, correlation "Car"
			// and alias "Groups" give "Car_Groups". GetRelationalExpression and FetchReference
			// rebuild the same name, so the three must stay in step.
			string correlation2 = correlation + "_" + alias;
			
			IEntityMappingStrategyProvider sourceMappingStrategyProvider
				= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
			IEntityMappingStrategy sourceMS 
				= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

			// The first join links the source primary key to the lookup table's source foreign
			// key. The second links the lookup table's target foreign key to the target key. Both
			// joins share isOuterJoin, so an outer join also keeps sources that have no link rows.
			RelationalOperator jo = new JoinOperator( isOuterJoin, source, sourceMS.KeyMappingStrategy.PrimaryKey, new ScanQuery(TableName, DataColumns), SourceForeignKey, correlation, correlation2, joinHint );
			RelationalOperator jo2 = new JoinOperator( isOuterJoin, jo, TargetForeignKey, targetQuery, targetKey.PrimaryKey, correlation2, alias, joinHint );

			return jo2;
		}
		
		/// <summary>
		/// joinin the lookup table
		/// </summary>
		/// <param name="isOuterJoin">is outer</param>
		/// <param name="source">the left part of the join</param>
		/// <param name="targetQuery">the right part of the join</param>
		/// <param name="targetKey">the target reference key mapping strategy</param>
		/// <param name="correlation">the correlation of the origin</param>
		/// <param name="alias">the alias of the reference</param>
		/// <param name="partial">is the reference partialy loaded</param>
		/// <param name="sourceEntity">the entity of the owner</param>
		/// <param name="joinHint">additional join hints</param>
		/// <returns></returns>
		public RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string correlation, string alias, bool partial, EntityData sourceEntity, JoinHint joinHint) {
			if ( partial) {
				return JoinPartial( isOuterJoin, source, correlation, alias, sourceEntity, joinHint);
			}
			return Join( isOuterJoin, source, targetQuery, targetKey, correlation, alias, joinHint);
		}

		/// <summary>
		/// A partial join stops at the lookup table and never joins the target table.
		/// </summary>
		private RelationalOperator JoinPartial( bool isOuterJoin, RelationalOperator source, string correlation, string alias, EntityData sourceEntity, JoinHint joinHint) {
			string correlation2 = correlation + "_" + alias;
			
			IEntityMappingStrategyProvider sourceMappingStrategyProvider
				= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
			IEntityMappingStrategy sourceMS 
				= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

			RelationalOperator jo;
			// When sourceEntity is this reference's source data, the owner key meets
			// SourceForeignKey. Otherwise the call comes from the inverse side, and the owner key
			// meets TargetForeignKey.
			if ( ReferenceData.SourceData == sourceEntity) {
				jo = new JoinOperator( isOuterJoin, source, sourceMS.KeyMappingStrategy.PrimaryKey, new ScanQuery(TableName, DataColumns), SourceForeignKey, correlation, correlation2, joinHint );
			} else {
				jo = new JoinOperator( isOuterJoin, source, sourceMS.KeyMappingStrategy.PrimaryKey, new ScanQuery(TableName, DataColumns), TargetForeignKey, correlation, correlation2, joinHint );
			}
			return jo;
		}

		/// <summary>
		/// cross the lookup table
		/// </summary>
		/// <param name="source">the left part of the cross</param>
		/// <param name="targetQuery">the right part of the cross</param>
		/// <param name="correlation">the correlation of the owner</param>
		/// <param name="alias">the alias of the reference</param>
		/// <param name="joinCondition">additional join condition</param>
		/// <param name="isOuterJoin">cross is outer</param>
		/// <param name="joinHint">join hint for optimizer</param>
		/// <returns></returns>
		public RelationalOperator Cross( RelationalOperator source, RelationalQuery targetQuery, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint) {
			string correlation2 = correlation + "_" + alias;
			
			IEntityMappingStrategyProvider sourceMappingStrategyProvider
				= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
			IEntityMappingStrategy sourceMS 
				= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

			RelationalOperator jo = new JoinOperator( isOuterJoin, source, sourceMS.KeyMappingStrategy.PrimaryKey, new ScanQuery(TableName, DataColumns), SourceForeignKey, correlation, correlation2, joinHint );
			// Only the lookup table is joined on the source key; the target query is then crossed
			// in, with joinCondition as the only link between them.
			return new CrossOperator( jo, targetQuery, alias, joinCondition, isOuterJoin, joinHint );
		}

		/// <summary>
		/// cross the lookup table
		/// </summary>
		/// <param name="source">the left part of the cross</param>
		/// <param name="source2">the right part of the cross. this operator is for the reference evaluating</param>
		/// <param name="correlation">the correlation of the owner</param>
		/// <param name="alias">the alias of the reference</param>
		/// <param name="joinCondition">additional join condition</param>
		/// <param name="isOuterJoin">cross is outer</param>
		/// <param name="joinHint">join hint for optimizer</param>
		/// <returns></returns>
		public RelationalOperator Cross( RelationalOperator source, RelationalOperator source2, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint) {
			
			IEntityMappingStrategyProvider sourceMappingStrategyProvider
				= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
			IEntityMappingStrategy sourceMS 
				= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

			string correlation2 = correlation + "_" + alias;

			// The join condition is rewritten to name the lookup table alias instead of the source
			// type. It is then ANDed with correlation2.SourceForeignKey equal to the source type's
			// primary key, which ties the lookup rows to the source.
			CrossOperator cr = null;
			
			// update join condition

			// qualifier like CarPropertyAssignment.Config
			joinCondition = ExpressionReplace.ReplaceNameQualifer( joinCondition, ReferenceData.SourceData.EntityType.Name, correlation2);

			// add the key reference for the look up table
			joinCondition = new ExpressionBinary
				( ScannerToken.And, 
				joinCondition, 
				new ExpressionBinary
				( ScannerToken.Equal,
				new ExpressionName( correlation2,SourceForeignKey), 
				// CarPropertyAssignment.Car_Id
				new ExpressionName(ReferenceData.SourceData.EntityType.Name, sourceMS.KeyMappingStrategy.PrimaryKey))); 
			
			// The lookup table is crossed in with no condition of its own; the combined condition
			// applies only at the second cross with source2.
			cr = new CrossOperator(source, new AliasOperator(new ScanQuery(TableName, DataColumns), correlation2), correlation2, null, isOuterJoin, joinHint );
			cr = new CrossOperator(cr, source2, alias, joinCondition, isOuterJoin, joinHint );

			return cr;
		}

		/// <summary>
		/// fetch the lookup table contents
		/// </summary>
		/// <param name="context">the object context</param>
		/// <param name="path">the object path to the reference</param>
		/// <param name="args2">the reference arguments</param>
		/// <param name="root">the reference root</param>
		/// <param name="alias">the alias of the reference</param>
		/// <param name="isGloballyLoaded">is globally loaded</param>
		public override void FetchReference( ObjectContext context, ObjectPath path, object args2, string root, string alias, bool isGloballyLoaded) {
			// Must match correlation2 in Join, since the projection reads TargetForeignKey from
			// that alias.
			string correlation = root + "_" + alias;

			object args = RelationalQueryGenerator.GenerateArgs( args2);
			RelationalOperator ro = RelationalQueryGenerator.GenerateOperator( MappingStrategyEnum.Remote2, path);

			IEntityMappingStrategyProvider sourceMappingStrategyProvider
				= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
			IEntityMappingStrategy sourceMS 
				= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

			// the result shoud contain field
			// SourceFK, TargetFK

			RelationalQuery rq = ro.Project(
				new SelectExpression( SourceForeignKey, new ExpressionName(root, sourceMS.KeyMappingStrategy.PrimaryKey)),
				new SelectExpression( TargetForeignKey, new ExpressionName(correlation,TargetForeignKey)));

			// Distinct drops repeated source and target pairs, which the path can produce when it
			// reaches the same link more than once.
			rq.Distinct = true;

			RelationalObjectSource relSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain( ReferenceData.SourceData.Domain);
			if ( relSource == null) {
				throw new Exception("Remote source not found for entity " + ReferenceData.SourceData.EntityType.FullName);
			}

			DataTable dt = DataUtils.CreateCaseInsesitiveDataTable();
			// first fetch the data
			relSource.RelationalSource.Fill( rq, args, dt);

			// delete null keys
			foreach ( DataRow fetchedRow in dt.Rows) {
				// Column 1 is TargetForeignKey in the projection above. Rows without a target are
				// deleted so they are not copied into the store.
				if ( fetchedRow.IsNull( 1)) {
					fetchedRow.Delete();
				}
			}
			
			DataSetObjectStorage objectStore = (DataSetObjectStorage) context.LocalStorage;

			// The view shows current rows only, so the rows deleted above are left out of what
			// FillTable receives.
			DataView lv = new DataView( dt);

			objectStore.FillTable( TableName, DataColumns, lv);

			// For a global load, RejectChanges undoes the deletions above, so a source whose only
			// rows had a null target is still marked complete. Sorting by source key puts equal
			// keys next to each other, and oldKey gives each source a single CompleteReference
			// call.
			if ( isGloballyLoaded) {

				// for ALL : mark all references as complete
				// WARN: operates on fetched data
				dt.RejectChanges();
				lv.Sort = SourceForeignKey;
				
				object oldKey = null;
				IOidData oidData = ReferenceData.SourceData.OidData;
				foreach ( DataRowView drv in lv) {
					object skey = drv.Row[ SourceForeignKey];
					// DBNull keys name no source entity and are skipped.
					if ( ! skey.Equals( oldKey) && ! DBNull.Value.Equals( skey)) {
						KeyValue key = new KeyValue( new object[] { skey});
						IKeyMappingStrategy keyMappingStrategy 
							= (IKeyMappingStrategy) oidData.GetService( typeof( IKeyMappingStrategy));
						string oid = keyMappingStrategy.GetOid( key);

						IEntityLoader el = (IEntityLoader) ReferenceData.SourceData.GetService( typeof( IEntityLoader));

						el.CompleteReference( context.LocalStorage, oid, ReferenceData.TargetRole, PreloadFlags.Merge);

						oldKey = skey;
					}
				}
			}
		}

		/// <summary>
		/// fetche the relation for the entity
		/// </summary>
		/// <param name="sourceEntity">the source entity to which the relation is for</param>
		/// <param name="markRelation">mark relation complete</param>
		/// <returns>true if the relation was loaded</returns>
		protected bool FetchRelation( IEntity sourceEntity, bool markRelation) {
			// or replace with new query
			PreloadFlags pl = PreloadFlags.OneLevel;
			// Nothing is fetched when the reference is already complete. The return value tells
			// callers such as Remove whether the store may now hold new rows.
			if ( ! sourceEntity.State.IsReferenceComplete( ReferenceData.TargetRole, ref pl)) {
				ObjectPath path = ReferenceData.SourceData.GetPath( ReferenceData.SourceData.EntityType.Name).Where( "[" + ReferenceData.SourceData.EntityType.Name + "] = ?");
				string correlation = ReferenceData.SourceData.EntityType.Name + "_" + ReferenceData.TargetRole;

				// The query selects the source by itself, joins the lookup table on its primary
				// key and projects both foreign keys, so only this source's link rows are fetched.
				ICollection args = RelationalQueryGenerator.GenerateArgs( new object[]{ sourceEntity});
				RelationalOperator ro = RelationalQueryGenerator.GenerateOperator( MappingStrategyEnum.Remote2, path);

				IEntityMappingStrategyProvider sourceMappingStrategyProvider
					= (IEntityMappingStrategyProvider) ReferenceData.SourceData.GetService( typeof( IEntityMappingStrategyProvider));
				IEntityMappingStrategy sourceMS 
					= sourceMappingStrategyProvider.GetMappingStrategy( MappingStrategyEnum.Remote2);

				ro 
					= new JoinOperator( false, ro, sourceMS.KeyMappingStrategy.PrimaryKey, new ScanQuery( TableName, DataColumns), SourceForeignKey, ReferenceData.SourceData.EntityType.Name, correlation, JoinHint.Unknown);
				RelationalQuery rq
					= ro.Project( new SelectExpression( TargetForeignKey, new ExpressionName(correlation, TargetForeignKey)),
					new SelectExpression( SourceForeignKey, new ExpressionName(correlation, SourceForeignKey)));
				
				rq.Distinct = true;

				DataSetObjectStorage localStore = (DataSetObjectStorage) sourceEntity.State.Storage;
				ObjectContext context = localStore.Context;
				RelationalObjectSource relSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain( ReferenceData.SourceData.Domain);
				if ( relSource == null) {
					throw new Exception("Remote source not found for entity " + ReferenceData.SourceData.EntityType.FullName);
				}

				DataTable dt = DataUtils.CreateCaseInsesitiveDataTable();
				// first fetch the data
				relSource.RelationalSource.Fill( rq, args, dt);
				// the put the data in the storage
				localStore.FillTable( TableName, DataColumns, new DataView( dt));
			
				// Marking is optional: Remove fetches without marking, while EnumTargetKeys marks
				// so later calls skip the remote query.
				if ( markRelation) {
					sourceEntity.State.CompleteReference( ReferenceData.TargetRole, PreloadFlags.OneLevel);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// collects the entities from the source. this operation is not supported by the remote mapping
		/// </summary>
		/// <returns>throws exception</returns>
		public override ICollection  Collect(IEntity sourceEntity) {
			throw new Exception( "SHOULD NOPT BE CALL GRRRRR");
		}
		
		/// <summary>
		/// enums the target keys
		/// </summary>
		/// <param name="sourceEntity">the source entity to which we enum the keys</param>
		/// <returns>an enumerator for the target keys</returns>
		public override IEnumerator EnumTargetKeys(IEntity sourceEntity) {
			DataSetObjectStorage objectStore = (DataSetObjectStorage) sourceEntity.State.Storage;

			ObjectContext context = objectStore.Context;
			if ( context != null && ! context.Disconnected) {
				// load the relation ?
				FetchRelation( sourceEntity, true);
			}

			// With no lookup table in the store there are no links, so an empty enumeration is
			// returned.
			DataView lv = objectStore.GetIndex(TableName, SourceForeignKey);
			if ( lv == null) {
				return new object[0].GetEnumerator();
			}

			// The index covers SourceForeignKey alone, so the source key must consist of exactly
			// one value.
			DataRowView[] drvs = lv.FindRows( ((IRelationalEntityState) sourceEntity.State).Key.Values);

			ArrayList result = new ArrayList( drvs.Length);
			foreach ( DataRowView drv in drvs) {
				// Rows removed by Remove stay in the table as deleted until Commit, so they are
				// skipped here.
				if ( drv.Row.RowState != DataRowState.Deleted) {
					result.Add( new KeyValue( new object[] { drv[ TargetForeignKey]}));
				}
			}

			return result.GetEnumerator();
		}
		#endregion

		/// <summary>
		/// inits the lookup table mapping for a reference data
		/// that does not support this mapping. this method is required
		/// by the implicite registration of mapping strategy in this package
		/// </summary>
		/// <param name="inverseReferenceData">the reference data of the inverse reference</param>
		public override void InitInverseReferenceReader( ReferenceData inverseReferenceData) {
			// Swapped foreign keys let the inverse reference read the same table from the other
			// side. The new mapping is kept through the services its constructor registers.
			new LookupTableMapping( inverseReferenceData, TargetForeignKey, SourceForeignKey, TableName);
		}

		#region IReferenceMappingStrategyProvider Members

		/// <summary>
		/// return the reference mapping strategy for a specified mapping strategy
		/// </summary>
		/// <param name="ms">the specified mapping</param>
		/// <returns>the reference mapping strategy</returns>
		public IReferenceMappingStrategy GetMappingStrategy(MappingStrategyEnum ms) {
			// One strategy object serves every MappingStrategyEnum value.
			return this;
		}
		#endregion


		/// <summary>
		/// helper method to create relational operator columns
		/// </summary>
		/// <param name="correlation"></param>
		/// <param name="value"></param>
		/// <param name="alias"></param>
		/// <returns></returns>
		public ExpressionNode GetRelationalExpression(string correlation, string value, string alias) {
			// Without a correlation the column is qualified by the table name. Otherwise it takes
			// the same correlation_alias name that Join gives the lookup table.
			if ( correlation == null) {
				return new ExpressionName( TableName, value);
			}
			return new ExpressionName( correlation + "_" + alias,value);
		}
	}
}
