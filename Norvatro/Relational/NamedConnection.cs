namespace Norvatro.Relational
{
	using System;
	using Mivirio.Data;
	using System.Runtime.Serialization;
	using System.Threading;

	/// <summary>
	/// Connexion nommée vers une source de données.
	/// </summary>
	[Serializable()]
	public class NamedConnection : ISerializable
	{

		public NamedConnection()
		{
		}

		/// <summary>
		/// Sets the fields directly, so NameChanged and ConnectionStringChanged are not raised.
		/// </summary>
		public NamedConnection(string connectionString, string name, Type dataSourceBuilderType)
		{
			this.connectionString = connectionString;
			this.name = name;
			this.dataSourceBuilderType = dataSourceBuilderType;
		}

		protected NamedConnection (SerializationInfo info, StreamingContext context) 
		{
			// Entries are matched by name and unknown names are ignored. A missing entry leaves
			// its field null. Type.GetType returns null when the type cannot be resolved.
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while(enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "connectionString":
						connectionString = Convert.ToString(entry.Value, Thread.CurrentThread.CurrentCulture);
						break;
					case "name":
						name = Convert.ToString(entry.Value, Thread.CurrentThread.CurrentCulture);
						break;
					case "dataSourceBuilderType":
						string typeAssemblyQualifiedName = Convert.ToString(entry.Value, Thread.CurrentThread.CurrentCulture);
						dataSourceBuilderType = Type.GetType(typeAssemblyQualifiedName);
						break;
				}
			}
		}

		#region Propriétés
		/// <summary>
		/// DataSourceBuilder utilisé, si non configuré, sera fabriqué à partir de DataSourceBuilderType et ConnectionString
		/// </summary>
		public IDataSourceBuilder DataSourceBuilder
		{
			get
			{
				// A new builder is made when none is held or its Builder is null or disposed. It
				// is built from the current DataSourceBuilderType and ConnectionString, so the
				// type must be set.
				if (dataSourceBuilder == null || dataSourceBuilder.Builder == null || dataSourceBuilder.Builder.IsDisposed == true)
				{
					dataSourceBuilder = (IDataSourceBuilder)Activator.CreateInstance(DataSourceBuilderType, new object[] { ConnectionString });
				}

				return dataSourceBuilder;
			}
			// Assigning a builder overwrites ConnectionString with its data source's string, which
			// may raise ConnectionStringChanged.
			set { dataSourceBuilder = value; UpdateConnectionStringFromDataSource(); }
		}

		/// <summary>
		/// Type de DataSourceBuilder à fabriquer si on a pas le DataSourceBuilder directement, utilisé par le désérialiseur
		/// </summary>
		public Type DataSourceBuilderType
		{
			get { return dataSourceBuilderType; }
			set { dataSourceBuilderType = value; }
		}

		/// <summary>
		/// Nom de la connection, utilisé pour le bindings à des services etc...
		/// </summary>
		public string Name
		{
			get { return name; }
			set
			{
				// The event fires only on an actual change, so assigning the same value is silent.
				if (name != value)
				{
					name = value;

					OnNameChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler NameChanged;
		protected virtual void OnNameChanged(EventArgs e) { if (NameChanged != null) NameChanged(this, e); }

		/// <summary>
		/// ChaineConnection forme XML utilisé uniquement deuxième choix par le Deserialiseur si il manque de propriétés, DataSourceBuilder le plus détérminant...
		/// </summary>
		public string ConnectionString
		{
			get { return connectionString; }
			set
			{
				if (connectionString != value)
				{
					connectionString = value;

					OnConnectionStringChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler ConnectionStringChanged;
		protected virtual void OnConnectionStringChanged(EventArgs e) { if (ConnectionStringChanged != null) ConnectionStringChanged(this, e); }

		#endregion

		#region Methods

		/// <summary>
		/// Update la ChaineConnection en fonction du DataSource du DataSourceBuilder configuré
		/// </summary>
		public void UpdateConnectionStringFromDataSource()
		{
			ConnectionString = DataSourceBuilder.DataSource.ConnectionString;
		}

		#endregion

		#region ISerializable Members

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{ 
			info.AddValue("connectionString", connectionString);
			info.AddValue("name", name);

			// DataSourceBuilderType must be set before serializing.
			string typeAssemblyQualifiedName = DataSourceBuilderType.AssemblyQualifiedName;
			string[] splitted = typeAssemblyQualifiedName.Split(',');
			string typeKeyName = string.Join(",", splitted, 0, 2);
			info.AddValue("dataSourceBuilderType", typeKeyName);
		}

		#endregion

		private IDataSourceBuilder dataSourceBuilder;
		private Type dataSourceBuilderType;
		private string name;
		private string connectionString;
    }
}
