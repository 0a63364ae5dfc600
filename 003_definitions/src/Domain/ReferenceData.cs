namespace Mivirio.Object.Domain
{
	using System;
	using System.Collections;
	using System.Xml;
	using Query;

	public class ReferenceData
	{
		public ReferenceData(ObjectDomain domain, string role, XmlNode metadata, XmlNamespaceManager nsmgr)
		{
			this.domain = domain;
			this.isMandatory = metadata.SelectSingleNode("typing:reference[@mandatory='true']", nsmgr) != null;
			this.isFragmentRole = metadata.SelectSingleNode("typing:reference[@fragment='true']", nsmgr) != null;
			this.role = role;

			XmlNode xmlOneToOne = metadata.SelectSingleNode("typing:reference/@oneToOne", nsmgr);
			oneToOne = (xmlOneToOne == null) ? true : System.Boolean.Parse(xmlOneToOne.Value);
		}

		private ObjectDomain domain;

		private bool isMandatory;

		public bool IsMandatory
		{
			get
			{
				return isMandatory;
			}
		}

		private bool isFragmentRole;

		public bool IsFragmentRole
		{
			get
			{
				return isFragmentRole;
			}
		}

		private string role;
		public string Role
		{
			get
			{
				return role;
			}
		}
                
        IDictionary extendedProperties = new Hashtable();

		private bool oneToOne;

		public bool OneToOne
		{
			get
			{
				return oneToOne;
			}
		}

		public bool ManyToOne
		{
			get
			{
				return !oneToOne;
			}
		}

		public IDictionary ExtendedProperties
		{
			get
			{
				if (extendedProperties == null)
					extendedProperties = new Hashtable();

				return extendedProperties;
			}
		}
	}
}
