/*
 * Builds a version 2 dump of billets and seances rows for the caller described by Cypher and sends
 * it through ActionBase.Execute. Execute refreshes the date window from the server date, loads the
 * seance oids, and asks Cypher.FlushNeeded whether the client must erase its data. It then fetches
 * billets, assembles a DumpFile and stores its bytes, MD5 and byte length. Seances rows are shared
 * per Cypher.Id through HttpRuntime.Cache. Any failure is logged and turned into Error, so the
 * base class writes the error response instead.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Diagnostics;

using log4net;

using Norvatro.Norverex.Apps4.Core.Dump;
using Norvatro.Norverex.Apps4.Core.Common;
using static Norvatro.Norverex.Apps4.Core.Common.Logger;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.DataProvider;

using Common;

#endregion

namespace Norvatro.Norverex.Apps4.Core.Actions
{
	/// <summary>
	/// Description résumée de ActionDeltaV2.
	/// </summary>
	public class ActionDeltaV2 : ActionBase
	{
        #region Properties

        private bool SavingDump
        {
            // False when SAVE_DUMP is missing, empty or not parsable by bool.TryParse, which
            // accepts "true" and "false" in any letter case.
            get 
            {
                bool retValue = false;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.SAVE_DUMP]))
                    bool.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.SAVE_DUMP], out retValue);
                return retValue; 
            }
        }

        public DataTable CachedListeSeances
        {
            get
            {
                // On a cache miss, including after the cache has evicted the entry, this loads
                // through GetSeances, so a read can reach the data provider.
                if (HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] == null)
                {
                    HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] =
                        DataProviderFactory.GetDataProvider(Cypher.Id).GetSeances(Cypher.ClePointControl);
                }

                return HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] as DataTable;
            }
            set
            {
                // Assigning null removes the entry, so the next read reloads it.
                if (value == null)
                    HttpRuntime.Cache.Remove(string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id));
                else
                    HttpRuntime.Cache[string.Format(HttpCacheConstantes.CachedListeSeance_Per_Cypher_KEY, Cypher.Id)] = value;
            }
        }

        #endregion

        public ActionDeltaV2()
		{
		}
        ~ActionDeltaV2()
		{
		}

        #region IDisposable Members

        /// <summary>
        /// Empty override that does not call base.Dispose, so the fields ActionBase clears stay
        /// set.
        /// </summary>
        public override void Dispose()
        {

        }

        #endregion

        #region Action Methods

        /// <summary>
        /// One stopwatch per instance; LogWatch reports the time elapsed since StartWatch,
        /// cumulative rather than per step.
        /// </summary>
        private Stopwatch sw = new Stopwatch();

		public override void Execute()
		{
			#region DUMP FILE CREATION
			
			try
			{
				StartWatch();

				DateTime dateFromServer = DataProviderFactory.GetDataProvider(Cypher.Id).GetServerDate();
				LogWatch("GetServerDate");

				Cypher.UpdateMinMaxDate(dateFromServer);
				LogWatch("UpdateMinMaxDate");

				Cypher.ListeSeancesOids = DataProviderFactory.GetDataProvider(Cypher.Id).GetListeSeanceOids(Cypher.ClePointControl, Cypher.CleNorverex, Cypher.BilletDuJour, Cypher.RepresentationDuJour);
				LogWatch("GetListeSeanceOids");

				bool erase = Cypher.FlushNeeded();
				DateTime requestDate = Cypher.MinDate;
				// On a flush the window restarts from CypherConfiguration.MinDateTime, and the
				// rep/caisse mapping and cached seances are reloaded only when oids were found.
				if (erase)
				{
					DumpFileLogger.Debug(string.Format("IP:{0}-Flush", Cypher.Ip));
					Cypher.MinDate = CypherConfiguration.MinDateTime;
					requestDate = Cypher.MinDate;

					if (Cypher.ListeSeancesOids != null && Cypher.ListeSeancesOids.Count > 0)
						Cypher.ListeIdRepIdCaisse = DumpHelper.GetIdRepCaisse(DataProviderFactory.GetDataProvider(Cypher.Id).GetIdRepIdCaisse(string.Join(",", Cypher.ListeSeancesOids.ToArray())));

					LogWatch("GetIdRepIdCaisse");
					if (Cypher.ListeSeancesOids != null && Cypher.ListeSeancesOids.Count > 0)
						CachedListeSeances = DataProviderFactory.GetDataProvider(Cypher.Id).GetSeances(Cypher.ClePointControl);
					LogWatch("GetSeances");

					int tempsAvantDateDuJour = 0;
					// A setting of 3 moves requestDate to MaxDate minus three days; a missing or
					// non-integer value keeps MinDateTime.
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPSAVANTDATEDUJOUR])
						&& int.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.TEMPSAVANTDATEDUJOUR], out tempsAvantDateDuJour))
						requestDate = Cypher.MaxDate.AddDays(-1 * tempsAvantDateDuJour);
				}

				// Billets are queried unless this is a full flush or no oids were found, in which
				// case an empty table is used, so a full flush sends no billets and, below, no
				// seances.
				using (DataTable billets = (!erase || !Cypher.Full) && Cypher.ListeSeancesOids != null && Cypher.ListeSeancesOids.Count > 0 ? DataProviderFactory.GetDataProvider(Cypher.Id).GetBillets(Cypher.ClePointControl,
					Cypher.MinDate,
					Cypher.MaxDate,
					Cypher.BilletDuJour,
					Cypher.RepresentationDuJour,
					Cypher.CleNorverex,
					string.Join(",", Cypher.ListeSeancesOids.ToArray()),
					requestDate) : new DataTable())
				{
					LogWatch("GetBillets");

					using (DumpFile fd = new DumpFile())
					{
						fd.billets = billets;
						fd.seances = erase && Cypher.Full ? null : CachedListeSeances;
						fd.Configuration = Cypher;
						fd.EraseDb = erase;
						fd.Version = 2;

						fd.Build();
						BytesData = fd.GetContent();
						MD5 = fd.GetMd5();
						// Here Len is the byte count of the content, unlike the character count
						// the base class sets for errors.
						Len = BytesData.Length.ToString();
						if (SavingDump)
							SaveDump();
					}
				}
				StopWatch("DumpFile Builded");

			}
			catch (Exception ex)
			{
				// The message goes into Error after DumpHelper.Clean; StopWatch is skipped, so the
				// watch is not reset and carries its elapsed time into the next Execute on this
				// instance.
				ExceptionLogger.Error(ex);
				Error = DumpHelper.Clean(ex.Message, true);
			}

			#endregion
            // Sits outside the try, so a response is written on both success and failure.
            base.Execute();
		}
 
		#endregion

		#region Private Methods


		private void SaveDump()
		{
            DumpHelper.SaveToDisk(BytesData);
		}

		private void StartWatch()
		{
			if (sw.IsRunning)
			{
				sw.Stop();
			}
			// Start resumes without clearing, so elapsed time returns to zero only through the
			// Reset in StopWatch.
			sw.Start();
		}

		private void StopWatch(string pMethod)
		{
			sw.Stop();
			LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Cypher.Ip, pMethod, sw.Elapsed));
			sw.Reset();
		}

		private void LogWatch(string pMethod)
		{
			LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Cypher.Ip, pMethod, sw.Elapsed));
		}

        #endregion
    }
}
