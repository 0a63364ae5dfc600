using System;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// Levée quand un gestionnaire de ObjectSourceRetry a traité l'échec de connexion (l'utilisateur a annulé).
	/// </summary>
	public class CancelException : Exception
	{
		/// <summary>
		/// The original failure stays reachable through InnerException.
		/// </summary>
		public CancelException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
