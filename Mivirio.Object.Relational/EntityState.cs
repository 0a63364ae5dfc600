/*
 * Presents one DataRow of the local DataSet storage as an entity's state. Its status is derived
 * from the row's RowState, and field access and deletion go straight to the row. OID, key and
 * reference preloading are handed to the EntityTableFactory given at construction, always passing
 * this state or its storage.
 */
using System;
using System.Data;

using Mivirio.Object.Disconnected;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// État d'une entité : sa ligne dans le stockage local et la fabrique de sa table.
	/// </summary>
	public class EntityState : IEntityState, IRelationalEntityState
	{
		private DataRow row;
		private DataSetObjectStorage storage;
		private EntityTableFactory factory;

		public EntityState(DataRow row, DataSetObjectStorage storage, EntityTableFactory factory)
		{
			this.row = row;
			this.storage = storage;
			this.factory = factory;
		}

		public DataRow Row
		{
			get { return row; }
		}

		public IObjectStorage Storage
		{
			get { return storage; }
		}

		public IEntityFactory EntityFactory
		{
			get { return factory; }
		}

		public EntityStatus Status
		{
			get
			{
				switch (row.RowState)
				{
					case DataRowState.Added:
						return EntityStatus.Added;
					case DataRowState.Modified:
						return EntityStatus.Modified;
					case DataRowState.Deleted:
					// Deleting a row that was only Added detaches it, so Detached is reported as
					// Deleted as well.
					case DataRowState.Detached:
						return EntityStatus.Deleted;
					default:
						return EntityStatus.Unchanged;
				}
			}
		}

		public string Oid
		{
			get { return factory.GetOid(this); }
		}

		public KeyValue Key
		{
			get { return factory.GetKey(this); }
		}

		public object this[string name]
		{
			get { return row[name]; }
			set { row[name] = value; }
		}

		public void Touch()
		{
			// DataRow.SetModified is only allowed on an Unchanged row, so Added or already
			// Modified rows keep their state.
			if (row.RowState == DataRowState.Unchanged)
				row.SetModified();
		}

		public void Delete()
		{
			row.Delete();
		}

		public bool IsReferenceComplete(string roleName, ref PreloadFlags flags)
		{
			// The factory may update flags while it decides whether the role still needs
			// preloading; the result is the inverse of that decision.
			return !factory.NeedsPreloading(this, roleName, ref flags);
		}

		public void CompleteReference(string roleName, PreloadFlags flags)
		{
			factory.CompleteReference(storage, Oid, roleName, flags);
		}

		public override string ToString()
		{
			return Oid;
		}
	}
}
