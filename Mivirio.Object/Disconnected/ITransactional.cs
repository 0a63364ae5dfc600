/*
 * Transaction contract to begin, commit or roll back work identified by a Guid.
 */
using System;

namespace Mivirio.Object.Disconnected {
	public interface ITransactional {
		void BeginUpdate( Guid idTransaction );
		void Commit( Guid idTransaction );
		void Rollback( Guid idTransaction );
	}
}
