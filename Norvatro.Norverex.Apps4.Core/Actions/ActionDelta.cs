/*
 * Builds the binary dump sent to a device: the server date moves Cypher's min/max window, and the
 * device's seance ids are reloaded. When Cypher asks for a flush, MinDate is reset, the rep/caisse
 * ids and seances are reloaded, and the ticket low limit may move to a configured number of days
 * before MaxDate. Tickets are then fetched for the window unless a full flush is in progress or
 * there are no seances. The tickets, seances and configuration go into a DumpFile, whose bytes,
 * MD5 and length become the response. Errors are logged and reported through Error.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.Dump;
using Norvatro.Norverex.DataProvider;

using System.Web;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    public class ActionDelta : ActionBase
    {

        /// <summary>
        /// Reads the SAVE_DUMP app setting; a missing, empty or unparsable value gives false.
        /// </summary>
        private bool SavingDump
        {
            get
            {
                bool lBoolReturn = false;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.SAVE_DUMP]))
                {
                    bool.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.SAVE_DUMP], out lBoolReturn);
                }
                return lBoolReturn;
            }
        }

        /// <summary>
        /// Seances are cached in HttpRuntime.Cache under a key per Cypher.Id. Reading the property
        /// loads them from the provider when the key is absent, assigning null removes the entry,
        /// and any other value replaces it.
        /// </summary>
        public DataTable CachedListeSeances
        {
            get
            {
                if (HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] == null)
                {
                    HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] = DataProviderFactory.GetDataProvider(Cypher.Id).GetSeances(Cypher.ClePointControl);
                }
                return HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] as DataTable;
            }
            set
            {
                if (value == null)
                {
                    HttpRuntime.Cache.Remove(string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id));
                }
                else
                {
                    HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] = value;
                }
            }
        }

        /// <summary>
        /// One stopwatch per instance is shared by the timing helpers. LogWatch reports the time
        /// elapsed so far, which adds up across steps and does not measure each step alone, and
        /// only StopWatch resets it.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        public ActionDelta()
        {
        }

        ~ActionDelta()
        {
        }

        public override void Dispose()
        {
        }

        public override void Execute()
        {
            try
            {
                StartWatch();
                DateTime lServerDate = DataProviderFactory.GetDataProvider(Cypher.Id).GetServerDate();
                LogWatch("GetServerDate");
                // The window is moved before seance ids and FlushNeeded are read, so both see the
                // updated dates.
                Cypher.UpdateMinMaxDate(lServerDate);

                LogWatch("UpdateMinMaxDate");
                Cypher.ListeSeancesOids = DataProviderFactory.GetDataProvider(Cypher.Id).GetListeSeanceOids(Cypher.ClePointControl, Cypher.CleNorverex, Cypher.BilletDuJour, Cypher.RepresentationDuJour);
                LogWatch("GetListeSeanceOids");

                bool lNeedFlush = Cypher.FlushNeeded();
                // The ticket low limit defaults to MinDate, and during a flush it becomes the
                // reset MinDate.
                DateTime actualDateLowLimit = Cypher.MinDate;
                if (lNeedFlush)
                {
                    Logger.DumpFileLogger.Debug(String.Format("IP:{0}-Flush", Cypher.Ip));
                    Cypher.MinDate = CypherConfiguration.MinDateTime;
                    actualDateLowLimit = Cypher.MinDate;
                    // The id lookups run only when there are seances, which keeps String.Join away
                    // from a null or empty list.
                    if (Cypher.ListeSeancesOids != null && Cypher.ListeSeancesOids.Count > 0)
                    {
                        Cypher.ListeIdRepIdCaisse = DumpHelper.GetIdRepCaisse(DataProviderFactory.GetDataProvider(Cypher.Id).GetIdRepIdCaisse(String.Join(",", Cypher.ListeSeancesOids.ToArray())));
                    }
                    LogWatch("GetIdRepIdCaisse");
                    if (Cypher.ListeSeancesOids != null && Cypher.ListeSeancesOids.Count > 0)
                    {
                        CachedListeSeances = DataProviderFactory.GetDataProvider(Cypher.Id).GetSeances(Cypher.ClePointControl);
                    }
                    LogWatch("GetSeances");
                    // With TEMPSAVANTDATEDUJOUR set to 3, the low limit becomes MaxDate minus 3
                    // days; a missing or non-integer value leaves it at
                    // CypherConfiguration.MinDateTime.
                    int idays = 0;
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPSAVANTDATEDUJOUR]) && int.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPSAVANTDATEDUJOUR], out idays))
                    {
                        actualDateLowLimit = Cypher.MaxDate.AddDays(-idays);
                    }
                }

                // An empty table stands in for the tickets on a full flush, or when there are no
                // seances, so the provider is not queried. Otherwise the seance ids are passed as
                // one comma-separated string.
                DataTable lListeBillets = (lNeedFlush && Cypher.Full) || Cypher.ListeSeancesOids == null || Cypher.ListeSeancesOids.Count == 0 ? new DataTable() : DataProviderFactory.GetDataProvider(Cypher.Id).GetBillets(Cypher.ClePointControl, Cypher.MinDate, Cypher.MaxDate, Cypher.BilletDuJour, Cypher.RepresentationDuJour, Cypher.CleNorverex, String.Join(",", Cypher.ListeSeancesOids.ToArray()), actualDateLowLimit);
                using (lListeBillets)
                {

                    LogWatch("GetBillets");
                    using (DumpFile lFile = new DumpFile())
                    {
                        lFile.billets = lListeBillets;
                        // A full flush sends no seances at all; otherwise the cached table is
                        // used, and reading it loads the table if it has been evicted.
                        lFile.seances = (lNeedFlush && Cypher.Full) ? null : CachedListeSeances;
                        lFile.Configuration = Cypher;
                        // EraseDb follows the flush flag, so a flushed dump is marked to erase the
                        // device's data.
                        lFile.EraseDb = lNeedFlush;
                        lFile.Version = 1;

                        // Build runs after every input is assigned; the content, its MD5 and its
                        // byte length are then read from the built file.
                        lFile.Build();
                        BytesData = lFile.GetContent();
                        MD5 = lFile.GetMd5();
                        Len = BytesData.Length.ToString();
                        if (SavingDump)
                        {
                            SaveDump();
                        }
                    }
                }
                // The total time is logged and the stopwatch reset only on success, since an
                // exception skips this line.
                StopWatch("DumpFile Builded");
            }
            catch (Exception ex)
            {
                Logger.ExceptionLogger.Error(ex);
                // On failure BytesData, MD5 and Len are not set here, and only the cleaned message
                // is returned.
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();

        }

        private void SaveDump()
        {
            DumpHelper.SaveToDisk(BytesData);
        }

        private void StartWatch()
        {
            // Stopping before Start does not reset the elapsed time, so an already-running watch
            // keeps counting from its earlier total.
            if (sw.IsRunning)
                sw.Stop();
            sw.Start();
        }
        private void StopWatch(string pMethod)
        {
            sw.Stop();
            Logger.LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Cypher.Ip, pMethod, sw.Elapsed));
            sw.Reset();
        }
        private void LogWatch(string pMethod)
        {
            Logger.LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Cypher.Ip, pMethod, sw.Elapsed));
        }

    }
}
