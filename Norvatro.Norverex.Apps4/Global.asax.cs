/*
 * Handles application and request lifecycle events. On start it initialises the data provider
 * factory from two app settings, read through properties that throw ConfigurationException when a
 * value is missing or, for the database type, is not a defined enum name. Each request logs the
 * client address, the time and the base64-decoded value of one request parameter, and logs the
 * send time when it ends. Errors during start and begin-request are logged and not rethrown, so
 * the site keeps running even when the factory was not initialised.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4
{
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Reads the app setting on every access; a null or empty value throws instead of
        /// returning.
        /// </summary>
        protected string ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["ConnectionString"]))
                {
                    throw new ConfigurationException("ConnectionString n'est pas renseigné.");
                }
                return ConfigurationManager.AppSettings["ConnectionString"];
            }
        }

        protected DataBaseType DataBaseType
        {
            get
            {
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.DATABASE_TYPE_CONFIGURATION]))
                {
                    throw new ConfigurationException("DataBaseType n'est pas renseigné.");
                }
                // Enum.IsDefined with a string matches member names exactly and case-sensitively,
                // so a numeric value or a name with different casing is rejected here before
                // Enum.Parse runs.
                if (!Enum.IsDefined(typeof(DataBaseType), ConfigurationManager.AppSettings[AppSettingConstantes.DATABASE_TYPE_CONFIGURATION]))
                {
                    throw new ConfigurationException("DataBaseType n'est pas valide.");
                }

                return (DataBaseType)Enum.Parse(typeof(DataBaseType), ConfigurationManager.AppSettings[AppSettingConstantes.DATABASE_TYPE_CONFIGURATION]);
            }
        }

        protected void Application_Start(object sender, EventArgs e)
        {

            Logger.LoggerSiteWeb.Info("Application_Start");

            try
            {
                // Initialise is called only when the factory does not already report itself
                // initialised.
                if (!DataProviderFactory.IsInitialise)
                {
                    DataProviderFactory.Initialise(ConnectionString, DataBaseType);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; startup then goes on without an initialised
                // provider.
                Logger.ExceptionLogger.Fatal(ex.Message);
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            Logger.LoggerSiteWeb.Info("Application_End");
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                // When the parameter is absent, base64Req is null and Replace throws, so the catch
                // logs an error for that request.
                string base64Req = Request.Params[global::Common.NorverexConstant.Norverex_QueryKey_d];
                // URL decoding turns '+' into a space, so spaces are turned back into '+' before
                // base64 decoding; for example "ab c" becomes "ab+c".
                var encodedRequest = base64Req.Replace(" ", "+");
                byte[] data = System.Convert.FromBase64String(encodedRequest);
                // ASCII decoding turns any byte above 127 into '?'.
                string decodedRequest = System.Text.ASCIIEncoding.ASCII.GetString(data);
                Logger.LoggerPerformances.Info(string.Format("IP:{0} -{1}- Query Recieved :{2}", Context.Request.UserHostAddress, DateTime.Now.ToLongTimeString(), decodedRequest));
            }
            catch (Exception ex)
            {
                Logger.LoggerSiteWeb.Error(string.Format("Application_BeginRequest :{0}", ex.Message));
            }
            
        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {
            Logger.LoggerPerformances.Info(string.Format("IP:{0} - Send Response :{1}", Context.Request.UserHostAddress, DateTime.Now.ToLongTimeString()));
        }
    }
}
