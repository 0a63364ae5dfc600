/*
 * Describes one entity type of an object domain from its XML metadata: its abstract flag, class
 * id, parent type and optional polymorphism manager. The metadata constructor looks up the parent
 * in the domain's EntityInfos and registers itself as that parent's child, which the parent
 * accepts only if it has a polymorphism manager. Property and reference descriptions, services,
 * extended properties and oid data are attached after construction. The polymorphism manager maps
 * an oid to the entity data of the concrete subtype.
 */
namespace Mivirio.Object.Domain
{
	using System;
	using System.Xml;
	using System.Xml.XPath;
	using System.Reflection;
	using System.Collections;

	public class EntityData
	{
		private string classId;

		public string ClassId
		{
			get
			{
				return this.classId;
			}
		}

		private bool isAbstract;

		public bool IsAbstract
		{
			get
			{
				return this.isAbstract;
			}

		}

		private IPolymorphismManager polymorphismManager;

		public IPolymorphismManager PolymorphismManager
		{
			get
			{
				return polymorphismManager;
			}
		}

		/// <summary>
		/// Services are keyed by Type; GetService returns null for an unregistered type because a
		/// Hashtable yields null for absent keys.
		/// </summary>
		IDictionary services = new Hashtable();
		protected IList children = new ArrayList();

		IDictionary extendedProperties = null;

		public EntityData(ObjectDomain domain, Type entityType, XmlNode metadata, XmlNamespaceManager nsmgr, Assembly implementationAssembly, bool generate)
		{
			this.propertyInfos = new PropertyDataCollection(this);
			this.referenceInfos = new ReferenceDataCollection(this);

			this.domain = domain;
			this.entityType = entityType;

			// The entity is abstract only when the abstract attribute is exactly 'true'; any other
			// value, or no attribute, leaves it concrete.
			isAbstract = metadata.SelectSingleNode("typing:entity[@abstract='true']", nsmgr) != null;

			XmlNode xmlClassId = metadata.SelectSingleNode("typing:entity/@classId", nsmgr);
			// A missing classId attribute gives an empty class id.
			classId = (xmlClassId == null) ? "" : xmlClassId.Value;

			Type parentType;
			// With generate set, the parent is found inside the implementation assembly by its
			// bare type name; otherwise Type.GetType loads it by its full, possibly
			// assembly-qualified, name.
			if (generate)
				parentType = GetParentType(metadata, nsmgr, implementationAssembly);
			else
				parentType = GetParentType(metadata, nsmgr);

			if (parentType != null)
			{
				// The parent's EntityData must already be registered in the domain, so parents
				// must be built before their children.
				parentData = domain.EntityInfos[parentType];
				if (parentData == null)
					throw new Exception("factory not found for type " + parentType.Name);

				parentData.RegisterChild(this);
			}

			XmlNode keyManagerNode;
			keyManagerNode = metadata.SelectSingleNode("typing:entity/@keyManager", nsmgr);
			
			if (keyManagerNode == null)
				polymorphismManager = null;
			else
			{
				// Type.GetType with true throws if the named type cannot be loaded; the manager is
				// then built through its public parameterless constructor.
				Type keyManagerType = Type.GetType(keyManagerNode.Value, true);
				polymorphismManager = (IPolymorphismManager) keyManagerType.GetConstructor(new Type[] {}).Invoke(null);
			}
		}

		private static Type GetParentType(XmlNode metadata, XmlNamespaceManager nsmgr)
		{
			XmlNode parentNode = metadata.SelectSingleNode("typing:entity/@parent", nsmgr);
			if (parentNode == null)
				return null;

			string xname = parentNode.Value;
			Type parentType = Type.GetType(xname, true);
			return parentType;
		}

