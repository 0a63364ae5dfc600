/*
 * Lets each entity row keep named integer values outside its own table. They live in a companion
 * table in the same DataSet, named after the entity table plus "pls" and keyed by the same
 * primary-key columns. For a table "Orders" keyed by OrderId, the row with OrderId 5 links to the
 * row in "Orderspls" whose OrderId is 5. The companion table, its columns and its rows are created
 * on first use. Each access calls AcceptChanges, so these values never show as pending changes.
 */
using System;
using System.Data;
using Mivirio.Object;

namespace Mivirio.Relational
{
	/// <summary>
	/// Represents a row of data in an <see cref="EntityDataTable"/>.
	/// </summary>
	public class EntityRow : DataRow
	{
		#region Private fields
		private EntityDataTable tableEntity;
		/// <summary>
		/// Holds the linked companion row once found or created. It is never looked up again, even
		/// if this row's key values change later.
		/// </summary>
		private DataRow preloadingState = null;
		#endregion Private fields

		#region Construction
		internal EntityRow(DataRowBuilder rb) : base(rb)
		{
			tableEntity = (EntityDataTable)Table;
		}
		#endregion Construction

        #region Methods
        public void SetExtendedProperty(string name, int value)
		{
			DataRow r = linkedRow;
			if (!r.Table.Columns.Contains(name))
			{
				// The default is set after the column is added, so rows that already exist hold
				// DBNull in it. This is why the row is written with 0 right away.
				DataColumn dc = r.Table.Columns.Add(name, typeof(int));
				dc.DefaultValue = 0;
				r[name] = 0;
			}
			r[name] = value;
			r.AcceptChanges();
        }

        public int GetExtendedProperty(string name)
        {
            DataRow r = linkedRow;
            if (!r.Table.Columns.Contains(name))
            {
                DataColumn dc = r.Table.Columns.Add(name, typeof(int));
                dc.DefaultValue = 0;
                r[name] = 0;
            }
            object o = r[name];
            // Other rows of the companion table can still hold DBNull in this column, so it is
            // turned into 0 before the cast to int below.
            if (o.Equals(DBNull.Value))
                r[name] = 0;
            r.AcceptChanges();
            return (int)r[name];
        }

        private DataRow linkedRow
        {
            get 
            {
                if (preloadingState == null)
                {
                    DataTable teSys = tableEntity.DataSet.Tables[tableEntity.TableName + "pls"];
                    if (teSys == null)
                    {
                        // The entity table needs a primary key: with none, the companion table has
                        // no key either and Rows.Find cannot run.
                        DataColumn[] sysKey = new DataColumn[tableEntity.PrimaryKey.Length];
                        teSys = new DataTable(tableEntity.TableName + "pls");
                        for (int i = 0; i < tableEntity.PrimaryKey.Length; i++)
                        {
                            DataColumn dcKey = tableEntity.PrimaryKey[i];
                            DataColumn dcSys = teSys.Columns.Add(dcKey.ColumnName, dcKey.DataType);
                            sysKey[i] = dcSys;
                        }
                        teSys.PrimaryKey = sysKey;
                        tableEntity.DataSet.Tables.Add(teSys);
                    }
                    object[] key = new object[tableEntity.PrimaryKey.Length];
                    for (int i = 0; i < tableEntity.PrimaryKey.Length; i++)
                    {
                        // The key is read from the current version of this row.
                        key[i] = this[tableEntity.PrimaryKey[i]];
                    }
                    preloadingState = teSys.Rows.Find(key);
                    if (preloadingState == null)
                    {
                        preloadingState = teSys.NewRow();
                        for (int i = 0; i < tableEntity.PrimaryKey.Length; i++)
                        {
                            DataColumn dcKey = tableEntity.PrimaryKey[i];
                            preloadingState[dcKey.ColumnName] = key[i];
                        }
                        teSys.Rows.Add(preloadingState);
                    }
                }
                // Accepting here also moves a newly added companion row to Unchanged, so it is
                // never sent as an insert.
                preloadingState.AcceptChanges();
                return preloadingState;
            }
        }
        #endregion Methods
    }
}
