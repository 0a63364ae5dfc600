/*
 * Preload flags and a loader contract that fills an ObjectContext by path or by oid, or completes
 * one role of an entity in a local store.
 */
using System;
using Mivirio.Object.Query;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Disconnected {
	[Flags]
		public enum PreloadFlags {
		None = 0,
		Reference = 1,
		TargetEntities = 2,
		OneLevel = 4,
		/// <summary>
		/// Merge carries the OneLevel bit as well, so its value is 4 | 8 = 12.
		/// </summary>
		Merge = OneLevel | 8,
		Single = 16,
		Lite = 32,
		FetchPartially = 64,
		PreloadAll = 127
	}

	public interface IEntityLoader {
		void Load( ObjectContext context, string correlation, ObjectPath path, object args );
		void Load( ObjectContext context, string oid );
		void CompleteReference( IObjectStorage localStore, string oid, string roleName, PreloadFlags flags );
	}
}
