/*
 * Contract for pushing the changed entities and relations of a storage, or of all domains, under
 * one transaction id, then committing against the context.
 */
using System;
using System.Collections;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Disconnected {

	public interface IEntityUpdater {
		void UpdateEntities( Guid idTransaction, ObjectContext context, IObjectStorage p_storage );
		void UpdateRelations( Guid idTransaction, ObjectContext context, IObjectStorage p_storage );
		void UpdateAll( Guid idTransaction, ObjectContext context, ArrayList domains );
		void Commit( ObjectContext context );
	}
}
