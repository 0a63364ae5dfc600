/*
 * Wraps maintenance work (reaching the web service, reaching the data provider, table maintenance
 * and index rebuild) as calls that return true on success and false on any exception. The caller
 * reads the failure message afterwards from LastError. The web service client is created on first
 * use and kept in the application cache under a fixed key, so every instance shares one client.
 */
using System;
using Norvatro.Norverex.DataProvider;

using Norvatro.Norverex.Apps4.Core.WsAccesNorvatro;
using Norvatro.Norverex.Apps4.Core.Common;

namespace Norvatro.Norverex.Apps4.Core.Maintenance
{
    public class MaintenanceControleur
    {
        private const string CACHE_MAINTENACE_KEY = "CACHE_MAINTENACE_KEY";
        /// <summary>
        /// Stays null until a failure, and a later success does not clear it, so it always holds
        /// the most recent failure message.
        /// </summary>
        private string _lastError;
        private WSAcces WebServiceAcces
        {
            get
            {
                // The cache key is fixed rather than tied to any caller, so one WSAcces object
                // serves all maintenance calls until the cache drops it.
                if (System.Web.HttpRuntime.Cache[string.Format(HttpCacheConstantes.WebServiceAcces_Per_Cypher_KEY, CACHE_MAINTENACE_KEY)] == null)
                {
                    System.Web.HttpRuntime.Cache[string.Format(HttpCacheConstantes.WebServiceAcces_Per_Cypher_KEY, CACHE_MAINTENACE_KEY)] = new WSAcces();
                }
                return System.Web.HttpRuntime.Cache[string.Format(HttpCacheConstantes.WebServiceAcces_Per_Cypher_KEY, CACHE_MAINTENACE_KEY)] as WSAcces;
            }
        }

        public string LastError
        {
            get { return _lastError; }
        }

        public bool TestConnectionWs()
        {
            try
            {
                this.WebServiceAcces.GetInfo();
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return false;
            }
        }

        public bool TestConnection()
        {
            try
            {
                // The returned date is discarded; the call only proves that the default data
                // provider answers.
                DataProviderFactory.GetDataProvider().GetServerDate();
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return false;
            }
        }

        public bool Maintenance(bool pTruncate, bool pReprise, bool pPurge)
        {
            try
            {
                // The three flags are passed through unchanged to MaintenanceTable.
                DataProviderFactory.GetDataProvider().MaintenanceTable(pTruncate, pReprise, pPurge);
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return false;
            }
        }

        public bool RebuildIndex()
        {
            try
            {
                DataProviderFactory.GetDataProvider().ReconstruireIndexes();
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return false;
            }
        }
    }

}
