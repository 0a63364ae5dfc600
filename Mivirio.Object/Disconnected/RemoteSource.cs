/*
 * Wraps an IObjectSource in a value type. ToString shows the wrapped source, or the struct's own
 * type name when none is set.
 */
using System;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;

namespace Mivirio.Object.Disconnected
{
	public struct RemoteSource
	{
		private IObjectSource objectSource;

		public RemoteSource(IObjectSource objectSource)
		{
			this.objectSource = objectSource;
		}

		public IObjectSource ObjectSource
		{
			get { return objectSource; }
			set { objectSource = value; }
		}

		public override string ToString()
		{
			return objectSource != null ? objectSource.ToString() : base.ToString();
		}
	}
}
