using System;
using System.Web;
using System.Data.SqlClient;
using System.Collections;
using Mivirio.Object;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Relational;
using Mivirio.Relational.SqlDriver;
using Mivirio.Data.SqlClient;


namespace Norvatro
{
	/// <summary>
	/// Classe qui créée les RelationalObjectSource
	/// </summary>
	public class RemoteSourceProvider : Mivirio.Object.Disconnected.RemoteSourceProvider
	{
		// Constructeur
		public RemoteSourceProvider(INorvatroContextStorage storage, string rootDomain)
		{
			this.storage = storage;
			this.rootDomain = rootDomain;
			// Holds a single remote source. GetEnumerator attaches the shared object source to it
			// on first use.
			remoteSource = new RemoteSource[1] {new RemoteSource(null)};
		}

        /// <summary>
        /// Propriété
        /// </summary>
		public RelationalObjectSource ObjectSource
		{
			get
			{
				// Built once per provider from the builder type and connection string the storage
				// holds at that moment. Later changes to the storage are not picked up.
				if(objectSource == null)
				{
                    Norvatro.Relational.NamedConnection connection = new Norvatro.Relational.NamedConnection(); 
                    connection.DataSourceBuilderType = storage.DataSourceBuilderType;
                    connection.ConnectionString = storage.ConnectionString;

					objectSource = new RelationalObjectSource();
                    objectSource.RelationalSource = connection.DataSourceBuilder.CreateRelationalSource();
					objectSource.RootDomain = rootDomain;
				}

				return objectSource;
			}
		}
		/// <summary>
		/// Cette méthode retourne une instance de RelationalObjectSource selon le domaine indiqué
		/// </summary>
		/// <param name="domain">Domaine concerné</param>
		/// <returns>La source d'objets relationnelle</returns>
		public override IObjectSource FindForDomain(string domain)
		{
			// Every domain name maps to the same source.
			return ObjectSource;
		}

        /// <summary>
        /// Enumerateur
        /// </summary>
		public override System.Collections.IEnumerator GetEnumerator()
		{
			//
			// Create ro object source as needed
			//
			if(remoteSource[0].ObjectSource == null)
			{
				// Enumeration always yields this one entry, sharing the source returned by
				// FindForDomain.
				remoteSource[0].ObjectSource = ObjectSource;
			}

			return remoteSource.GetEnumerator();
		}

		private string rootDomain;
		private INorvatroContextStorage storage;
		private RelationalObjectSource objectSource;
		private RemoteSource[] remoteSource;
	}
}
