/*
 * Registers oid data and resolves the actual entity metadata for an oid, optionally throwing when
 * none is found.
 */
namespace Mivirio.Object.Domain {

	public interface IPolymorphismManager {

		void AddOidData(IOidData oidData);
		EntityData GetActualEntityData(string oid,bool throwIfNotFound);
		EntityData GetActualEntityData(string oid);
	}
}
