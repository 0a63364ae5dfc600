using System;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Object.Domain
{
	public class EntityDataCollection 
	{
		ObjectDomain domain;

		internal IDictionary factoriesByType = new Hashtable();
		
		internal IDictionary factoriesByName = CollectionsUtil.CreateCaseInsensitiveHashtable();
		
		public EntityDataCollection(ObjectDomain domain)
		{
			this.domain = domain;
		}
		
		public EntityData this[Type type]
		{
			get
			{
				EntityData entityData = (EntityData)factoriesByType[type];
				if(entityData!=null)
					return entityData;

				foreach(ObjectDomain reference in domain.References)
				{
					entityData = reference.EntityInfos[type];
					if( entityData != null)
						return entityData;
				}
				return null;
			}
		}

		public EntityData this[string name]
		{
			get
			{
				EntityData eyd = (EntityData)factoriesByName[name];
				if(eyd!=null)
					return eyd;

				foreach(ObjectDomain reference in domain.References)
				{
					eyd = reference.EntityInfos[name];
					if(eyd!=null)
						return eyd;
				}
				return null;
			}
		}

		public EntityData FindByOID(string id)
		{
			return FindByOID(id, new ArrayList());
		}

		public EntityData FindByOID(string id, ArrayList listAlreadyChecked)
		{
			listAlreadyChecked.Add(domain);

			EntityData eyd;
			foreach(EntityData ey in factoriesByType.Values)
			{
				eyd = ey.GetActualEntityData(id, false);
				if(eyd!=null)
					return eyd;
			}

			foreach(ObjectDomain reference in domain.References)
			{
				if(!listAlreadyChecked.Contains(reference))
				{
					EntityData ey = reference.EntityInfos.FindByOID(id, listAlreadyChecked);

					if(ey!=null)
						return ey;
				}
			}
			return null;

		}

		public void Add(Type type, EntityData factory)
		{
			factoriesByType.Add(type, factory);
			factoriesByName .Add(type.Name, factory);
		}

		public IEnumerator GetEnumerator()
		{

			return factoriesByType.Values.GetEnumerator();
		}

	}
}
