/*
 * Typed write access to one property of an entity; it extends the reader, so every writer also
 * reads the same property and exposes its PropertyData.
 */
using System.Data.SqlTypes;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Entity {

	public interface IPropertyWriter : IPropertyReader {
		/// <summary>
		/// SetObject takes an untyped value; the typed setters below mirror the reader's getters
		/// one for one, each plain type paired with its System.Data.SqlTypes form.
		/// </summary>
		void SetObject(IEntity sourceEntity, object value);
		void SetString(IEntity sourceEntity, string value);
		void SetSqlString(IEntity sourceEntity, SqlString value);
		void SetBoolean(IEntity sourceEntity, bool value);
		void SetSqlBoolean(IEntity sourceEntity, SqlBoolean value);
		void SetInt32(IEntity sourceEntity, int value);
		void SetSqlInt32(IEntity sourceEntity, SqlInt32 value);
		void SetInt16(IEntity sourceEntity, short value);
		void SetSqlInt16(IEntity sourceEntity, SqlInt16 value);
		void SetDouble(IEntity sourceEntity, double value);
		void SetSqlDouble(IEntity sourceEntity, SqlDouble value);
		void SetSingle(IEntity sourceEntity, System.Single value);
		void SetSqlSingle(IEntity sourceEntity, SqlSingle value);
		void SetDateTime(IEntity sourceEntity, System.DateTime value);
		void SetSqlDateTime(IEntity sourceEntity, SqlDateTime value);
		void SetDecimal(IEntity sourceEntity, decimal value);
		void SetSqlDecimal(IEntity sourceEntity, SqlDecimal value);
		void SetByteArray(IEntity sourceEntity, byte[] value);
		/// <summary>
		/// SetSqlGuid precedes SetGuid here, the reverse of the reader's order, which has no effect
		/// on implementers.
		/// </summary>
		void SetSqlGuid(IEntity sourceEntity, SqlGuid value);
		void SetGuid(IEntity sourceEntity, System.Guid value);
	}
}
