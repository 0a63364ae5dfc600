/*
 * Contract for services that need an explicit initialization call.
 */
namespace Mivirio.Object.Domain {

	public interface IService {
		void Initialize();
	}
}
