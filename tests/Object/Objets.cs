using System;
using System.Collections;
using Backend.Tests.Apps4;
using Mivirio.Data.Odbc;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;
using Mivirio.Object.Relational;
using Mivirio.Relational;
using Mivirio.Relational.SqlDriver;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les domaines de test (leurs cartes XML dans ce dossier, leurs tables dans Objet.sql), construits une fois sous un
    /// même domaine racine, ObjetRacine : ObjetLivres (classes de ObjetClasses.cs), ObjetGenere et ObjetCles (classes
    /// générées).
    /// </summary>
    internal static class Objets
    {
        /// <summary>
        /// All four fields stay null until the first Preparer call. A null _Racine is the only sign
        /// that the domains are not built yet.
        /// </summary>
        private static ObjectDomain _Racine;
        private static ObjectDomain _Livres;
        private static ObjectDomain _Genere;
        private static ObjectDomain _Cles;

        /// <summary>
        /// Le type des OID des GuidKeyFactory, lu dans UTILISATEUR de la base privée.
        /// </summary>
        public static void InitialiserOid()
        {
            CUtilTypeOID.Initialiser(new OdbcDataSourceBuilder(Donnees.ConnectionString));
        }

        /// <summary>Construit les domaines la première fois et remet le nom de la racine s'il a été effacé.</summary>
        private static ObjectDomain Preparer()
        {
            if (_Racine == null)
            {
                // The OID type is initialised before the first domain is created.
                InitialiserOid();
                _Racine = new ObjectDomain(null);
                _Racine.MapFileName = "Backend.Tests#ObjetRacine.xml";
                // The root has no parent and is its own RootDomain.
                _Racine.RootDomain = _Racine;
                _Livres = Domaine("ObjetLivres", "Backend.Tests");
                // A null assembly name gives the generated mode, unlike ObjetLivres, which uses
                // the classes of this assembly.
                _Genere = Domaine("ObjetGenere", null);
                _Cles = Domaine("ObjetCles", null);
            }
            // Les sous-requêtes retrouvent leur domaine par le nom de la racine.
            if (ObjectDomain.Get("ObjetRacine") != _Racine)
            {
                // The name goes through null before it is set again, so the assignment never
                // repeats a value the root may still hold.
                _Racine.Name = null;
                _Racine.Name = "ObjetRacine";
            }
            return _Racine;
        }

        private static ObjectDomain Domaine(string pNom, string pAssembly)
        {
            ObjectDomain domaine = new ObjectDomain(_Racine);
            domaine.AssemblyName = pAssembly;
            domaine.MapFileName = "Backend.Tests#" + pNom + ".xml";
            // The root lists each sub-domain in its References, in creation order: Livres, Genere,
            // Cles.
            _Racine.References.Add(domaine);
            return domaine;
        }

        /// <summary>Auteurs, livres et thèmes (mode non généré : classes de ce dossier).</summary>
        public static ObjectDomain Livres
        {
            get { Preparer(); return _Livres; }
        }

        /// <summary>Clients et commandes (mode généré, avec une entité abstraite et deux sous-types).</summary>
        public static ObjectDomain Genere
        {
            get { Preparer(); return _Genere; }
        }

        /// <summary>Véhicules (clés smart) et formes (clés données ou auto-incrémentées), en mode généré.</summary>
        public static ObjectDomain Cles
        {
            get { Preparer(); return _Cles; }
        }

        public static EntityData Entite(string pNom)
        {
            // Looks the entity up by name in the root, so any of the three sub-domains can answer.
            return Preparer().EntityInfos[pNom];
        }

        public static RelationalQuery Relationnelle(string pOql)
        {
            // Every test translates with the Remote2 strategy.
            return RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, Preparer().ParseQuery(pOql));
        }

        /// <summary>Les commandes SQL MariaDB (MySqlDriver) de la requête objet, séparées par " | ".</summary>
        public static string MySql(string pOql)
        {
            return string.Join(" | ", new MySqlDriver().SelectCommand(Relationnelle(pOql)));
        }

        /// <summary>
        /// The Transact-SQL commands, joined with " | " like MySql.
        /// </summary>
        public static string TransactSql(string pOql)
        {
            return string.Join(" | ", new TransactSqlDriver().SelectCommand(Relationnelle(pOql)));
        }

        /// <summary>Les clés de la table des corrélations d'un chemin, triées.</summary>
        public static string Correlations(ObjectPath pChemin)
        {
            // Copies the keys into an ArrayList because the Keys collection cannot be sorted in
            // place.
            ArrayList noms = new ArrayList(pChemin.Correlations.Keys);
            // Sorting ignores case, so the result does not depend on the dictionary's enumeration
            // order.
            noms.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(",", (string[])noms.ToArray(typeof(string)));
        }
    }
}
