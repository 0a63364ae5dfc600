namespace Norvatro.Application
{
	using System;
	using System.Collections;
	using System.Data.SqlClient;
	using System.Collections.Specialized;
	using Mivirio.Object;
	using Mivirio.Object.Domain;
	using Mivirio.Object.Disconnected;
	using Mivirio.Data.SqlClient;

	/// <summary>
	/// Contexte de l'application
	/// </summary>
	public class ApplicationContextStorage : Norvatro.INorvatroContextStorage
	{
		/// <summary>
		/// Pile des contextes
		/// </summary>
		static private Stack contextStack = new Stack(2);
		/// <summary>
		/// Valeurs persistentes
		/// </summary>
		static private Hashtable persitentValues;

		/// <summary>
		/// Constructeur
		/// </summary>
		public ApplicationContextStorage ()
		{
			// The table is static, so each new instance replaces it and drops the values stored
			// through earlier instances. Keys compare case-insensitively, so "connectionstring"
			// and "ConnectionString" are the same entry.
			persitentValues = CollectionsUtil.CreateCaseInsensitiveHashtable();
		}

		/// <summary>
		/// Pile des contextes
		/// </summary>
		public Stack ContextStack
		{
			get
			{
				// The stack is static, so every instance shares it, and nothing here locks it.
				return contextStack;
			}
		}

		/// <summary>
		/// Valeur persistente pour la clé indiquée
		/// </summary>
		/// <param name="key">Clé</param>
		/// <returns>Valeur persistente</returns>
		public object GetPersistentValues(string key)
		{
			// A missing key returns null, so the typed properties below return null until they are
			// set.
			return persitentValues[key];
		}

		/// <summary>
		/// Supprime une valeur persitente
		/// </summary>
		/// <param name="key">Clé de la valeur à supprimer</param>
		public void RemovePersistentValues(string key)
		{
			// Removing a key that is absent does nothing.
			persitentValues.Remove(key);
		}

		/// <summary>
		/// Assigne une valeur persistente à la clé indiquée
		/// </summary>
		/// <param name="key">Clé</param>
		/// <param name="value">Valeur de type <see cref="object"/></param>
		public void SetPersistentValues(string key, object value)
		{
			// Adds the key or overwrites it. A null key throws.
			persitentValues[key] = value;
		}

		/// <summary>
		/// Prépare le stockage du contexte (aucune action nécessaire)
		/// </summary>
		/// <param name="data">Données du contexte</param>
		public void EnsureContextStorage (object data)
		{
		}

        public Type DataSourceBuilderType
        {
            get
            {
                return (Type)GetPersistentValues("DataSourceBuilderType");
            }
            set
            {
                SetPersistentValues("DataSourceBuilderType", value);
            }
        }

        public string ConnectionString
        {
            get
            {
                return (string)GetPersistentValues("ConnectionString");
            }
            set
            {
                SetPersistentValues("ConnectionString", value);
            }
        }
    }
}
