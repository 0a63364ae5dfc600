/*
 * Holds the remote sources that serve object domains and resolves a domain name to the object
 * source that handles it. A name lookup first matches each source's root domain, then each
 * source's child domains. Only if both fail does it fall back to the default source's object
 * source. Adding a source raises RemoteSourceAdded to subscribers, whether it is added directly or
 * through the default setter while the list is still empty.
 */
namespace Mivirio.Object.Disconnected
{
	using System;
	using System.Collections;
	using Mivirio.Object.Domain;

	public class RemoteSourceCollection : System.Collections.CollectionBase
	{
		public RemoteSourceCollection()
		{
			DefaultObjectSource = new RemoteSource(null);
		}

		public RemoteSource this[int index]
		{
			get
			{
				// An index outside the list returns the default source, but only when that default
				// has an object source; otherwise the list is read with the given index.
				if ((index < 0 || index >= InnerList.Count) && defaultObjectSource.ObjectSource != null)
					return DefaultObjectSource;
				return (RemoteSource) InnerList[index];
			}
		}

		public IObjectSource this[string domain]
		{
			get
			{
				IObjectSource objectSource = null;

				foreach(RemoteSource source in InnerList)
					if (source.ObjectSource.RootDomain == domain)
					{
						objectSource = source.ObjectSource;
						break;
					}

				// Child domains are searched only when no root domain matched, so a root match in
				// a later source wins over a child match in an earlier one.
				if (objectSource == null)
					foreach(RemoteSource source in InnerList)
					{
						foreach(ChildDomain childDomain in source.ObjectSource.ChildDomains)
							if (childDomain.Domain == domain)
							{
								objectSource = source.ObjectSource;
								break;
							}

						if (objectSource != null)
							break;
					}

				// With no match and no object source on the default, the result is null.
				if (objectSource == null && defaultObjectSource.ObjectSource != null)
					return defaultObjectSource.ObjectSource;

				return objectSource;
			}
		}

		private RemoteSource defaultObjectSource;
		public RemoteSource DefaultObjectSource
		{
			get
			{
				return defaultObjectSource;
			}
			set
			{
				defaultObjectSource = value;

				// The default joins the list only while the list is empty and it has an object
				// source, so it then takes part in name lookups and raises RemoteSourceAdded.
				if (Count == 0 && value.ObjectSource != null)
					Add(value);
			}
		}

		public IObjectSource this[ObjectDomain domain]
		{
			get
			{
				return this[domain.Name];
			}
		}

		public void Add(RemoteSource remoteSource)
		{
			this.InnerList.Add(remoteSource);
			OnRemoteSourceAdded(remoteSource);
		}

		public void Add(IObjectSource objectSource)
		{
			Add(new RemoteSource(objectSource));
		}

		public event RemoteSourceEventHandler RemoteSourceAdded;

		protected virtual void OnRemoteSourceAdded(RemoteSource source)
		{
			if (RemoteSourceAdded != null)
				RemoteSourceAdded(this, new RemoteSourceEventArgs(source));
		}
	}

	public class RemoteSourceEventArgs : EventArgs
	{
		public RemoteSourceEventArgs(RemoteSource remoteSource)
		{
			this.remoteSource = remoteSource;
		}

		private RemoteSource remoteSource;

		public RemoteSource RemoteSource
		{
			get
			{
				return remoteSource;
			}
		}
	}
}
