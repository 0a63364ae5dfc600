using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml;

namespace Norvatro.Acces.Managers.Configuration
{
	/// <summary>
	/// Provides direct acces to a XML File using .Net serialization. Note: this class is not threadsafe.
	/// </summary>
	public class ConfigFile : IDisposable
	{
		#region Member Variables
		Hashtable _configSections=null;
		string path;
		SerializationBinder binder;
		ISurrogateSelector surrogateSelector;
		/// <summary>
		/// Occurs when an exception is thrown in a file operation
		/// </summary>
		public event UnhandledExceptionEventHandler FileException;
		#endregion

		#region instantiating
		/// <summary>
		/// Lazily creates the table on first access; a missing file is written out at once as an
		/// empty ConfigFile root.
		/// </summary>
		private Hashtable configSections
		{
			get
			{
				if (_configSections ==null)
				{
					// Assigned before Save or Load because both read configSections again;
					// assigning later would recurse without end.
					_configSections = new Hashtable();
					if (!File.Exists(path))
						Save();
					else
						Load();
				}
				return _configSections;
			}
		}

		internal ConfigFile(string path, SerializationBinder binder, ISurrogateSelector surrogateSelector)
		{
			this.path = path;
			this.binder = binder;
			this.surrogateSelector = surrogateSelector;
		}
		#endregion

		#region save, load, path
		/// <summary>
		///  Loads the content of the file into the ConfigSectionsHashmap.
		/// </summary>
		public void Load()
		{
			load(path);
		}

		private void load(string xmlDocumentPath)
		{
			// Load the config file
			XmlDocument d = new XmlDocument();
			// With no resolver, DTDs or entities referenced from outside the document are not
			// fetched.
			d.XmlResolver = null;
			try
			{
				d.Load(xmlDocumentPath);

				// Create a serializer
				SoapFormatter serializer = new SoapFormatter();
				// Writes and matches assembly names without version details.
				serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
				serializer.Binder = binder;
				serializer.SurrogateSelector = surrogateSelector;

				// Loop over the ConfigData nodes
				foreach (XmlElement e in d.SelectNodes("ConfigFile/ConfigData"))
				{
					// Each entry is isolated, so one entry that fails to deserialize does not stop
					// the rest from loading.
					try
					{
						// Read the key
						string key = e.GetAttribute("key");

						// Serialize the XML fragment
						MemoryStream stream = new MemoryStream();
						System.IO.StreamWriter writer= new StreamWriter(stream);
						writer.Write(e.InnerXml);
						writer.Flush();
						// Flush must come before the rewind, or the formatter reads an empty
						// stream.
						stream.Seek(0,System.IO.SeekOrigin.Begin);
						object sectionObject = serializer.Deserialize(stream);
						// Writes into the existing table, so keys absent from the file keep their
						// current values; LoadFromBackup merges the same way.
						configSections[key] = sectionObject;
						stream.Close();
					}
					catch{}
				}
			}
			catch(Exception e)
			{
				string s=e.ToString();
				s+="";
			}
		}
		/// <summary>
		/// Saves the ConfigSectionshashmap to the File
		/// </summary>
		public void Save()
		{
			XmlDocument d = new XmlDocument();

			// Setup XmlNodes
			XmlElement root = d.CreateElement("ConfigFile");
			d.AppendChild(root);

			// Generate XML for each sections and put them underneath the root
			foreach (string sectionKey in configSections.Keys)
			{
				try
				{
					// Serialize to memory
					MemoryStream stream = new MemoryStream();
					SoapFormatter serializer = new SoapFormatter();
					serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
					serializer.Binder = binder;
					serializer.SurrogateSelector = surrogateSelector;
					object sectionObject = configSections[sectionKey];
					serializer.Serialize(stream, sectionObject);
					stream.Flush();
					XmlElement element = d.CreateElement("ConfigData");
					element.SetAttribute("key", sectionKey);
					root.AppendChild(element);
					stream.Seek(0,System.IO.SeekOrigin.Begin);
					StreamReader reader = new StreamReader(stream);
					string content = reader.ReadToEnd();
					element.InnerXml = content;
					reader.Close();
					stream.Close();
				}
				catch{}
			}
			// save to file
			try
			{
				// Replaces the whole file; entries that failed to serialize are not written.
				d.Save(path);
			}
			catch (Exception e)
			{
				string s=e.ToString();
				s+="";
			}
		}

		/// <summary>
		/// Saves a Copy of the Config File ( FileName.bak).
		/// </summary>
		public void SaveBackup()
		{
			try
			{
				// Copies the file on disk, not the in-memory table, so unsaved changes are not in
				// the backup; an older .bak is overwritten.
				File.Copy(this.Path,this.Path+".bak",true);
			}
			catch(Exception e)
			{
				string s=e.ToString();
				s+="";
			}
		}
		/// <summary>
		/// Restores the configuration from the backup created by SaveBackup
		/// </summary>
		public void LoadFromBackup()
		{
			if (File.Exists(this.Path+".bak"))
				load(this.Path+".bak");
		}
		/// <summary>
		/// Checks if the backup-File is available
		/// </summary>
		/// <returns>Checks if the backup-File is available</returns>
		public bool IsBackupFileAvailable()
		{
			return File.Exists(this.Path+".bak");
		}
		/// <summary>
		/// Gets or sets the filename of the configuration file
		/// </summary>
		public string Path
		{
			set
			{
				// The already loaded table is kept; nothing is reread from the new path.
				path = value;
			}
			get
			{
				return path;
			}
		}
		#endregion

		/// <summary>
		/// Gets the ConfigSectionsHashmap. Key is the name of the section, Value is the deserialized content
		/// </summary>
		public Hashtable ConfigSections
		{
			get
			{
				return this.configSections;
			}
		}

		/// <summary>
		/// Disposes the ConfigFile object
		/// </summary>
		public void Dispose()
		{
			this.FileException = null;
		}
	}
}
