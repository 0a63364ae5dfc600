/*
 * Adds writing on top of PropertyFactoryBase, so one mapped property can be both read from and
 * written to its column in the entity's relational state. Every typed setter ends in SetObject,
 * which stores a raw value under ColumnName. Most setters first read the current value and return
 * early when it is equal, so unchanged values cause no write. SQL-typed setters turn their null
 * into DBNull, and string setters cut text to MaxLength when one is configured.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Xml;

using Mivirio.Data;
using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Relational;

namespace Mivirio.Object.Relational
{
    public class PropertyFactory : PropertyFactoryBase, IPropertyWriter, IPropertyReader
    {
        /// <summary>
        /// Set from the optional readOnly attribute; it decides whether the created data column is
        /// read-only.
        /// </summary>
        private bool readOnly = false;

        public PropertyFactory(PropertyData propertyData, XmlNode metadata) : base(propertyData, metadata)
        {
            XmlNode readOnlyXmlNode = metadata.SelectSingleNode("@readOnly");
            // Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            // for other text.
            readOnly = readOnlyXmlNode != null && Convert.ToBoolean(readOnlyXmlNode.Value);
            // Only the writer service is registered here; the base constructor registers the
            // mapping, reader and strategy services.
            PropertyData.RegisterService(typeof (IPropertyWriter), this);
        }

        /// <summary>
        /// The base marks every column read-only; this override replaces that with the configured
        /// flag, which is false by default, so columns are writable unless readOnly is set.
        /// </summary>
        protected override DataColumn CreateDataColumn()
        {
            DataColumn dataColumn = base.CreateDataColumn();
            dataColumn.ReadOnly = readOnly;
            return dataColumn;
        }

        #region IPropertyWriter Members

        /// <summary>
        /// Writes without comparing or converting; the typed setters do their own checks before
        /// calling this.
        /// </summary>
        public void SetObject(IEntity sourceEntity, object value)
        {
            ((IRelationalEntityState) sourceEntity.State)[ColumnName] = value;
        }

        /// <summary>
        /// Null becomes DBNull. With MaxLength 5, "abcdefg" is stored as "abcde", and the
        /// comparison is made against the cut text.
        /// </summary>
        public void SetString(IEntity sourceEntity, string value)
        {
            if (value == null)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            string val = value;
            if (MaxLength > 0 && val.Length > MaxLength)
            {
                val = val.Substring(0, MaxLength);
            }
            if (val.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, val);
        }

        /// <summary>
        /// Two nulls are a no-op, and a new null clears to DBNull. Otherwise the cut text is
        /// compared with the stored text and written only when it differs.
        /// </summary>
        public void SetSqlString(IEntity sourceEntity, SqlString value)
        {
            SqlString old = GetSqlString(sourceEntity);
            if (old.IsNull && value.IsNull)
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            string oldText = old.IsNull ? null : old.Value;
            string newText = value.Value;
            if (MaxLength > 0 && newText.Length > MaxLength)
            {
                newText = newText.Substring(0, MaxLength);
            }
            if (newText.Equals(oldText))
            {
                return;
            }
            SetObject(sourceEntity, newText);
        }

        /// <summary>
        /// Equals on a value type is true only when the stored object is a boxed value of the same
        /// type and value; DBNull or a value of another type compares unequal, so the write goes
        /// ahead.
        /// </summary>
        public void SetBoolean(IEntity sourceEntity, bool value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        /// <summary>
        /// SQL types treat two nulls as equal in Equals, so writing null over an already null
        /// column is skipped. A non-null value is stored as a plain bool.
        /// </summary>
        public void SetSqlBoolean(IEntity sourceEntity, SqlBoolean value)
        {
            if (value.Equals(GetSqlBoolean(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.IsTrue);
        }

        public void SetInt32(IEntity sourceEntity, int value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        /// <summary>
        /// A non-null SqlInt32 is stored as its plain int, so the column never holds the SQL
        /// wrapper type.
        /// </summary>
        public void SetSqlInt32(IEntity sourceEntity, SqlInt32 value)
        {
            if (value.Equals(GetSqlInt32(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        public void SetInt16(IEntity sourceEntity, short value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetSqlInt16(IEntity sourceEntity, SqlInt16 value)
        {
            if (value.Equals(GetSqlInt16(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        public void SetDouble(IEntity sourceEntity, double value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetSqlDouble(IEntity sourceEntity, SqlDouble value)
        {
            if (value.Equals(GetSqlDouble(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        public void SetSingle(IEntity sourceEntity, float value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetSqlSingle(IEntity sourceEntity, SqlSingle value)
        {
            if (value.Equals(GetSqlSingle(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        /// <summary>
        /// A stored DateTime with the same ticks compares equal and skips the write.
        /// </summary>
        public void SetDateTime(IEntity sourceEntity, DateTime value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetSqlDateTime(IEntity sourceEntity, SqlDateTime value)
        {
            if (value.Equals(GetSqlDateTime(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        /// <summary>
        /// Decimal equality compares values, so 1.0 and 1.00 count as the same and the write is
        /// skipped.
        /// </summary>
        public void SetDecimal(IEntity sourceEntity, decimal value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetSqlDecimal(IEntity sourceEntity, SqlDecimal value)
        {
            if (value.Equals(GetSqlDecimal(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        /// <summary>
        /// Arrays compare by reference, so a new array with the same bytes is still written.
        /// </summary>
        public void SetByteArray(IEntity sourceEntity, byte[] value)
        {
            if (value == null)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        public void SetGuid(IEntity sourceEntity, Guid value)
        {
            if (value.Equals(GetObject(sourceEntity)))
            {
                return;
            }
            SetObject(sourceEntity, value);
        }

        /// <summary>
        /// A non-null value is stored as a plain Guid, which GetGuid and GetSqlGuid both accept.
        /// </summary>
        public void SetSqlGuid(IEntity sourceEntity, SqlGuid value)
        {
            if (value.Equals(GetSqlGuid(sourceEntity)))
            {
                return;
            }
            if (value.IsNull)
            {
                SetObject(sourceEntity, DBNull.Value);
                return;
            }
            SetObject(sourceEntity, value.Value);
        }

        #endregion
    }
}
