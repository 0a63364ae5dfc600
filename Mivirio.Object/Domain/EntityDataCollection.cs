/*
 * Keeps the EntityData of one ObjectDomain in two tables, one keyed by CLR type and one by the
 * type's simple name. Add fills both tables, and the indexers fall back to the domain's referenced
 * domains when neither local table has a match. FindByOID searches the local entities first and
 * then each referenced domain once.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Mivirio.Object.Domain
{
	public class EntityDataCollection 
	{
		ObjectDomain domain;

		internal IDictionary factoriesByType = new Hashtable();
		
		/// <summary>
		/// Keys compare case-insensitively, so "person" and "Person" find the same entry.
		/// </summary>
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

				// A miss locally sends the lookup to each referenced domain's indexer, which
				// searches that domain's own references in the same way.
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
				EntityData entityData = (EntityData)factoriesByName[name];
				if(entityData!=null)
					return entityData;

				foreach(ObjectDomain reference in domain.References)
				{
					entityData = reference.EntityInfos[name];
					if(entityData!=null)
						return entityData;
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
			// This domain is recorded before any recursion, so a reference that leads back to it
			// is skipped rather than searched again.
			listAlreadyChecked.Add(domain);

			EntityData actualData;
			foreach(EntityData entityData in factoriesByType.Values)
			{
				actualData = entityData.GetActualEntityData(id, false);
				if(actualData!=null)
					return actualData;
			}

			foreach(ObjectDomain reference in domain.References)
			{
				if(!listAlreadyChecked.Contains(reference))
				{
					EntityData entityData = reference.EntityInfos.FindByOID(id, listAlreadyChecked);

					if(entityData!=null)
						return entityData;
				}
			}
			return null;

		}

		public void Add(Type type, EntityData factory)
		{
			// Hashtable.Add throws ArgumentException on an existing key, so two types whose Name
			// values match, ignoring case, cannot both be added.
			factoriesByType.Add(type, factory);
			factoriesByName .Add(type.Name, factory);
		}

		public IEnumerator GetEnumerator()
		{

			return factoriesByType.Values.GetEnumerator();
		}

	}
}
