/*
 * Names of the appSettings keys read through ConfigurationManager, kept as shared strings so every
 * reader uses the same spelling.
 */
namespace Norvatro.Norverex.Apps4.Core.Common
{
    public static class AppSettingConstantes
    {

        public static string DELTA_DELAY = "DELTA_DELAY";

        public static string MAX_RESPONSE_DELAY = "MAX_RESPONSE_DELAY";

        public static string TEMPORISER = "TEMPORISER";

        /// <summary>
        /// Read by ActionDeltaV2 as a boolean that decides whether each built dump is also saved to
        /// disk.
        /// </summary>
        public static string SAVE_DUMP = "SAVE_DUMP";

        public static string VERSION = "Version";
        public static string VERIFICATION_EXTERNE = "VerificationExterne";
        
        public static string WSACCES_URL_CONFIGURATION = "Norvatro_Norverex_Acces_WSAcces_WSAcces";

        public static string DATABASE_TYPE_CONFIGURATION = "DataBaseType";

        public static string RELOADONRESTART = "RELOADONRESTART";

        /// <summary>
        /// Read by ActionDeltaV2 as a whole number of days subtracted from MaxDate when a flush
        /// occurs.
        /// </summary>
        public static string TEMPSAVANTDATEDUJOUR = "OPEN_TEMPSAVANTDATEDUJOUR";

        public static string FAKEIP = "fakeIp";
    }

}
