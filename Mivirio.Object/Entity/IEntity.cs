/*
 * Contract for an entity, exposing its state and a validation hook.
 */
namespace Mivirio.Object.Entity {
	public interface IEntity {
		IEntityState State {
			get;
		}

		void OnValidate();
	}
}
