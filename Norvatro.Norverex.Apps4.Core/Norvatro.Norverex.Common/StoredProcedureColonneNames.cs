/*
 * Names the result-set columns of sales-data stored procedures as shared strings, so row lookups
 * spell each column name in one place. Most fields hold text equal to their own name. Nom, Prenom,
 * Placement and Partenaire hold lower-case text, and LibelleTarif holds a different word entirely.
 * Since the fields are plain public statics, a value assigned anywhere changes every later lookup
 * that uses it.
 */
namespace Norvatro.Norverex.Common
{
	/// <summary>
	/// Summary description for StoredProcedureColonneNames.
	/// </summary>
	public static class StoredProcedureColonneNames
	{
        #region Colonnes données vente
        public static string Nom = "nom";
        public static string Prenom = "prenom";
        public static string Placement = "placement";
        public static string Partenaire = "partenaire";
        public static string Telephone = "Telephone";
        public static string CodeBarre = "CodeBarre";
        public static string compostage = "compostage";
        public static string suppression = "suppression";
        public static string nonvalide = "nonvalide";
        public static string duplicata = "duplicata";
        public static string compostagelocal = "compostagelocal";
        public static string NbreAccesPossibles = "NbreAccesPossibles";
        public static string NbCompostageRestant = "NbCompostageRestant"; 
        public static string CleNorverex = "CleNorverex";
        public static string LibelleSeance = "LibelleSeance";
        public static string Debut = "Debut";
        public static string Fin = "Fin";
        /// <summary>
        /// The field name differs from the column it names: rows are indexed by "LibelleCourt", so
        /// a search for "LibelleTarif" in query results will not find this column.
        /// </summary>
        public static string LibelleTarif = "LibelleCourt";
        public static string Agent = "Agent";
        public static string IsOffLine = "IsOffLine";
        public static string ModifieLe = "ModifieLe";
        public static string IsNew = "IsNew";
        public static string PREV_DATE = "PREV_DATE";
        public static string PREV_LIST_REP_ID = "PREV_LIST_REP_ID";
        public static string LIST_REP_ID = "LIST_REP_ID";
        public static string CleSeance = "CleSeance";
        public static string DELTA_DATE = "DELTA_DATE";
        public static string MessageRetour = "MessageRetour";
        #endregion
    }
}
