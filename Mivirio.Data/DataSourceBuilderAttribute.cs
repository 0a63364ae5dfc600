/*
 * An attribute for data-source builder classes that holds a display name and a description, each
 * either literal text or a resource key. The first read of Name or Description looks the value up
 * once, caches the result and sets a flag so it is not looked up again.
 */
using System;
using System.Resources;

namespace Mivirio.Data
{
	[AttributeUsage(AttributeTargets.Class)]
	public class DataSourceBuilderAttribute : Attribute
	{
		private ResourceManager resources;
		private string m_Name;
		private bool m_NameReplaced;
		private string m_Description;
		private bool m_DescriptionReplaced;
		/// <summary>
		/// The short form looks up keys in the DataSourceBuilder resources, found in this
		/// attribute's namespace and assembly.
		/// </summary>
		public DataSourceBuilderAttribute(string name, string description)
			: this(name, description, typeof(DataSourceBuilderAttribute).Namespace + ".DataSourceBuilder", typeof(DataSourceBuilderAttribute))
		{
		}
		public DataSourceBuilderAttribute(string name, string description, string baseName, Type baseType)
		{
			resources = new ResourceManager(baseName, baseType.Module.Assembly);
			m_Name = name;
			m_Description = description;
			m_NameReplaced = false;
			m_DescriptionReplaced = false;
		}
		public string Name
		{
			get
			{
				if (!m_NameReplaced)
				{
					m_Name = getResourceString(m_Name);
					m_NameReplaced = true;
				}
				return m_Name;
			}
		}
		public string Description
		{
			get
			{
				if (!m_DescriptionReplaced)
				{
					m_Description = getResourceString(m_Description);
					m_DescriptionReplaced = true;
				}
				return m_Description;
			}
		}
		private string getResourceString(string resource)
		{
			string input = resource;

			try
			{
				resource = resources.GetString(resource);
			}
			catch
			{
				// not a resource
			}

			// GetString returns null for a key it lacks, so a value such as "SQL Server" with no
			// matching resource comes back unchanged.
			return (resource != null) ? resource : input;
		}
	}
}
