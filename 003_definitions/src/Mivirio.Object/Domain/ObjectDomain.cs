using System;
using System.ComponentModel;
using System.Configuration;
using System.Collections;
using System.Reflection;
using System.Xml;

using Mivirio.Expression;
using Mivirio.Object.Query;

namespace Mivirio.Object.Domain
{
	public class ObjectDomain : System.ComponentModel.Component
	{
		readonly static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ObjectDomain));

		public ObjectDomain(ObjectDomain onwerDomain)
		{
			entityInfos = new EntityDataCollection(this);
			references = new ObjectDomainCollection();

			this.onwerDomain = onwerDomain;
		}

		ObjectDomain onwerDomain;

		[Browsable(false), ReadOnly(true)]
		public ObjectDomain OnwerDomain{
			get
			{			
				return onwerDomain;
			}
		}		


		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		string name;

		[DefaultValue("")]
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		ObjectDomainCollection references;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor(typeof(Design.ObjectDomainCollectionEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public ObjectDomainCollection References
		{
			get
			{
				return references;
			}
		}



		EntityDataCollection entityInfos;




		public EntityDataCollection EntityInfos
		{
			get
			{
				return entityInfos;
			}
		}

		public EntityData FindEntityData(string name)
		{
			EntityData ed = entityInfos[name];
			if(ed!=null)
				return ed;
			
			foreach(ObjectDomain reference in references)
			{
				ed = reference.FindEntityData(name);
				if(ed!=null)
					return ed;
			}
			return null;
		}


		internal EntityData FindClassDataByOID(string oidAsString)
		{
			return FindClassDataByOID(oidAsString, new ArrayList() );
		}

		internal EntityData FindClassDataByOID(string oidAsString, ArrayList listAlreadyChecked)
		{
			listAlreadyChecked.Add(this);

			EntityData eyed;
			foreach(EntityData ey in entityInfos.factoriesByType.Values)
			{
				eyed = ey.GetActualEntityData(oidAsString, false);
				if(eyed!=null)
					return eyed;

			}

			foreach(ObjectDomain reference in references)
			{
				if(!listAlreadyChecked.Contains(reference))
				{
					EntityData ey = reference.entityInfos.FindByOID(oidAsString, listAlreadyChecked);

					if(ey!=null)
						return ey;
				}
			}


			return null;
		}

		public ObjectPath ParsePath(string path)
		{
			return Parse(path);
		}

		public ObjectPath Parse(string path)
		{
			ObjectPath op = new ObjectPath();
			op.Parse(path, this);
			return op;
		}

		public EntityData FindEntityDataByType(Type entityType)
		{
			EntityData entityData = entityInfos[entityType];

			if( entityData != null )
				return entityData;

			foreach (ObjectDomain reference in references)
			{
				entityData = reference.FindEntityDataByType(entityType);
				if( entityData != null )
					return entityData;
			}

			return null;
		}


		public override string ToString()
		{
			return name;
		}


		static Hashtable domains = new Hashtable();

		public static ObjectDomain Get(String domain)
		{
			if(domain == null)
				return null;

			ObjectDomain bd = (ObjectDomain)domains[domain];
			if(bd!=null)
				return bd;

			object xmlDomains = ConfigurationSettings.GetConfig("objectDomains");

			if(xmlDomains == null)
				throw new Exception(@"<objectDomains> section in file .config was not declared");

			bd = new ObjectDomain(null);
			
			System.Xml.XmlNode xmlDomain = ((System.Xml.XmlNode)xmlDomains).SelectSingleNode(domain);

			if (xmlDomain == null)
			{
				System.Xml.XmlNode node = ((System.Xml.XmlNode)xmlDomains).SelectSingleNode("DefaultDomain");

				domain = node.InnerText;
				bd.Name = node.InnerText;
				xmlDomain = ((System.Xml.XmlNode)xmlDomains).SelectSingleNode(domain);
			}
			else
				bd.Name = domain;

			if (xmlDomain == null)
				throw new Exception("Domain " + domain + " not found");
				

			bd.AssemblyName = xmlDomain.SelectSingleNode("AssemblyName").InnerText;

			bd.MapFileName = xmlDomain.SelectSingleNode("MapFileName").InnerText;
			
			System.Xml.XmlNodeList xmlReferences = xmlDomain.SelectNodes("References/*");

			foreach (System.Xml.XmlNode xmlReference in xmlReferences)
			{
				bd.References.Add(xmlReference.LocalName);
			}

			return bd;

		}


		private string assemblyName;

		public string AssemblyName
		{
			get
			{
				return assemblyName;
			}
			set
			{
				assemblyName = value;
			}
		}

		private string mapFileName;

		public string MapFileName
		{
			get
			{
				return mapFileName;
			}
			set
			{
				mapFileName = value;
			}
		}
	}
}
