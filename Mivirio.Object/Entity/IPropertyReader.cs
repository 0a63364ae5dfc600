/*
 * Typed read access to one property of an entity, described by its PropertyData.
 */
using System.Data.SqlTypes;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Entity {
	public interface IPropertyReader {
		PropertyData PropertyData { get; }
		object GetObject(IEntity sourceEntity);
		string GetString(IEntity sourceEntity);
		/// <summary>
		/// Each plain getter has a System.Data.SqlTypes twin; the Sql variants can carry a database
		/// null through IsNull, which plain value types such as int cannot.
		/// </summary>
		SqlString GetSqlString(IEntity sourceEntity);
		bool GetBoolean(IEntity sourceEntity);
		SqlBoolean GetSqlBoolean(IEntity sourceEntity);
		int GetInt32(IEntity sourceEntity);
		SqlInt32 GetSqlInt32(IEntity sourceEntity);
		short GetInt16(IEntity sourceEntity);
		SqlInt16 GetSqlInt16(IEntity sourceEntity);
		double GetDouble(IEntity sourceEntity);
		SqlDouble GetSqlDouble(IEntity sourceEntity);
		System.Single GetSingle(IEntity sourceEntity);
		SqlSingle GetSqlSingle(IEntity sourceEntity);
		System.DateTime GetDateTime(IEntity sourceEntity);
		SqlDateTime GetSqlDateTime(IEntity sourceEntity);
		decimal GetDecimal(IEntity sourceEntity);
		SqlDecimal GetSqlDecimal(IEntity sourceEntity);
		/// <summary>
		/// Byte arrays are read only as byte[], with no SqlTypes variant.
		/// </summary>
		byte[] GetByteArray(IEntity sourceEntity);
		System.Guid GetGuid(IEntity sourceEntity);
		SqlGuid GetSqlGuid(IEntity sourceEntity);
	}
}
