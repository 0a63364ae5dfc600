/*
 * Handles one request from a control device. It reads parameters from the query string or from a
 * Base64 "d" value, finds or creates a per-caller configuration in the application cache, and
 * passes the request to the action that matches the configuration's current page. Execute drives
 * the whole flow and must call getParameters first, because Id and Ip, and through Id the cache
 * key of Configuration, read the parsed parameters. Each action is given the parameters and the
 * configuration, runs, and is disposed. One Stopwatch times the request and logs elapsed time
 * after each step, and exceptions inside the main block are logged and never reach the caller.
 */
#region usings
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Norvatro.Norverex.Apps4.Core.Properties;
using System.Diagnostics;
using Norvatro.Norverex.Apps4.Core.Common;
using System.Configuration;
using Common;
using Norvatro.Norverex.DataProvider;
using Norvatro.Norverex.Apps4.Core.Actions;
using static Norvatro.Norverex.Apps4.Core.Common.Logger;
using System.Threading;
using System.Text;
using Norvatro.Norverex.Apps4.Core.WsAccesNorvatro;
#endregion

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class PageIndex : System.Web.UI.Page
    {
        /// <summary>
        /// Parsed request parameters. They are null before Execute runs and again after a
        /// successful dispatch; while null, Id falls back to _IdSansSe and Ip to the raw host
        /// address.
        /// </summary>
        private Dictionary<String, String> _QueryParameters;
        /// <summary>
        /// Fallback caller id, a new GUID for each PageIndex instance, so a request without the se
        /// parameter gets a cache key that no other instance shares.
        /// </summary>
        private String _IdSansSe = Guid.NewGuid().ToString();

        /// <summary>
        /// Pour activer le forceUpdate lorsque l'application redémarre
        /// </summary>
        private Boolean ReloadOnReStart
        {
            // Returns false when the setting is missing, empty or not a boolean, because TryParse
            // leaves false on failure.
            get
            {
                Boolean bResult = false;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.RELOADONRESTART]))
                {
                    Boolean.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.RELOADONRESTART], out bResult);
                }
                return bResult;
            }
        }

        /// <summary>
        /// Pour activer la temporisation
        /// </summary>
        private Boolean Temporiser
        {
            // Parsed the same way as ReloadOnReStart, so delaying is on only for a value TryParse
            // reads as true.
            get
            {
                Boolean bResult = false;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPORISER]))
                {
                    Boolean.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPORISER], out bResult);
                }
                return bResult;
            }
        }

        /// <summary>
        /// GetDelai pour une réponse optimisée
        /// </summary>
        private Int32 DeltaDelay
        {
            // Milliseconds to sleep in Temporise. It is 0 when the setting is missing or
            // unparsable (for example "abc"), and 0 turns delaying off.
            get
            {
                Int32 iResult = 0;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.DELTA_DELAY]))
                {
                    Int32.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.DELTA_DELAY], out iResult);
                }
                return iResult;
            }
        }

        /// <summary>
        /// GetMaxResponseDelay en Ms
        /// </summary>
        private Int32 MaxResponseDelay
        {
            // Elapsed-time ceiling in milliseconds for Temporise. When it is unset it stays 0, so
            // no sleep happens, since elapsed time is never below 0.
            get
            {
                Int32 iResult = 0;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.MAX_RESPONSE_DELAY]))
                {
                    Int32.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.MAX_RESPONSE_DELAY], out iResult);
                }
                return iResult;
            }
        }

        #region implementation

        public CypherConfiguration Configuration
        {
            get
            {
                // The key joins the type's full name and the caller Id, so each se value has its
                // own configuration shared across requests. Returns null when nothing is cached
                // for that Id or the entry has left the cache.
                return (CypherConfiguration)HttpRuntime.Cache[string.Format(HttpCacheConstantes.CypherConfiguration_Cache_Key, typeof(CypherConfiguration).FullName, this.Id)];
            }
            set
            {
                // Every read of Configuration goes back to the cache, so assigning here replaces
                // the object that later requests with the same Id will see.
                HttpRuntime.Cache[string.Format(HttpCacheConstantes.CypherConfiguration_Cache_Key, typeof(CypherConfiguration).FullName, this.Id)] = value;
            }
        }

        /// <summary>
        /// Retourne l'adresse IP de l'appelant (celle du paramètre fakeIp si le réglage fakeIp du site est renseigné)
        /// </summary>
        protected String Ip
        {
            get
            {
                // The caller's host address is the default. The fakeIp parameter replaces it only
                // when the FAKEIP app setting has any non-empty value and the parameters are
                // already parsed.
                String sResult = this.Context.Request.UserHostAddress;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.FAKEIP]) && _QueryParameters != null && _QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_fakeIp))
                {
                    sResult = _QueryParameters[(NorverexConstant.Norverex_QueryParams_fakeIp)];
                }
                return sResult;
            }
        }

        /// <summary>
        /// Retourne lID de l'appelant
        /// </summary>
        protected String Id
        {
            get
            {
                // Uses the se parameter when present (se=42 gives "42"), otherwise the
                // per-instance GUID.
                String sResult = _IdSansSe;
                if (_QueryParameters != null && _QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_se))
                {
                    sResult = _QueryParameters[(NorverexConstant.Norverex_QueryParams_se)];
                }
                return sResult;
            }
        }

        /// <summary>
        /// Traitement de la page index
        /// </summary>
        public void Execute()
        {
            StartWatch();
            // This call sits outside the try block, so a bad Base64 "d" value or a parameter with
            // no '=' sends an exception out of Execute instead of to the log. It must come before
            // any read of Configuration, whose cache key depends on Id.
            _QueryParameters = getParameters();

            try
            {
                // A first request for this Id, or one whose entry has left the cache, builds a new
                // configuration and looks up its control point key.
                if (Configuration == null)
                {
                    CreateConfiguration(Ip);
                    LogWatch("CreateConfiguration");
                }

                if (_QueryParameters != null)
                {
                    // Applies this request's parameters to the cached configuration before the
                    // page and key checks below read it.
                    Configuration.UpdateConfiguration(_QueryParameters);
                    LogWatch("UpdateConfiguration");
                }

                //pour la p11, si reload actif ou point de contrôle inconnu, on charge de nouveau la conf
                if ((ReloadOnReStart || Configuration.ClePointControl == -1) && Configuration.CurrentPage == PAGES_NORVEREX_ENUM.P11)
                {
                    // Rebuilds from the same parameters, redoes the control point lookup and
                    // replaces the cached entry. For other pages an unknown key is not looked up
                    // again.
                    CreateConfiguration(Ip);
                }

                // vérifier et renvoyer l'erreur
                if (Configuration.ClePointControl == -1)
                {
                    // The catch below logs this message and skips the dispatch, and the caller
                    // sees no exception.
                    throw new ConfigurationException("IP INCONNUE !");
                }

                if (_QueryParameters != null)
                {
                    // A page value not listed here falls through with no action.
                    switch (Configuration.CurrentPage)
                    {
                        case PAGES_NORVEREX_ENUM.P11:
                            ExecuteP11();
                            LogWatch("ExecuteP11");
                            break;
                        case PAGES_NORVEREX_ENUM.P13:
                            ExecuteP13();
                            LogWatch("ExecuteP13");
                            break;
                        case PAGES_NORVEREX_ENUM.P31:
                            ExecuteP31();
                            LogWatch("ExecuteP31");
                            break;
                        case PAGES_NORVEREX_ENUM.P41:
                            ExecuteP41();
                            LogWatch("ExecuteP41");
                            break;
                        case PAGES_NORVEREX_ENUM.P51:
                            ExecuteP51();
                            LogWatch("ExecuteP51");
                            // Only the P51 and P53 responses can be delayed, and only after their
                            // action has finished.
                            if (Temporiser) { Temporise(); }
                            break;
                        case PAGES_NORVEREX_ENUM.P53:
                            ExecuteP53();
                            LogWatch("ExecuteP53");
                            if (Temporiser) { Temporise(); }
                            break;
                        case PAGES_NORVEREX_ENUM.P61:
                            ExecuteP61();
                            LogWatch("ExecuteP61");
                            break;
                        case PAGES_NORVEREX_ENUM.P63:
                            ExecuteP61();
                            LogWatch("ExecuteP63");
                            break;
                        case PAGES_NORVEREX_ENUM.P81:
                            ExecuteP81();
                            LogWatch("ExecuteP81");
                            break;
                    }
                }
                // Cleared only on the success path; after an exception the parameters stay set on
                // this instance.
                _QueryParameters = null;
            }
            catch (Exception exception)
            {
                // Only the message is logged; the stack trace and exception type are dropped.
                ExceptionLogger.Error(exception.Message);
            }

            // Runs both on success and after a logged exception, logging the total time and
            // resetting the watch.
            StopWatch("Execute");
        }

        private void Temporise()
        {
            // Example: with MaxResponseDelay 500 and DeltaDelay 100, a request at 120 ms elapsed
            // sleeps 100 ms, while one at 600 ms, or any request when DeltaDelay is 0, does not
            // sleep. The sleep is always the fixed delta and is not topped up to the ceiling.
            if (sw.ElapsedMilliseconds < MaxResponseDelay && DeltaDelay > 0)
            {
                System.Threading.Thread.Sleep(DeltaDelay);
                LogWatch("Temporise");
            }
        }

        /// <summary>
        /// Traitement des infos de la page 11, date serveur, code loc...
        /// </summary>
        public void ExecuteP11()
        {
            // Each Execute method sets the parameters and configuration before calling Execute,
            // and the using block disposes the action even when Execute throws.
            using (ActionDate action = new ActionDate())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement du pingage d'une platine satifaite, compteur de déconnexion, update dsr
        /// </summary>
        public void ExecuteP13()
        {
            using (ActionPing action = new ActionPing())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement de la demande d'event code pour 'une zone et une categorie donnée
        /// </summary>
        public void ExecuteP31()
        {
            //details saisis : /31/IP/SE/ *ZON.X:<Id_Zone>, *CAT.X:<Id_Cat>, *SEQ.X:<Balise_1>, *SEQ.X:<Balise_2>, *SEQ.X:<Balise_3>, *SEQ.X:<Balise_4>, *SEQ.X:<Balise_5>, *SEQ.X:<Balise_6>, *SEQ.X:<Balise_7>, *SEQ.X:<Balise_8>, *SEQ.X:<Balise_9>, *SEQ.X:<Balise_10>, *TRA.X:004, *CFG.X:02
            using (ActionEvenement action = new ActionEvenement())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement de la recuperation de représentation pour une zone
        /// </summary>
        public void ExecuteP41()
        {
            using (ActionRepresentation action = new ActionRepresentation())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement de la récpération du delta de saisie d'une platine
        /// </summary>
        public void ExecuteP51()
        {
            //details saisis : /51/IP/SE/ *DSR.X:<Delta_Srv>, *DCO.B:0101011, *DFO.X:1.3, *ZON.X:<Id_Zone>, *RET.X:<Delai_Retention>, *TRA.X:009, *CFG.X:02
            using (ActionDelta action = new ActionDelta())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement de la récpération du delta de saisie d'une platine
        /// </summary>
        public void ExecuteP53()
        {
            using (ActionDeltaV2 action = new ActionDeltaV2())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement du contrôle pour les portes entrées seulement
        /// </summary>
        public void ExecuteP61()
        {
            //details saisis : /61/IP/SE/ *BIL.X:<Id_Billet>, *SEQ.X:<Balise_1>, *SEQ.X:<Balise_2>, *SEQ.X:<Balise_3>, *SEQ.X:<Balise_4>, *SEQ.X:<Balise_5>, *SEQ.X:<Balise_6>, *SEQ.X:<Balise_7>, *SEQ.X:<Balise_8>, *SEQ.X:<Balise_9>, *SEQ.X:<Balise_10>, *TRA.X:010, *RET.X:<Delai_Retention>
            using (ActionCompostage action = new ActionCompostage())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement du contrôle pour les portes entres sorties
        /// </summary>
        public void ExecuteP63()
        {
            //details saisis : /63/IP/SE/ *BIL.X:<Id_Billet>, *SEQ.X:<Balise_1>, *SEQ.X:<Balise_2>, *SEQ.X:<Balise_3>, *SEQ.X:<Balise_4>, *SEQ.X:<Balise_5>, *SEQ.X:<Balise_6>, *SEQ.X:<Balise_7>, *SEQ.X:<Balise_8>, *SEQ.X:<Balise_9>, *SEQ.X:<Balise_10>, *TRA.X:010, *RET.X:<Delai_Retention>
            using (ActionCompostage action = new ActionCompostage())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Traitement du script online
        /// </summary>
        public void ExecuteP81()
        {
            //details saisis : /81/IP/SE/ *SEQ.X:<Balise_1>, *SEQ.X:<Balise_2>, *SEQ.X:<Balise_3>, *SEQ.X:<Balise_4>, *SEQ.X:<Balise_5>, *SEQ.X:<Balise_6>, *SEQ.X:<Balise_7>
            using (ActionOnline action = new ActionOnline())
            {
                action.QueryParameters = _QueryParameters;
                action.Cypher = Configuration;
                action.Execute();
            }
        }

        /// <summary>
        /// Méthode pour la création de mon objet de configuration
        /// </summary>
        /// <param name="pIp"></param>
        private void CreateConfiguration(String pIp)
        {
            // Each later use of Configuration in this method reads the cache again, so this
            // assignment must come first. The control point key comes from the data provider
            // chosen by the configuration's own Id, and Execute treats -1 as an unknown IP.
            Configuration = new CypherConfiguration(_QueryParameters);
            Configuration.Ip = pIp;
            Configuration.ClePointControl = DataProviderFactory.GetDataProvider(Configuration.Id).GetClePointControl(Configuration.Ip, Configuration.Id);
        }

        private Dictionary<String, String> getParameters()
        {
            // Returns a new dictionary on each call, empty when the request carries no parameters.
            Dictionary<String, String> queryParams = new Dictionary<String, String>();
            String queryValue = String.Empty;
            /// Verif si on est en crypté
            if (!String.IsNullOrEmpty(HttpContext.Current.Request.Params[NorverexConstant.Norverex_QueryKey_d]))
            {
                // Request.Params searches the query string, form, cookies and server variables, so
                // "d" can also arrive in a form post.
                String keyD = HttpContext.Current.Request.Params[NorverexConstant.Norverex_QueryKey_d];
                /// decoder message
                /// codage en base64
                keyD = keyD.Replace(" ", "+");
                // Spaces were first turned back into '+', because URL decoding of an unescaped
                // Base64 value changes '+' into a space. Invalid Base64 throws FormatException
                // here, and the bytes are then read as ASCII.
                byte[] b = Convert.FromBase64String(keyD);
                ///transforme les bytes en string
                queryValue = Encoding.ASCII.GetString(b);

                //on traite le résultat de la requete décodée
                string[] aDecodedQuery = queryValue.Split('&');

                // Each '&'-separated item is split on '='. The first part is the key and the
                // second is the value, so "a=1&a=2" gives a="2" and "k=x=y" gives k="x".
                foreach (string paramQuery in aDecodedQuery)
                {
                    string[] paire = paramQuery.Split('=');
                    if (!queryParams.ContainsKey(paire[0]))
                    {
                        queryParams.Add(paire[0], paire[1]);
                    }
                    else
                    {
                        queryParams[paire[0]] = paire[1];
                    }
                }
            }
            else
            {
                // QueryString joins the values of a repeated key with commas, so ?a=1&a=2 stores
                // "1,2".
                foreach (String key in HttpContext.Current.Request.QueryString.AllKeys)
                {
                    if (!queryParams.ContainsKey(key))
                    {
                        queryParams.Add(key, HttpContext.Current.Request.QueryString[key]);
                    }
                    else
                    {
                        queryParams[key] = HttpContext.Current.Request.QueryString[key];
                    }

                }
            }
            return queryParams;
        }

        /// <summary>
        /// One watch per page instance, shared by StartWatch, LogWatch, StopWatch and Temporise.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        private void StartWatch()
        {
            // Stop followed by Start resumes the count without clearing it, so it starts at zero
            // only because StopWatch resets it at the end of each Execute.
            if (sw.IsRunning) { sw.Stop(); }
            sw.Start();
        }

        private void StopWatch(String pMethod)
        {
            sw.Stop();
            // Logs the raw host address, whereas LogWatch logs Configuration.Ip, which may be the
            // fakeIp value.
            LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Context.Request.UserHostAddress, pMethod, sw.Elapsed));
            sw.Reset();
        }

        private void LogWatch(String pMethod)
        {
            // Logs the time since StartWatch, not the length of the step: readings of 40 ms then
            // 65 ms mean the second step took about 25 ms. It reads Configuration, so it is only
            // called once one exists.
            LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Configuration.Ip, pMethod, sw.Elapsed));
        }

        #endregion
    }
}
