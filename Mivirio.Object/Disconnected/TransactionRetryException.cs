/*
 * An Exception subclass that passes its message and inner exception straight to the base class.
 */
using System;

namespace Mivirio.Object.Disconnected
{
	public class TransactionRetryException : Exception
	{
		public TransactionRetryException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
