/*
 * Holds, as static string fields, the query parameter names expected from device requests and the
 * names and values of the X-Norverex response headers. Each constant is referenced by name, so
 * changing a value changes what is read or written on the wire without any other code change.
 */
namespace Common
{
    /// <summary>
    /// Clés de la requête des platines et en-têtes de la réponse.
    /// Les noms et valeurs des en-têtes sont fixés par le firmware des platines,
    /// qui n'est pas dans le projet : ceux-ci sont provisoires.
    /// </summary>
    public static class NorverexConstant
    {
        public static string Norverex_QueryKey_d = "d";

        /// <summary>
        /// All parameter names are short lowercase keys, except fakeIp in mixed case.
        /// </summary>
        public static string Norverex_QueryParams_se = "se";
        public static string Norverex_QueryParams_pa = "pa";
        public static string Norverex_QueryParams_fakeIp = "fakeIp";
        public static string Norverex_QueryParams_ph = "ph";
        public static string Norverex_QueryParams_li = "li";
        public static string Norverex_QueryParams_pl = "pl";
        public static string Norverex_QueryParams_na = "na";
        public static string Norverex_QueryParams_hi = "hi";
        public static string Norverex_QueryParams_jo = "jo";
        public static string Norverex_QueryParams_ba = "ba";
        public static string Norverex_QueryParams_id = "id";
        public static string Norverex_QueryParams_da = "da";
        public static string Norverex_QueryParams_dt = "dt";
        public static string Norverex_QueryParams_cb = "cb";
        public static string Norverex_QueryParams_cl = "cl";
        public static string Norverex_QueryParams_dl = "dl";
        public static string Norverex_QueryParams_nl = "nl";

        /// <summary>
        /// The error header carries "0" when the request succeeded and "1" when it failed.
        /// </summary>
        public static string Norverex_Error_Header = "X-Norverex-Error";
        public static string Norverex_Error_Header_OK = "0";
        public static string Norverex_Error_Header_NOK = "1";
        public static string Norverex_Context_Header = "X-Norverex-Context";
        /// <summary>
        /// Only the accepted value of the password header is defined here.
        /// </summary>
        public static string Norverex_Passwd_Header = "X-Norverex-Passwd";
        public static string Norverex_Passwd_Header_OK = "1";
        /// <summary>
        /// These headers are named after the Len and MD5 values the actions compute from their
        /// response string.
        /// </summary>
        public static string Norverex_Len_Header = "X-Norverex-Len";
        public static string Norverex_MD5_Header = "X-Norverex-MD5";
    }
}
