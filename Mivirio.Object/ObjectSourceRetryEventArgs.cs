/*
 * Event data for retrying an object-source operation. It carries the exception and settable Retry
 * and Handled flags, and Handled starts out false.
 */
using System;

namespace Mivirio.Object
{
	public class ObjectSourceRetryEventArgs : EventArgs
	{
		private bool retry;
		private bool handled;
		private Exception ex;

		public ObjectSourceRetryEventArgs(bool retry, Exception ex)
		{
			this.retry = retry;
			this.ex = ex;
			this.handled = false;
		}
	
		public bool Retry
		{
			get{return retry;}
			set{retry = value;}
		}

		public bool Handled
		{
			get{return handled;}
			set{handled = value;}
		}
		public Exception Exception
		{
			get{return ex;}
		}

	}
}
