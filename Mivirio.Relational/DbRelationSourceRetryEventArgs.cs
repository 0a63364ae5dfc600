/*
 * Carries the exception from a failed database operation along with two flags that handlers may
 * change: Retry, whose starting value the raiser passes in, and Handled, which starts false.
 */
using System;
using Mivirio.Relational;

namespace Mivirio.Relational
{
	public class DbRelationSourceRetryEventArgs : EventArgs
	{
		private bool retry;
		private bool handled;
		private Exception ex;
		public DbRelationSourceRetryEventArgs (bool retry, Exception ex)
		{
			this.retry = retry;
			this.ex = ex;
		}

		public bool Retry
		{
			get
			{
				return retry;
			}
			set
			{
				retry = value;
			}
		}

		public bool Handled
		{
			get
			{
				return handled;
			}
			set
			{
				handled = value;
			}
		}

		public Exception Exception
		{
			get
			{
				return ex;
			}
		}
	}
}
