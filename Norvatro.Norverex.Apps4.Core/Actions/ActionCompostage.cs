/*
 * Applies a device's pending ticket scans to the data provider, using three semicolon-separated
 * lists held on Cypher. Scans create accesses, unscans delete them, and notifications also create
 * accesses, in that order, each for the device's control point. On success the response body is
 * "1" with a precomputed MD5; any exception clears all three lists and answers "0". The run time
 * is logged, and base.Execute runs last in both cases.
 */
using System;
using System.Collections.Generic;

using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    public class ActionCompostage : ActionBase
    {
        /// <summary>
        /// MD5 of the constant success reply "1", computed once for the type and reused by every
        /// successful Execute.
        /// </summary>
        static string _MD5 = DumpHelper.GetMD5("1");

        public ActionCompostage()
        {
        }

        ~ActionCompostage()
        {
        }

        public override void Dispose()
        {
        }

        public override void Execute()
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            try
            {
                // Steps run in sequence, so if a deletion throws, the creations done just before
                // it remain applied while the lists are still cleared below.
                processCompostage();
                processDecompostage();
                processNotification();

                StringData = "1";
                MD5 = _MD5;
            }
            catch (Exception ex)
            {
                Logger.ExceptionLogger.Error(ex);
                // Clears the three lists after a failure; MD5 is not set on this path.
                Cypher.ListeDecompostage = string.Empty;
                Cypher.ListeCompostage = string.Empty;
                Cypher.ListeNotification = string.Empty;
                StringData = "0";
            }
            sw.Stop();
            Logger.LoggerPerformances.Info(string.Format("Compostage perf: {0} on pda {1}", sw.Elapsed, Cypher.Id));
            // Len is "1" on both paths, since StringData is always a single character.
            Len = "1";
            base.Execute();
        }

        /// <summary>
        /// Turns "entry;entry;..." into a flat array of triples, each made of the 14-character
        /// date, the code before ':' and the value after it. For example, an entry of 14 date
        /// characters followed by "ABC:5" adds the date, "ABC" and "5". Text after a second ':' is
        /// dropped. An entry shorter than 14 characters, or one without ':', throws, and Execute
        /// catches it. Null or empty input gives an empty array.
        /// </summary>
        private string[] explode(string pString)
        {
            List<string> lListe = new List<string>();
            if (!string.IsNullOrEmpty(pString))
            {
                string[] lFirstSplit = pString.Split(';');
                foreach (string item in lFirstSplit)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // The first 14 characters are taken as a date in the 14-character form
                        // that DumpHelper.GetDateTimeFromDate14 parses.
                        string lDate = item.Substring(0, 14);
                        string lData = item.Remove(0, 14);
                        string[] lData2 = lData.Split(':');
                        lListe.Add(lDate);
                        lListe.Add(lData2[0]);
                        lListe.Add(lData2[1]);
                    }
                }
            }
            return lListe.ToArray();
        }

        private void processCompostage()
        {
            string[] lListeCompostage = explode(Cypher.ListeCompostage);
            CreateMultipleAcces(lListeCompostage);
        }

        protected void processDecompostage()
        {
            string[] lListeDecompostage = explode(Cypher.ListeDecompostage);
            DeleteMultipleAcces(lListeDecompostage);
        }

        private void processNotification()
        {
            string[] lListeNotification = explode(Cypher.ListeNotification);
            CreateMultipleAcces(lListeNotification);
        }

        private void CreateAcces(string pDateTime, string pCodeBar, string pCleNorverex)
        {
            DateTime lDateTime = DumpHelper.GetDateTimeFromDate14(pDateTime);
            DataProviderFactory.GetDataProvider(Cypher.Id).CreateAcces(Cypher.ClePointControl, lDateTime, pCodeBar, pCleNorverex);
        }

        /// <summary>
        /// Sends the whole flat triple array in one provider call, scoped to the device's control
        /// point.
        /// </summary>
        private void CreateMultipleAcces(string[] allValues)
        {
            DataProviderFactory.GetDataProvider(Cypher.Id).CreateMultipleAcces(Cypher.ClePointControl, allValues);
        }

        private void DeleteMultipleAcces(string[] allValues)
        {
            DataProviderFactory.GetDataProvider(Cypher.Id).DeleteMultipleAcces(Cypher.ClePointControl, allValues);
        }
    }
}
