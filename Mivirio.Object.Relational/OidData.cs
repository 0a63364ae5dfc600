/*
 * Maps an entity's primary key between table columns, KeyValue objects and query expressions. The
 * constructor turns the comma-separated primaryKey attribute into one int-typed DataColumn per
 * name, and reads an identity flag. GetKey, GetKeyColumns, GetKeyExpression,
 * GetKeySelectExpression and Project all walk those columns in the same order, so values and
 * expressions line up by position. Subclasses supply GetOid and ExtractKey to turn a key into a
 * string and back. InsertKeyColumns merges the key columns into another column list.
 */
using System;
using System.Data;
using System.Xml;
using System.Text;
using System.Collections;
using Mivirio.Data;
using Mivirio.Object.Disconnected;
using Mivirio.Object;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Expression;
using Mivirio.Relational;
using System.Reflection;
using log4net;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// Generic OID.
	/// </summary>
	public abstract class OidData : IOidData, IKeyMappingStrategy
	{
		private EntityData entityData;
		private DataColumn[] dataColumns;
		private bool identity;

		public abstract string GetOid(KeyValue key);

		public abstract KeyValue ExtractKey(string oid);

		protected OidData(EntityData entityData, XmlNode metadata)
		{
			this.entityData = entityData;
			XmlNode primaryKey = metadata.Attributes["primaryKey"];
			if (primaryKey == null)
			{
				// The entityData field is assigned just above, so EntityData is already set when
				// this message is built.
				throw new Exception("attribute @primaryKey not found for type " + EntityData.EntityType.Name);
			}
			string value = primaryKey.Value;
			// Each comma-separated name becomes one key column after trimming: "id, type" gives
			// columns "id" and "type". The int type is a starting point that InsertKeyColumns may
			// replace.
			string[] split = value.Split(',');

			this.dataColumns = new DataColumn[split.Length];
			for (int i = 0; i < split.Length; i++)
			{
				this.dataColumns[i] = new DataColumn(split[i].Trim(), typeof(int));
			}
			// Identity is true only when an identity attribute with the exact value 'true' exists;
			// a missing attribute or any other value gives false.
			identity = (metadata.SelectSingleNode("@identity[.='true']") != null);
		}

		public EntityData EntityData
		{
			get { return entityData; }
		}

		public IKeyMappingStrategy MappingStrategy
		{
			get { return this; }
		}

		public object GetService(Type type)
		{
			// Returns this object for any type it derives from or implements, otherwise null.
			return (type.IsInstanceOfType(this) ? this : null);
		}

		/// <summary>The column that binds the oid to table rows.</summary>
		public DataColumn[] DataColumns
		{
			get { return dataColumns; }
		}

		public bool Identity
		{
			get { return identity; }
		}

		public string SortString
		{
			get
			{
				StringBuilder result = new StringBuilder();
				foreach (DataColumn column in this.dataColumns)
				{
					// The separator goes only between names, so columns id and type yield "id,
					// type".
					if (result.Length != 0)
					{
						result.Append(", ");
					}
					result.Append(column.ColumnName);
				}

				return result.ToString();
			}
		}

		/// <summary>Creates a key from a query result table row.</summary>
		/// <param name="row">The row from which the key will be unpacked.</param>
		/// <returns>The entity key.</returns>
		public KeyValue GetKey(DataRow row)
		{
			object[] values = new object[dataColumns.Length];
			for (int i = 0; i < dataColumns.Length; i++)
			{
				// Values are read by column name, so the row must hold every key column; the
				// KeyValue keeps the key column order.
				values[i] = row[dataColumns[i].ColumnName];
			}
			return new KeyValue(values);
		}

		/// <summary>The name of the primary key in the underlying database table.</summary>
		public string PrimaryKey
		{
			get
			{
				// A single name only makes sense for a one-column key.
				if (dataColumns.Length != 1)
				{
					throw new NotSupportedException("KeyFactory.PrimaryKey not supported for composite keys");
				}
				return dataColumns[0].ColumnName;
			}
		}

		public ExpressionNode[] GetKeyExpression(string correlation)
		{
			ExpressionName[] keyColumns = GetKeyColumns(correlation);
			ExpressionNode[] keyExpression = new ExpressionNode[keyColumns.Length];
			for (int i = 0; i < keyExpression.Length; i++)
			{
				keyExpression[i] = keyColumns[i];
			}
			return keyExpression;
		}

		public virtual SelectExpression[] GetKeySelectExpression(string correlation)
		{
			ExpressionName[] keyColumns = GetKeyColumns(correlation);
			SelectExpression[] select = new SelectExpression[keyColumns.Length];
			for (int i = 0; i < select.Length; i++)
			{
				select[i] = new SelectExpression(keyColumns[i], String.Empty);
			}
			return select;
		}

		/// <summary>Projects (selects) the oid from the scoped relational operator.</summary>
		/// <param name="correlation"></param>
		public RelationalQuery Project(RelationalOperator op, string correlation)
		{
			ExpressionNode[] keyExpression = GetKeyExpression(correlation);
			SelectExpression[] select = new SelectExpression[keyExpression.Length];
			for (int i = 0; i < select.Length; i++)
			{
				// Each select takes the qualified name at the same position and is aliased with
				// the key column's own name; the cast holds because GetKeyColumns builds
				// ExpressionName items.
				select[i] = new SelectExpression(dataColumns[i].ColumnName, (ExpressionName)keyExpression[i]);
			}
			return op.Project(select);
		}

		public virtual ExpressionName[] GetKeyColumns(string correlation)
		{
			ExpressionName[] name = new ExpressionName[dataColumns.Length];
			for (int i = 0; i < name.Length; i++)
			{
				name[i] = new ExpressionName(correlation, dataColumns[i].ColumnName);
			}
			return name;
		}

		public virtual ExpressionName GetOidExpression(string qualifier)
		{
			if (DataColumns.Length > 1)
			{
				throw new Exception("OIDs composed of several columns cannot be selected (name = '" + qualifier + "')");
			}
			DataColumn item = DataColumns[0];
			return new ExpressionName(qualifier, item.ColumnName);
		}

		public void InsertKeyColumns(IList dataColumns)
		{
			// Position counts only inserted columns, so key columns missing from the list go to
			// its front in key order.
			int position = 0;
			foreach (DataColumn myColumn in this.dataColumns)
			{
				DataColumn otherColumn = null;

				foreach (DataColumn other in dataColumns)
				{
					// Names match case-insensitively: "ID" finds "id".
					if (String.Compare(other.ColumnName, myColumn.ColumnName, true) == 0)
					{
						otherColumn = other;
						break;
					}
				}

				if (otherColumn == null)
				{
					otherColumn = myColumn;
					dataColumns.Insert(position++, otherColumn);
				}
				else
				{
					// An existing column keeps its type and the key column adopts it.
					myColumn.DataType = otherColumn.DataType;
				}

				otherColumn.AllowDBNull = false;
				// Unique is set only for a single-column key; in a composite key no single column
				// is unique alone.
				otherColumn.Unique = this.dataColumns.Length == 1;
			}
		}
	}
}
