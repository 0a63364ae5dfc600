using System;
using System.Collections;

namespace Mivirio.Object.Domain
{
	public class ObjectDomainCollection : CollectionBase
	{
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

		public void Add(string name)
		{
			Add(ObjectDomain.Get(name));
		}
	}
}
