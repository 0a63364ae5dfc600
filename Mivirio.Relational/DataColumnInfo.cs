namespace Mivirio.Relational
{
	using System.Data;
	using System.Security.Permissions;
	using System.Xml.Serialization;
    using System.Xml.Schema;

	/// <summary>
	/// XML-serializable version of DataColumn.  Since DataColumn and DataTable's properties 
	/// such as Columns are not XML serializable.
	/// </summary>
	public class DataColumnInfo 
	{
		public string ColumnName;
		[XmlIgnore]
		public System.Type Type;
		public string Expression;
		public bool AllowDBNull;
		public string Caption;
		public object DefaultValue;
		public int MaxLength;
		public bool Unique;

		/// <summary>
		/// The type by its assembly-qualified name, since the XML serializer cannot write a System.Type.
		/// </summary>
		public string TypeName
		{
			get { return Type == null ? null : Type.AssemblyQualifiedName; }
			// Type.GetType returns null for a name it cannot resolve, so an unresolvable name
			// leaves Type null.
			set { Type = value == null ? null : System.Type.GetType(value); }
		}
	    
		public DataColumnInfo()
		{
		}

		public DataColumnInfo(DataColumn dc)
		{
			this.ColumnName = dc.ColumnName;
			this.Type = dc.DataType;
			this.Expression = dc.Expression;
			this.AllowDBNull = dc.AllowDBNull;
			this.Caption = dc.Caption;
			// DBNull is stored as null, so a missing default is written as no value.
			this.DefaultValue = dc.DefaultValue == System.DBNull.Value ? null : dc.DefaultValue;
			this.MaxLength = dc.MaxLength;
			this.Unique = dc.Unique;
		}

		/// <summary>
		/// Converts a DataColumnInfo to a DataColumn
		/// </summary>
		/// <param name="dci">
		/// DataColumnInfo to convert to a DataColumn
		/// </param>
		[ReflectionPermissionAttribute(SecurityAction.Demand)]
		public static implicit operator DataColumn(DataColumnInfo dci)
		{
			// Only name, type and expression are carried back. AllowDBNull, Caption, DefaultValue,
			// MaxLength and Unique are not applied to the new column.
			return new DataColumn(
				dci.ColumnName, 
				dci.Type,
				dci.Expression);
		}

	}
}
