/*
 * Builds ObjectDomain objects from a configuration section, where each child element names one
 * domain and must contain AssemblyName and MapFileName elements. The element names under
 * References become the domain's reference list. A name for which ObjectDomain.Get already returns
 * a domain is skipped, and Create returns null, so all of its effect lies in the domains it sets
 * up.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Mivirio.Object.Domain
{
	public class ObjectDomainSectionHandler : IConfigurationSectionHandler
	{     
		public ObjectDomainSectionHandler()
		{
		}

		#region IConfigurationSectionHandler Members
		object IConfigurationSectionHandler.Create(object parent, object configContext, XmlNode section)
		{
			foreach (XmlNode nodeDomain in section.SelectNodes("*"))
			{
				if (Domain.ObjectDomain.Get(nodeDomain.LocalName) != null)
					continue;
				Domain.ObjectDomain domain = new Domain.ObjectDomain( null);
				// A domain read from configuration is its own root.
				domain.RootDomain = domain;

				domain.Name = nodeDomain.LocalName;

				XmlNode nodeAssemblyName = nodeDomain.SelectSingleNode("AssemblyName");
				
				if (nodeAssemblyName == null)
					throw new Exception("AssemblyName not found");

				domain.AssemblyName = nodeAssemblyName.InnerText;

				XmlNode nodeMapFileName = nodeDomain.SelectSingleNode("MapFileName");
				
				if (nodeMapFileName == null)
					throw new Exception("MapFileName not found");

				domain.MapFileName = nodeMapFileName.InnerText;
				
				foreach (XmlNode nodeReference in nodeDomain.SelectNodes("References/*"))
				{
					domain.References.Add(nodeReference.LocalName);
				}
			}

			return null;
		}
		#endregion

	}
}
