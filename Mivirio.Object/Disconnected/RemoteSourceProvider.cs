/*
 * Wraps a RemoteSourceCollection so callers can enumerate its sources and resolve a domain to its
 * object source, by name or as an ObjectDomain, through the collection's name lookup with its
 * default fallback.
 */
namespace Mivirio.Object.Disconnected
{
	using System;
	using System.Collections;

	public class RemoteSourceProvider : IEnumerable
	{
		public RemoteSourceProvider()
		{
			remoteSources = new RemoteSourceCollection();
		}

		#region IEnumerable Members
		public virtual IEnumerator GetEnumerator()
		{
			return remoteSources.GetEnumerator();
		}

		#endregion Members
		private RemoteSourceCollection remoteSources;

		public RemoteSourceCollection RemoteSources
		{
			get { return remoteSources; }
		}

		public virtual IObjectSource FindForDomain(string domain)
		{
			return remoteSources[domain];
		}

		public  IObjectSource FindForDomain(Domain.ObjectDomain domain)
		{
			return FindForDomain(domain.Name);
		}
	}
}
