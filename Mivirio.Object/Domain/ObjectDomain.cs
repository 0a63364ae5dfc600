/*
 * Keeps a process-wide, case-insensitive registry of named object domains and builds each domain's
 * entity metadata lazily, once. The registry is updated only through the Name setter. Every
 * metadata consumer calls Build first, which hands the assembly and map file names to
 * ObjectDomainBuilder and then builds every referenced domain. A lookup that misses the local
 * entity data falls back to the root domain. Queries and paths are parsed against the built
 * domain.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using log4net;

using Mivirio.Expression;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;

namespace Mivirio.Object.Domain
{
	/// <summary>
	/// ToString returns the domain string, or the struct's type name when that string is null or
	/// empty.
	/// </summary>
	public struct ChildDomain
	{
		private string domain;

		public ChildDomain(string domain)
		{
			this.domain = domain;
		}

		public string Domain
		{
			get { return domain; }
			set { domain = value; }
		}

		public override string ToString()
		{
			return (this.Domain == null || this.Domain == "") ? base.ToString() : this.Domain;
		}
	}

	public class ChildDomainCollection : CollectionBase
	{
		public ChildDomain this[int index]
		{
			get { return (ChildDomain)InnerList[index]; }
		}

		public void Add(ChildDomain namedDomain)
		{
			InnerList.Add(namedDomain);
		}

		/// <summary>
		/// Convenience overload that wraps a bare name in a ChildDomain.
		/// </summary>
		public void Add(string name)
		{
			Add(new ChildDomain(name));
		}
	}

	public class ObjectDomain
	{
		/// <summary>
		/// Shared by all instances and synchronized for concurrent access. Keys ignore case, so
		/// "Sales" and "sales" name the same slot.
		/// </summary>
		private static IDictionary domains = 
			System.Collections.Hashtable.Synchronized(
				System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable());

		/// <summary>
		/// Empties the registry only. Domain instances keep their Name values.
		/// </summary>
		public static void ClearDomains()
		{
			domains.Clear();
		}

		private ObjectDomain rootDomain;
		private bool built = false;
		private string name;
		private string assemblyName;
		private string mapFileName;
		private EntityDataCollection entityDataCollection;
		private ObjectDomainCollection references = new ObjectDomainCollection();
		private ObjectDomainCollection sources = new ObjectDomainCollection();
		/// <summary>
		/// Set while a GetPath call runs on this instance. It marks a nested GetPath call on the
		/// same thread.
		/// </summary>
		private bool inGetPath;

		/// <summary>
		/// Returns null when no domain has registered that name.
		/// </summary>
		static public ObjectDomain Get(string name)
		{
			return (ObjectDomain) domains[name];
		}

		public ObjectDomain(ObjectDomain rootDomain)
		{
			this.rootDomain = rootDomain;

			entityDataCollection = new EntityDataCollection(this);
		}

		public ObjectDomain RootDomain
		{
			get {return rootDomain;}
			// Only the first assignment, made while the root is null, takes effect. Later
			// assignments are ignored.
			set 
			{
				if (rootDomain == null)
					rootDomain = value;
			}
		}

		/// <summary>
		/// The flag is set before the builder runs, so a nested Build or a cycle of references
		/// returns at once. If the builder throws, the domain still counts as built.
		/// </summary>
		public void Build()
		{
			if (!built)
			{
				built = true;

				ObjectDomainBuilder.Build(this, assemblyName, mapFileName);

				foreach (ObjectDomain domain in this.References)
				{
					domain.Build();
				}
			}
		}

		public string Name
		{
			get	{return name;}
			// Assigning the current name does nothing. Otherwise the old key is removed and the
			// new one is registered. Null or empty names are never stored, and a later domain with
			// the same name takes over its slot.
			set	
			{
				if (value == name) return;
				if (name != null && name != "")
					domains.Remove(name);
				name = value;
				if (name != null && name != "")
					domains[name] = this;
			}
		}

		public string AssemblyName
		{
			get {return assemblyName;}
			set {assemblyName = value;}
		}

		public string MapFileName
		{
			get {return mapFileName;}
			set {mapFileName = value;}
		}

		public EntityDataCollection EntityInfos
		{
			get 
			{
				Build();
				return entityDataCollection;
			}
		}

		public void RegisterEntityData(Type type, EntityData entityData)
		{
			entityDataCollection.Add(type, entityData);
		}

		public ObjectDomainCollection References
		{
			get {return references;}
		}

		public ObjectDomainCollection Sources
		{
			get {return sources;}
		}

		/// <summary>
		/// Build runs before the null check. A non-IEntity argument fails with
		/// InvalidCastException.
		/// </summary>
		public Type GetType(object entity)
		{
			Build();

			if (entity == null) 
				throw new ArgumentNullException("entity");

			return ((IEntity) entity).State.EntityFactory.EntityData.EntityType;
		}

		public ObjectPath GetPath(Type type)
		{
			// The alias defaults to the type's simple name.
			return GetPath(type, type.Name);
		}

		/// <summary>
		/// The lock is reentrant, so a nested call on the same thread reaches the else branch.
		/// There it returns null when a root domain exists and throws otherwise. The normal path
		/// searches this domain first, then the root.
		/// </summary>
		public ObjectPath GetPath(Type type, string alias)
		{
			lock(this)
			{
				if (!inGetPath)
				{
					inGetPath = true;
					try
					{
						Build();

						EntityData entityData = EntityInfos[type];

						if (entityData == null)
						{
							if (RootDomain == null)
								throw new Exception("entity info not found for type " + type.FullName);
							entityData = RootDomain.EntityInfos[type];

							if (entityData == null)
								throw new Exception("entity info not found for type " + type.FullName);
						}

						return entityData.GetPath(alias);
					}
					finally 
					{
						inGetPath = false;
					}
				}
				else
				{
					if (RootDomain == null)
						throw new Exception("entity info not found for type " + type.FullName);

					return null;
				}

			}
		}

		public ObjectPath GetPath(string name)
		{
			return GetPath(name, name);
		}

		/// <summary>
		/// Same as the Type overload, but it looks entity data up by name.
		/// </summary>
		public ObjectPath GetPath(string name, string alias)
		{
			lock(this)
			{
				if (!inGetPath)
				{
					inGetPath = true;
					try
					{
						Build();

						EntityData entityData = EntityInfos[name];

						if (entityData == null)
						{
							if (RootDomain == null)
								throw new Exception("entity info not found for type " + name);

							entityData = RootDomain.EntityInfos[name];

							if (entityData == null)
								throw new Exception("entity info not found for type " + name);
						}

						return entityData.GetPath(alias);
					}
					finally
					{
						inGetPath = false;
					}
				}
				else
				{
					if (RootDomain == null)
						throw new Exception("entity info not found for type " + name);

					return null;
				}
			}
		}

		public ObjectQuery ParseQuery(string text)
		{
			Build();
			return new ObjectQuery(this, text);
		}

		public ObjectPath ParsePath(string text)
		{
			Build();
			return ObjectPath.Parse(this, text);
		}
	}
}
