using System.Xml;
using Backend.Tests.Apps4;
using Mivirio.Data.Odbc;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Relational;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// Le domaine « ObjetRelationnel » (ObjetRelationnel.xml), sa source objet relationnelle sur MariaDB et ses contextes.
    /// </summary>
    internal static class Mappage
    {
        public const string Domaine = "ObjetRelationnel";

        /// <summary>Vide les tables Or* et déclare le domaine (de nouveau s'il a été effacé du registre).</summary>
        public static void Initialiser()
        {
            // Every test starts from empty Or* tables.
            foreach (string table in new[] { "OrClient", "OrCommande", "OrEtiquette", "OrClientEtiquette", "OrClientFavori", "OrVoiture", "OrVelo", "OrCompteur", "OrEdition" })
            {
                Donnees.Scalar("DELETE FROM " + table);
            }
            // The OID type is read before the domain is declared.
            CUtilTypeOID.Initialiser(new OdbcDataSourceBuilder(Donnees.ConnectionString));
            // An existing registration is kept. The domain is built only when the registry no
            // longer holds it.
            if (ObjectDomain.Get(Domaine) == null)
            {
                ObjectDomain domaine = new ObjectDomain(null) { AssemblyName = "Backend.Tests", MapFileName = "Backend.Tests#ObjetRelationnel.xml", Name = Domaine };
                // The domain has no parent and is its own root.
                domaine.RootDomain = domaine;
            }
        }

        /// <summary>OID n de la classe pClasse (suffixe lu par SuffixKeyManager).</summary>
        public static string Oid(int n, string pClasse)
        {
            // n is padded to 9 digits and followed by the class suffix. Oid(1, "201") gives
            // "00000000-0000-0000-0000-000000001201".
            return "00000000-0000-0000-0000-" + n.ToString("D9") + pClasse;
        }

        /// <summary>
        /// Source sur la base ; Option=2 (FOUND_ROWS) fait compter les lignes trouvées par UPDATE, même inchangées (une
        /// entité touchée sans changement n'est pas une violation de concurrence de l'adaptateur).
        /// </summary>
        public static RelationalObjectSource Source(string pConnexion = null)
        {
            // "Option=2;" is appended with no separator, so a given connection string must end
            // with ';'.
            return new RelationalObjectSource
            {
                RelationalSource = new OdbcDataSourceBuilder((pConnexion ?? Donnees.ConnectionString) + "Option=2;").CreateRelationalSource(),
                RootDomain = Domaine
            };
        }

        public static ObjectContext Contexte()
        {
            // Each call gets a new provider and a new local storage, so two contexts never share
            // entities.
            RemoteSourceProvider fournisseur = new RemoteSourceProvider();
            fournisseur.RemoteSources.Add(Source());
            return new ObjectContext(fournisseur) { LocalStorage = new DataSetObjectStorage { RootDomain = Domaine } };
        }
    }

    /// <summary>Rôle inverse en lecture seule : son lecteur vient de la référence d'en face (InitInverseReferenceReader).</summary>
    public class OrInverseEnLecture : InverseReferenceMapping
    {
        /// <summary>
        /// Only forwards to the base constructor.
        /// </summary>
        public OrInverseEnLecture(ReferenceData pReference, XmlNode pMappage) : base(pReference, pMappage) { }
    }
}
