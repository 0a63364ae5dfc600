/*
 * Defines a DataTable whose rows are all created as EntityRow, so the int indexer can cast each
 * row without checking. Rows are built through NewRowFromBuilder, and Clone goes through
 * CreateInstance, so cloned tables keep the same row type. Only the parameterless constructor
 * switches the column-name lookup to ignore case. The other constructor copies a source table's
 * settings but not its columns.
 */
using System;
using System.Data;
using System.Collections;
using Mivirio.Object;

namespace Mivirio.Relational
{
	/// <summary>
	/// Represents a collection that contain <see cref="EntityRow"/> objects.
	/// </summary>
	public class EntityDataTable : DataTable
	{
		#region Construction
        /// <summary>
        /// CreateInstance uses this constructor, so tables made by Clone also get the
        /// case-insensitive column lookup from InitClass.
        /// </summary>
        internal EntityDataTable()
        {
            InitClass();
        }
		/// <summary>
		/// The source table must belong to a DataSet, because it is compared with it.
		/// CaseSensitive, Locale and Namespace are copied only when they differ from the DataSet's
		/// values, so otherwise they keep following the owner. Locales are compared by culture
		/// name.
		/// </summary>
		internal EntityDataTable(DataTable table) : base(table.TableName)
        {
            if (table.CaseSensitive != table.DataSet.CaseSensitive)
                CaseSensitive = table.CaseSensitive;
            if (table.Locale.ToString() != table.DataSet.Locale.ToString())
                Locale = table.Locale;
            if (table.Namespace != table.DataSet.Namespace)
                Namespace = table.Namespace;
            Prefix = table.Prefix;
            MinimumCapacity = table.MinimumCapacity;
            DisplayExpression = table.DisplayExpression;
        }
		#endregion Construction

        #region Properties
		/// <summary>
		/// Gets the row at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the row to return.</param>
		/// <returns>The row at the specified index.</returns>
        public EntityRow this[int index]
        {
            get
            {
                return (EntityRow)Rows[index];
            }
        }
        #endregion Properties

        #region Methods
        public IEnumerator GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        public override DataTable Clone()
        {
            // base.Clone builds its copy through CreateInstance, which is why this cast to
            // EntityDataTable succeeds.
            EntityDataTable cln = (EntityDataTable)base.Clone();
            cln.InitVars();
            return cln;
        }

        protected override DataTable CreateInstance()
        {
            return new EntityDataTable();
        }

        internal void InitVars()
        {
        }

        private void InitClass() 
        {
            DataColumnCollection dcc = Columns;
            // Reads a private field of DataColumnCollection by reflection. If that field is
            // absent, the method returns and the lookup stays unchanged.
            System.Reflection.FieldInfo fi = typeof(DataColumnCollection).GetField("columnFromName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (fi == null) return;
            System.Collections.IDictionary oldHash = fi.GetValue(dcc) as System.Collections.IDictionary;
            // Replaces the field's dictionary with a case-insensitive copy of its current entries,
            // so "Name" and "NAME" find the same column.
            fi.SetValue(dcc,System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable(oldHash));
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new EntityRow(builder);
        }

        protected override Type GetRowType()
        {
            return typeof(EntityRow);
        }
		#endregion Methods
    }
}
