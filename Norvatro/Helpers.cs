namespace Norvatro
{
	using System;
	using System.Data.SqlClient;
	using System.Data;
	using Mivirio.Object;
	using Mivirio.Object.Domain;
	using Mivirio.Object.Query;
	using Mivirio.Object.Entity;
	using Mivirio.Data.SqlClient;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Classe contenant des méthodes statiques permettant d'effectuer des traitements courants à chacun des objet
	/// </summary>
	public class Helpers
	{
        /// <summary>
        /// Source de données construite à partir du stockage du contexte courant
        /// </summary>
        public static Mivirio.Data.IDataSource DataSource
        {
            get
            {
                // A new connection is built on every read from the values set by
                // ObjectContext.Initialize, so ContextStorage must be initialised first.
                Norvatro.Relational.NamedConnection connection = new Norvatro.Relational.NamedConnection();
                connection.DataSourceBuilderType = ObjectContext.ContextStorage.DataSourceBuilderType;
                connection.ConnectionString = ObjectContext.ContextStorage.ConnectionString;

                return connection.DataSourceBuilder.DataSource;
            }
        }

        #region Convert To...

        /// <summary>
        /// Réfère un objet contenu dan une autre base dans la database courante
        /// </summary>
        /// <param name="entity">Objet à convertir</param>
        /// <returns>L'objet convertit/référé</returns>
        /// <remarks>Activer le preload</remarks>
        public static object ConvertToCurrentContext(object entity)
        {
			// Preload is on by default, so the lookup may reach the database.
			return ConvertToCurrentContext(entity, true);
        }

        /// <summary>
        /// Réfère un objet contenu dan une autre base dans la database courante
        /// </summary>
        /// <param name="entity">Objet à convertir</param>
        /// <returns>L'objet convertit/référé</returns>
        public static T ConvertToCurrentContext<T>(T entity)
        {
			return ConvertToCurrentContext<T>(entity, true);
        }

        /// <summary>
        /// Réfère un objet contenu dan une autre base dans la database courante
        /// </summary>
        /// <param name="entity">Objet à convertir</param>
        /// <param name="preload">Activer le preload ou non</param>
        /// <returns>L'objet convertit/référé</returns>
        public static T ConvertToCurrentContext<T>(T entity, bool preload)
        {
			return ConvertToGivenContext<T>(entity, ObjectContext.Current, preload);
        }

        /// <summary>
        /// Réfère un objet contenu dan une autre base dans la database courante
        /// </summary>
        /// <param name="entity">Objet à convertir</param>
        /// <param name="preload">Activer le preload ou non</param>
        /// <returns>L'objet convertit/référé</returns>
        public static object ConvertToCurrentContext(object entity, bool preload)
        {
			return ConvertToGivenContext(entity, ObjectContext.Current, preload);
        }

        /// <summary>
        /// Renvoi le type de l'entité donnée en argument
        /// </summary>
        /// <param name="entity">L'entité à interroger</param>
        /// <returns>Renvoi le type de l'item</returns>
		public static System.Type GetType(object entity)
		{
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            // Throws InvalidCastException when the object is not an IEntity.
            return ((IEntity) entity).State.EntityFactory.EntityData.EntityType;
		}

        /// <summary>
        /// Converti l'item donnée en argument 
        /// </summary>
        /// <param name="entity">L'item a convertir</param>
        /// <param name="context">Le context dans lequel amener l'item pour la conversion</param>
        /// <param name="preload">Activer le preload ou non</param>
        /// <returns>L'item converti ou null</returns>
        /// <remarks>Première fonction de conversion vers un context quelconque</remarks>
		public static T ConvertToGivenContext<T>(T entity, ObjectContext context, bool preload)
		{
            if (entity == null)
            {
                return default(T);
            }

			T result;

            // Preloading switches the target context to connected so that Find may query the
            // database. The previous Disconnected value is restored in finally, even when Find
            // throws.
            if (preload == true)
            {
				bool disconnected = context.Disconnected;

				context.Disconnected = false;

				try
				{
					// The entity's string form is used as its OID. Find<T> returns default when
					// the OID's type is not T or a subtype.
					result = context.Find<T>(entity.ToString());
				}
				finally
				{
					context.Disconnected = disconnected;
				}
            }
            else
            {
                // Without preload, only the target context's local storage is searched.
                return context.LocalStorage.Find<T>(entity.ToString());
            }

			return result;
		}

        /// <summary>
        /// Converti l'item donnée en argument 
        /// </summary>
        /// <param name="entity">L'item a convertir</param>
        /// <param name="context">Le context dans lequel amener l'item pour la conversion</param>
        /// <param name="preload">Activer le preload ou non</param>
        /// <returns>Retourne l'item converti ou null</returns>
        /// <remarks>Première fonction de conversion vers un context quelconque</remarks>
		public static object ConvertToGivenContext(object entity, ObjectContext context, bool preload)
		{
            if (entity == null)
            {
                return null;
            }

			object result;

            if (preload == true)
            {
				bool disconnected = context.Disconnected;

				context.Disconnected = false;

				try
				{
					// Unlike the generic overload, the type comes from the entity's own factory
					// data rather than from the OID.
					result = context.Find(GetType(entity), entity.ToString());
				}
				finally
				{
					context.Disconnected = disconnected;
				}
            }
            else
            {
                return context.LocalStorage.Find(GetType(entity), entity.ToString());
            }

			return result;
		}

        public static System.Type GetTypeFromOid(object oid)
        {
            // Returns null when no registered entity matches the OID.
            string strOid = oid.ToString();

            EntityData entityData = ObjectDomain.Current.EntityInfos.FindByOID(strOid);
            if (entityData == null)
                return null;
            else
                return entityData.EntityType;
        }

        /// <summary>
        /// Converti l'item donnée en argument 
        /// </summary>
        /// <param name="entity">L'item a convertir</param>
        /// <param name="context">Le context dans lequel amener l'item pour la conversion</param>
        /// <returns>L'item convertit ou null</returns>
        public static object ConvertToGivenContext(object entity, ObjectContext context)
        {
			return ConvertToGivenContext(entity, context, true);
        }

        /// <summary>
        /// Renvoi le status de l'item
        /// </summary>
        /// <param name="entity">Item à interroger</param>
        /// <returns>Le status de l'item renvoyé ou EntityStatus.Null</returns>
        public static EntityStatus GetEntityState(object entity)
        {
            IEntity entityBase = entity as IEntity;
            if (entityBase == null)
            {
                return EntityStatus.Null;
            }

            return entityBase.State.Status;
        }
        #endregion

        #region Conversions des chaines

        /// <summary>
        /// Esc lapeau pour les chaines
        /// </summary>
        public static string EscapeString(string stringToEscape)
        {
            // Quotes are doubled: O'Neil becomes O''Neil, and UnEscapeString turns it back.
            string s = stringToEscape.Replace("'", "''");
            s = s.Replace("\"", "\"\"");
            return s;
        }

        /// <summary>
        /// Enlève l'esc lapeau pour les chaines
        /// </summary>
        public static string UnEscapeString(string stringToUnescape)
        {
            string s = stringToUnescape.Replace("''", "'");
            s = s.Replace("\"\"", "\"");
            return s;
        }

        #endregion

		#region Conversion des clés et des OID

        /// <summary>
        /// Retourne la chaine Oid correspondant à la cle Norvatro indiquée
        /// </summary>
        /// <param name="type">Type de Norvatro</param>
        /// <param name="cle">Clé Norvatro</param>
        /// <returns>Chaine Oid</returns>
        public static string CreateOIDFromCle(System.Type type, long cle)
        {
            EntityData entityData = ObjectDomain.Current.EntityInfos[type];

            // The OID factory must be a GuidKeyFactory. Any other factory makes this cast throw
            // InvalidCastException.
            Mivirio.Object.Entity.IOidFactory	oidFactory		= (Mivirio.Object.Entity.IOidFactory)(entityData.OidData.GetService(typeof(Mivirio.Object.Entity.IOidFactory)));
            Mivirio.Object.Relational.GuidKeyFactory	keyFactory	= (Mivirio.Object.Relational.GuidKeyFactory)oidFactory;

            return keyFactory.CreateKeyFromCle(cle);
        }

        /// <summary>
        /// Assigne un Oid à une instance d'entité
        /// </summary>
        /// <param name="entity">Entité</param>
        /// <param name="id">Chaine contenan l'identifiant</param>
        public static void AssignOIDToEntity(object entity, string id)
        {
            Mivirio.Object.Entity.IEntity	entityBase	= (Mivirio.Object.Entity.IEntity)entity;

            EntityData			entityData		= ObjectDomain.Current.EntityInfos[Helpers.GetType(entity)];
            Mivirio.Object.Entity.IOidFactory	oidFactory		= (Mivirio.Object.Entity.IOidFactory)(entityData.OidData.GetService(typeof(Mivirio.Object.Entity.IOidFactory)));
            // The OID is written straight into the primary key column of the entity state, using
            // the same GuidKeyFactory cast as above.
            Mivirio.Object.Relational.GuidKeyFactory	keyFactory		= (Mivirio.Object.Relational.GuidKeyFactory)oidFactory;

            ((Mivirio.Object.Relational.IRelationalEntityState)entityBase.State)[keyFactory.PrimaryKey] = id;
        }

        /// <summary>
        /// Crée une instance d'entité pour la clé indiquée
        /// </summary>
        /// <param name="type">Type d'entité</param>
        /// <param name="cle">Clé de l'entité à charger</param>
        /// <returns>L'entité chargée</returns>
        public static object CreateEntityFromCle(System.Type type, long cle)
        {
            // The entity is created in the current context's local storage only and then given the
            // OID built from the key. Nothing is read from the database.
            object entity = ObjectContext.Current.LocalStorage.Create(type);
            string id = Helpers.CreateOIDFromCle(type, cle);

            Helpers.AssignOIDToEntity(entity, id);

            return entity;
        }

		/// <summary>
		/// Retourne la clé Norvatro correspondante à l'oid indiqué pour le type indiqué
		/// </summary>
		/// <param name="type">Type d'entité</param>
		/// <param name="entity">Objet</param>
		/// <returns>La clé Norvatro correspondante à l'oid</returns>
        public static long GetCleFromOID(System.Type type, object entity)
        {
			EntityData			entityData		= ObjectDomain.Current.EntityInfos[type];
			Mivirio.Object.Entity.IOidFactory	oidFactory		= (Mivirio.Object.Entity.IOidFactory)(entityData.OidData.GetService(typeof(Mivirio.Object.Entity.IOidFactory)));
			Mivirio.Object.Relational.GuidKeyFactory	keyFactory		= (Mivirio.Object.Relational.GuidKeyFactory)oidFactory;

			return keyFactory.GetCleFromOID(Convert.ToString(entity));
        }

		#endregion

        #region Global Services

        /// <summary>
        /// Supprime les diacritiques dans un bloc de texte
        /// </summary>
        /// <param name="stIn">Le texte dont il faut retirer les accents</param>
        /// <returns>Retourne le texte dont les accents ont été supprimés</returns>
        public static string RemoveDiacritics(string stIn)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, and
            // dropping the marks turns "é" into "e". Letters with no decomposition, such as "ø",
            // are kept.
            string stFormD = stIn.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder res = new System.Text.StringBuilder();
            foreach (char c in stFormD)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    res.Append(c);
            return res.ToString();
        }

        /// <summary>
        /// Met la première lettre en majuscule dans un bloc de texte
        /// </summary>
        /// <param name="stIn">Texte devant subir le traitement</param>
        /// <returns>Retourne le bloc de texte entier avec la première lettre de chaque mot en majuscule</returns>
        public static string UppercaseFirstLetterInWords(string stIn)
        {
            //Pattern
            string pattern = @"[A-Za-záàäãâåéèëêíìïîóòöõôøúùüûýÿç]*";
            // The pattern also matches empty strings between words; those matches come back
            // unchanged. Example: "jean-PIERRE dupont" becomes "Jean-Pierre Dupont".
            return Regex.Replace(stIn, pattern, replaceUppercaseFirstLetterInWords, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        private static string replaceUppercaseFirstLetterInWords(Match match)
        {
            // The rest of each word is lower-cased with the current culture, so "MCDONALD" becomes
            // "Mcdonald".
            char[] chars = match.Value.ToLower().ToCharArray();
            if (chars.Length == 0)
            {
                return match.Value;
            }

            chars[0] = Char.ToUpper(chars[0]);
            return new string(chars);
        }

		#endregion

        /// <summary>
        /// Tente de retrouver l'entity avec l'oid indiqué si il existe, sinon retourne un nouvel objet.
        /// </summary>
        /// <param name="oid">Oid de l'entité sous forme de chaîne de caratères</param>
        public static T FindOrCreate<T>(string oid)
        {
            System.Type type = typeof(T);
            EntityData entityData = ObjectDomain.Current.EntityInfos[type];

            // Stops with an exception when no entity info is registered for T, before any lookup
            // is made.
            if (entityData == null)
            {
                throw new Exception("entity info not found for type " + type.Name);
            }

			// A null or empty oid makes Find return default, so a new entity is then created with
			// that oid.
			T entity = ObjectContext.Current.Find<T>(oid);

			if (entity == null)
            {
				// The new entity exists only in local storage with the requested OID; it is not
				// saved here.
				entity = ObjectContext.Current.LocalStorage.Create<T>();
                AssignOIDToEntity(entity, oid);
            }

            return entity;
        }
    }
}
