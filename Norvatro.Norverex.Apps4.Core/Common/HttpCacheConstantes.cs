/*
 * Holds cache key strings; the keys containing {0} and {1} are patterns to fill with
 * string.Format, and the rest are used as they are.
 */
namespace Norvatro.Norverex.Apps4.Core.Common
{
    public static class HttpCacheConstantes
	{
        public static string CypherConfiguration_Cache_Key = "{0}_CypherConfiguration_{1}";
        public static string CachedListeSeance_Per_Cypher_KEY = "CachedListeSeance_{0}";
        public static string RepresentationExclues_Key = "RepresentationExclues_Key";

        public static string WebServiceAcces_Per_Cypher_KEY = "WebServiceAcces_Per_Cypher_KEY";
    }
}
