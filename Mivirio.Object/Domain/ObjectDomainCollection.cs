/*
 * Lists object domains and resolves a domain by name through ObjectDomain.Get. When that lookup
 * finds nothing, Get reads the objectDomains configuration section, discards the result and then
 * looks the name up again.
 */
using System;
using System.Collections;

namespace Mivirio.Object.Domain
{
	public class ObjectDomainCollection : CollectionBase
	{
		/// <summary>
		/// Les domaines enregistrés par leur nom.
		/// </summary>
		public static readonly ObjectDomainCollection Default = new ObjectDomainCollection();

		public ObjectDomain Get(string name)
		{
			if (ObjectDomain.Get(name) == null)
				System.Configuration.ConfigurationManager.GetSection("objectDomains");
			return ObjectDomain.Get(name);
		}

		public ObjectDomain this[int index]
		{
			get
			{
				return (ObjectDomain) InnerList[index];
			}
			set
			{
				InnerList[index] = value ;
			}
		}

		public void Add(ObjectDomain domain)
		{
			InnerList.Add(domain);
		}

		/// <summary>
		/// Adds whatever ObjectDomain.Get returns for the name, without the configuration retry
		/// that Get performs.
		/// </summary>
		public void Add(string name)
		{
			Add(ObjectDomain.Get(name));
		}
	}
}