		private static Type GetParentType(XmlNode metadata, XmlNamespaceManager nsmgr, Assembly assembly)
		{
			XmlNode parentNode = metadata.SelectSingleNode("typing:entity/@parent", nsmgr);
			if (parentNode == null)
				return null;

			// Only the part before the first comma is kept, so 'Ns.Order, Lib' becomes 'Ns.Order',
			// because Assembly.GetType takes a type name without an assembly.
			string xname = parentNode.Value.Split(',')[0];
			Type parentType = assembly.GetType(xname, true);
			return parentType;
		}

		/// <summary>
		/// Leaves domain, type and parent unset; only the property and reference collections are
		/// created.
		/// </summary>
		public EntityData()
		{
			this.propertyInfos = new PropertyDataCollection(this);
			this.referenceInfos = new ReferenceDataCollection(this);
		}


		private EntityData parentData;

		public EntityData ParentData
		{
			get
			{
				return parentData;
			}
		}

		public EntityData GetActualEntityData(string oid)
		{
			return GetActualEntityData(oid, true);
		}

		public EntityData GetActualEntityData(string oid, bool throwIfNotFound)
		{
			// Without a polymorphism manager there are no subtypes to pick from, so the entity is
			// its own actual data.
			if (PolymorphismManager == null)
				return this;
			return PolymorphismManager.GetActualEntityData(oid, throwIfNotFound);
		}

		private Domain.ObjectDomain domain;

		public Domain.ObjectDomain Domain
		{
			get
			{
				return domain;
			}
		}

		private IOidData oidData;

		public virtual IOidData OidData
		{
			get
			{
				return oidData;
			}
			set
			{
				// The oid data can be set only once; a second assignment throws, even with the
				// same value.
				if (oidData != null)
					throw new Exception("cannot change OidFactory");

				oidData = value;
			}
		}

		private PropertyDataCollection propertyInfos;

		public PropertyDataCollection PropertyInfos
		{
			get
			{
				return propertyInfos;
			}
		}

		private ReferenceDataCollection referenceInfos;

		public ReferenceDataCollection ReferenceInfos
		{
			get
			{
				return referenceInfos;
			}
		}

		

		public virtual void RegisterPropertyData(string name, PropertyData propertyData)
		{
			propertyInfos.Add(name, propertyData);
		}

		public virtual void RegisterReferenceData(string role, ReferenceData referenceData)
		{
			referenceInfos.Add(role, referenceData);
		}

		private System.Type entityType;

		public virtual Type EntityType
		{
			get
			{
				return this.entityType;
			}
		}
        
		
		public Query.ObjectPath GetPath(string alias)
		{
			return new Query.ScanPath(this, alias);
		}

		public object GetService(Type type)
		{
			return services[type];
		}
		
		public void RegisterService(Type type, object service)
		{
			services[type] = service;
		}

		public void RegisterChild(EntityData entityData)
		{
			if (PolymorphismManager == null)
				throw new Exception("attribute @KeyManager not found for type " + EntityType.Name);
			
			children.Add(entityData);
		}

		public EntityData FindChild(string name)
		{
			foreach(EntityData child in children)
			{
				// Names are compared case-insensitively through ToLower. The search is
				// depth-first: a child is tested, then its descendants, then the next sibling.
				if (child.EntityType.Name.ToLower() == name.ToLower())
					return child;

				EntityData entityData = child.FindChild(name);
				if (entityData != null)
					return entityData;
			}
			return null;
		}

		public IList ChildrenInfo
		{
			get
			{
				return children;
			}
		}

		public IDictionary ExtendedProperties
		{
			get
			{
				// The table is created on first access.
				if (extendedProperties == null)
					extendedProperties = new Hashtable();
				
				return extendedProperties;
			}
		}

		public event UpdateEventHandler Update;

		public void RaiseUpdateEvent(object transaction)
		{
			if (Update != null)
				Update(this, new UpdateEventArgs(transaction));
		}
	}

	public class UpdateEventArgs : EventArgs
	{
		public UpdateEventArgs(object transaction)
		{
			this.transaction = transaction;
		}

		object transaction;
		public object Transaction
		{
			get
			{
				return transaction;
			}
		}
	}
}
