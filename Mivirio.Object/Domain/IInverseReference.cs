/*
 * Contract for types that set up their inverse reference on request.
 */
namespace Mivirio.Object.Domain {
	public interface IInverseReference {
        void InitInverseReference();
	}
}
