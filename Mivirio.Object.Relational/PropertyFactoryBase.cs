/*
 * Maps one entity property onto one relational column and reads it back in typed form. The
 * constructor reads the column name and maximum length from XML attributes and registers the
 * mapping, reader and strategy services. Every getter goes through GetObject, which indexes the
 * entity's relational state by ColumnName. The SQL-typed getters turn DBNull into the matching SQL
 * null, while the plain getters hand it to Convert. CreateDataColumn derives the column's CLR type
 * from the property type, and subclasses may adjust the column it builds.
 */
using System;
using System.Collections;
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
    public abstract class PropertyFactoryBase : IPropertyMapping, IPropertyReader, IPropertyMappingStrategy
    {
        /// <summary>
        /// Column name in the entity's relational state; the property name when no column attribute
        /// is given.
        /// </summary>
        private string columnName;
        /// <summary>
        /// Maximum text length from the length attribute; 0 means no limit, both for the column and
        /// for the setters that cut text.
        /// </summary>
        private int maxLength;
        private PropertyData propertyData;

        protected PropertyFactoryBase(PropertyData propertyData, XmlNode metadata)
        {
            this.propertyData = propertyData;
            XmlNode column = metadata.SelectSingleNode("@column");
            columnName = column == null ? PropertyData.Name : column.Value;
            XmlNode length = metadata.SelectSingleNode("@length");
            maxLength = length != null ? Convert.ToInt32(length.Value) : 0;
            PropertyData.RegisterService(typeof (IPropertyMapping), this);
            PropertyData.RegisterService(typeof (IPropertyReader), this);
            PropertyData.RegisterService(typeof (IPropertyMappingStrategy), this);
        }

        #region IPropertyMapping Members

        public PropertyData PropertyData
        {
            get { return propertyData; }
        }

        public string ColumnName
        {
            get { return columnName; }
        }

        public int MaxLength
        {
            get { return maxLength; }
        }

        public ExpressionNode GetRelationalExpression(string correlation)
        {
            return new ExpressionName(correlation, ColumnName);
        }

        public void InsertRelationalColumn(IList columns, string correlation)
        {
            // The column is selected under the property name as its alias, so query results are
            // keyed by property.
            columns.Add(new SelectExpression(PropertyData.Name, new ExpressionName(correlation, ColumnName)));
        }

        public object GetObject(IEntity sourceEntity)
        {
            return ((IRelationalEntityState) sourceEntity.State)[ColumnName];
        }

        /// <summary>
        /// DBNull reads as an empty string, not null, so an empty value and a missing one look the
        /// same here.
        /// </summary>
        public string GetString(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return "";
            }
            return Convert.ToString(o);
        }

        /// <summary>
        /// DBNull gives SqlString.Null; other values are converted to text and wrapped through the
        /// implicit conversion from string.
        /// </summary>
        public SqlString GetSqlString(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlString.Null;
            }
            return Convert.ToString(o);
        }

        /// <summary>
        /// The plain getters do no DBNull check; Convert throws InvalidCastException on DBNull.
        /// </summary>
        public bool GetBoolean(IEntity sourceEntity)
        {
            return Convert.ToBoolean(GetObject(sourceEntity));
        }

        public SqlBoolean GetSqlBoolean(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlBoolean.Null;
            }
            return Convert.ToBoolean(o);
        }

        public int GetInt32(IEntity sourceEntity)
        {
            return Convert.ToInt32(GetObject(sourceEntity));
        }

        public SqlInt32 GetSqlInt32(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlInt32.Null;
            }
            return Convert.ToInt32(o);
        }

        public short GetInt16(IEntity sourceEntity)
        {
            return Convert.ToInt16(GetObject(sourceEntity));
        }

        public SqlInt16 GetSqlInt16(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlInt16.Null;
            }
            return Convert.ToInt16(o);
        }

        public double GetDouble(IEntity sourceEntity)
        {
            return Convert.ToDouble(GetObject(sourceEntity));
        }

        public SqlDouble GetSqlDouble(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlDouble.Null;
            }
            return Convert.ToDouble(o);
        }

        public float GetSingle(IEntity sourceEntity)
        {
            return Convert.ToSingle(GetObject(sourceEntity));
        }

        public SqlSingle GetSqlSingle(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is DBNull)
            {
                return System.Data.SqlTypes.SqlSingle.Null;
            }
            return Convert.ToSingle(o);
        }

        public DateTime GetDateTime(IEntity sourceEntity)
        {
            return Convert.ToDateTime(GetObject(sourceEntity));
        }

        /// <summary>
        /// DBNull.Value is a singleton, so this reference test matches the "is DBNull" tests in the
        /// other getters.
        /// </summary>
        public SqlDateTime GetSqlDateTime(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o == DBNull.Value)
            {
                return System.Data.SqlTypes.SqlDateTime.Null;
            }
            return Convert.ToDateTime(o);
        }

        public decimal GetDecimal(IEntity sourceEntity)
        {
            return Convert.ToDecimal(GetObject(sourceEntity));
        }

        public SqlDecimal GetSqlDecimal(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o == DBNull.Value)
            {
                return System.Data.SqlTypes.SqlDecimal.Null;
            }
            return Convert.ToDecimal(o);
        }

        public byte[] GetByteArray(IEntity sourceEntity)
        {
            // A stored byte[] is returned as it is; DBNull cannot be converted to an array and
            // throws.
            return (byte[]) Convert.ChangeType(GetObject(sourceEntity), typeof (byte[]));
        }

        /// <summary>
        /// Accepts a stored SqlGuid, a Guid or any value whose text parses as a Guid.
        /// </summary>
        public SqlGuid GetSqlGuid(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o == DBNull.Value)
            {
                return System.Data.SqlTypes.SqlGuid.Null;
            }
            if (o is SqlGuid)
                return (SqlGuid) o;
            if (o is Guid)
                return new SqlGuid((Guid) o);
            return new SqlGuid(o.ToString());
        }

        /// <summary>
        /// With no DBNull check, DBNull turns into empty text and the Guid parse throws
        /// FormatException.
        /// </summary>
        public Guid GetGuid(IEntity sourceEntity)
        {
            object o = GetObject(sourceEntity);
            if (o is SqlGuid)
                return ((SqlGuid) o).Value;
            if (o is Guid)
                return (Guid) o;
            return new Guid(o.ToString());
        }

        #endregion

        #region IPropertyMappingStrategy Members

        public void InsertDataColumn(IList dataColumns)
        {
            dataColumns.Add(CreateDataColumn());
        }

        /// <summary>
        /// An enum property maps to an int column, and a SQL-type property maps to the type of its
        /// Value property, e.g. SqlInt32 gives int. The column is read-only here; PropertyFactory
        /// overrides that with its configured flag.
        /// </summary>
        protected virtual DataColumn CreateDataColumn()
        {
            Type type = PropertyData.PropertyInfo.PropertyType;
            if (type.IsEnum)
            {
                type = typeof (int);
            }
            if (typeof (INullable).IsAssignableFrom(type))
            {
                type = type.GetProperty("Value").PropertyType;
            }
            DataColumn dataColumn = new DataColumn(ColumnName, type);
            dataColumn.AllowDBNull = true;
            dataColumn.DefaultValue = DBNull.Value;
            dataColumn.ReadOnly = true;
            if (maxLength != 0)
            {
                dataColumn.MaxLength = maxLength;
            }
            return dataColumn;
        }

        #endregion
    }
}
