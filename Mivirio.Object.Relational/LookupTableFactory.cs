using System;
using System.Collections;
using Mivirio.Data;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using System.Data;
using System.Xml;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// this class extends the lookup table mapping for the referece writer
	/// </summary>
	public class LookupTableFactory : LookupTableMapping, ISingleReferenceWriter
	{
		private bool aggregate;

		/// <summary>
		/// creates a lookup table factory 
		/// </summary>
		/// <param name="referenceData">the reference the the factory is for</param>
		/// <param name="sourceForeignKey">the source foreign key of the lookup table</param>
		/// <param name="targetForeignKey">the target foreign key of the lookup table</param>
		/// <param name="tableName">the table name of the lookup</param>
		public LookupTableFactory(ReferenceData referenceData, string sourceForeignKey, string targetForeignKey, string tableName) : base( referenceData, sourceForeignKey, targetForeignKey, tableName) {
			// register factory as strategy
			ReferenceData.RegisterService( typeof( IReferenceWriter), this);

			// IReferenceWriter is registered in every case; single-value writing is offered only
			// for a single reference.
			if ( ReferenceData.IsSingleReference) {
				ReferenceData.RegisterService( typeof( ISingleReferenceWriter), this);
			}
		}

		/// <summary>
		/// creates a lookup table factory for the metadata
		/// </summary>
		/// <param name="referenceData">the metadata for the reference</param>
		public LookupTableFactory( ReferenceData referenceData, XmlNode metadata) : this( referenceData, GetSourceForeignKey(metadata), GetTargetForeignKey(metadata), GetTableName( metadata)) {
		}

		/// <summary>
		/// All three attributes are required. A missing one makes SelectSingleNode return null, and
		/// construction fails with NullReferenceException.
		/// </summary>
		private static string GetTableName(XmlNode metadata) {
			return metadata.SelectSingleNode( "@tableName").Value;
		}
		private static string GetSourceForeignKey(XmlNode metadata) {
			return metadata.SelectSingleNode( "@sourceForeignKey").Value;
		}
		private static string GetTargetForeignKey(XmlNode metadata) {
			return metadata.SelectSingleNode( "@targetForeignKey").Value;
		}

		/// <summary>
		/// Inits the inverse reference writer.
		/// </summary>
		/// <param name="inverseReferenceData">Inverse reference data.</param>
		public void InitInverseReferenceWriter(ReferenceData inverseReferenceData) {
			// The foreign keys are swapped so the inverse reference writes the same table from the
			// other side. The new instance stays reachable through the services its constructor
			// registers.
			new LookupTableFactory( inverseReferenceData, TargetForeignKey, SourceForeignKey, TableName);
		}

		/// <summary>
		/// true if the lookup table referes to an aggregate
		/// </summary>
		public bool Aggregate {
			get {
				return aggregate;
			}
		}

		/// <summary>
		/// adds a connection between two entities
		/// </summary>
		/// <param name="sourceEntity">the source entity</param>
		/// <param name="targetEntity">the target entity</param>
		/// <param name="checkForIntegrity">don't do any integrity checks</param>
		public void Add(IEntity sourceEntity, IEntity targetEntity, bool checkForIntegrity) {
			IRelationalEntityState sourceEntityState = (IRelationalEntityState) sourceEntity.State;
			IRelationalEntityState targetEntityState = (IRelationalEntityState) targetEntity.State;
			
			// check state
			if ( ! targetEntity.State.Storage.Equals( sourceEntity.State.Storage)) {
				throw new Exception( "storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");
			}

			DataSetObjectStorage objectStore = (DataSetObjectStorage) sourceEntity.State.Storage;

			// add new row to cargroup table
			DataRow row = objectStore.CreateRow( TableName, DataColumns);
			// Both entities must live in the same storage, because the link row is created there.
			// Only the first key value of each entity is stored. Both columns are set inside one
			// BeginEdit/EndEdit block.
			row.BeginEdit();
			row[ SourceForeignKey] = sourceEntityState.Key.Values[0];
			row[ TargetForeignKey] = targetEntityState.Key.Values[0];
			row.EndEdit();

			sourceEntity.State.Touch();
		}

		/// <summary>
		/// removes a connection between two entities
		/// </summary>
		/// <param name="sourceEntity">the source entity</param>
		/// <param name="targetEntity">the target entity</param>
		public void Remove(IEntity sourceEntity, IEntity targetEntity) {
			IRelationalEntityState sourceEntityState = (IRelationalEntityState) sourceEntity.State;
			IRelationalEntityState targetEntityState = (IRelationalEntityState) targetEntity.State;

			// check state
			if ( ! targetEntity.State.Storage.Equals( sourceEntity.State.Storage)) {
				throw new Exception( "storage mismatch source '" + sourceEntity.State.Storage.Name + "' target '" + targetEntity.State.Storage.Name + "'");
			}

			// get the row to delete
			DataRowView[] drvs = new DataRowView[0];

			DataSetObjectStorage objectStore = (DataSetObjectStorage) sourceEntity.State.Storage;
			// Links are found through an index on both foreign keys, matched against the first key
			// value of each entity.
			DataView lv = objectStore.GetIndex(TableName, SourceForeignKey + "," + TargetForeignKey );
			object source = sourceEntityState.Key.Values[0];
			object target = targetEntityState.Key.Values[0];
			if ( lv != null) {
				drvs = lv.FindRows( new object[] {source, target} );
			}

			// The link may not be in the store yet, so a connected context fetches the source's
			// relation from the remote source and searches again. GetIndex can return null before
			// the table exists, which is why the index is requested a second time after the fetch.
			if ( drvs.Length == 0) {
				// object not available 
				// first fetch the relation
				if ( objectStore.Context != null && ! objectStore.Context.Disconnected) {
					if ( FetchRelation( sourceEntity, false)) {
						if ( lv == null) {
							lv = objectStore.GetIndex(TableName, SourceForeignKey + "," + TargetForeignKey );
						}
						if ( lv != null) {
							drvs = lv.FindRows( new object[] {source, target} );
						}
					}
				}
			}

			// A link that cannot be found is ignored without raising.
			if ( drvs.Length == 0) {
				// this breaks general consistency
				return;
			}

			foreach ( DataRowView drv in drvs) {
				DataRow row = drv.Row;
				// Rows are marked deleted rather than removed, so Update can send the deletion. A
				// row already marked deleted is left alone.
				if ( row.RowState != DataRowState.Deleted) {
					row.Delete();
				}
			}
		}

		/// <summary>
		/// collects the entities references for a source entity
		/// </summary>
		/// <param name="sourceEntity">the source entity </param>
		/// <returns>an enumeration of the entities referenced by the source</returns>
		public virtual IList  Collect(IEntity sourceEntity) {
			return ReferenceListCache.GetReferenceCollectionFromCache( this, sourceEntity);
		}

		/// <summary>
		/// clears the reference for the object store
		/// </summary>
		/// <param name="localStore">the object store from which to clear the reference</param>
		public void Clear(IObjectStorage localStore) {
			// Clears the link rows of every source in this storage, not only one entity. A missing
			// table is a no-op.
			DataSetObjectStorage objectStore = (DataSetObjectStorage) localStore;

			DataTable table = objectStore.DataSet.Tables[TableName];
			if ( table != null) {
				table.Clear();
			}
		}

		/// <summary>
		/// updates the repository with the connections made in the object store
		/// </summary>
		/// <param name="context">the context of the operation</param>
		/// <param name="p_storage">the object store with the updated connections</param>
		public void Update(Guid idTransaction, ObjectContext context, IObjectStorage p_storage) {
			DataSetObjectStorage objectStore = null;
			// A null p_storage falls back to the context's local storage.
			if ( p_storage == null) {
				objectStore = (DataSetObjectStorage) context.LocalStorage;
			} else {
				objectStore = p_storage as DataSetObjectStorage;
			}
			// UPDATE THE REMOTE REPOSITORY
			DataTable workTable = objectStore.GetTable(TableName, null);
			if ( workTable != null) {
				// The table stays locked for the whole write, so concurrent Update calls on the
				// same table run one at a time.
				System.Threading.Monitor.Enter( workTable );
				try {
					RelationalObjectSource relSource = (RelationalObjectSource) context.RemoteSourceProvider.FindForDomain( ReferenceData.SourceData.Domain);
					if ( relSource == null) {
						throw new Exception("Remote source not found for entity " + ReferenceData.SourceData.EntityType.FullName);
					}
					IDbTransaction transaction = relSource.GetTransaction(idTransaction);
					// Listeners receive the transaction before the link rows are written, so they
					// can act within it.
					ReferenceData.RaiseUpdateEvent( transaction);
					relSource.UpdateTable(idTransaction, workTable, false, updateCommand, insertCommand, deleteCommand, workTable.Columns);
				} finally {
					System.Threading.Monitor.Exit( workTable );
				}
			}
		}

		/// <summary>
		/// commits takes the updates from the source and update the target
		/// </summary>
		/// <param name="context">the context of the operation</param>
		public void Commit( ObjectContext context) {
			DataSetObjectStorage objectStore = (DataSetObjectStorage) context.LocalStorage;
			DataTable workTable = objectStore.GetTable(TableName, null);

			// COMMIT
			if ( workTable != null) {
				// Accepting changes turns added rows into unchanged ones and drops deleted ones,
				// so a later Update does not send them again.
				workTable.AcceptChanges();
			}
		}
		/// <summary>
		/// cancels a session
		/// </summary>
		/// <param name="storage">the store of the operation</param>
		public void Cancel( IObjectStorage storage) {
			DataSetObjectStorage objectStore = (DataSetObjectStorage) storage;
			DataTable workTable = objectStore.GetTable(TableName, null);

			if ( workTable != null) {
				// Rejecting changes removes the rows added and restores the rows deleted since the
				// last Commit.
				workTable.RejectChanges();
			}
		}

		/// <summary>
		/// override set value so that the dependend lookup table operation works
		/// </summary>
		/// <param name="sourceEntity"></param>
		/// <param name="targetEntity"></param>
		public void SetValue(IEntity sourceEntity, IEntity targetEntity) {
			// The old link is removed before the new one is added; assigning null only removes.
			object old = GetValue( sourceEntity);
			if ( old != null) {
				Remove( sourceEntity, (IEntity) old);
			}
			if ( targetEntity != null) {
				Add( sourceEntity, targetEntity, false);
			}
		}
	}
}
