/*
 * Lists the manifestations for the device's control point as "label;id" lines ending in "\n". It
 * resets Cypher first and loads the table from the data provider. The cleaned text becomes
 * StringData, with its length and MD5; a failure sets Error instead.
 */
using System;
using System.Data;

using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    public class ActionEvenement : ActionBase
    {
        /// <summary>
        /// These are column positions in the provider's table, id in column 0 and label in column
        /// 1; the output writes the label first.
        /// </summary>
        private static int colIdManifestation = 0;
        private static int colLibelle = 1;

        public ActionEvenement()
        {
        }

        ~ActionEvenement()
        {
        }

        public override void Dispose()
        {

        }

        public override void Execute()
        {
            try
            {
                buildManifestationListe();
                Len = Convert.ToString(StringData.Length);
                MD5 = DumpHelper.GetMD5(StringData);
            }
            catch (Exception ex)
            {
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();
        }

        private void buildManifestationListe()
        {
            string lTmpString = string.Empty;
            // Cypher.Reset runs on every call before the list is fetched, even if the provider
            // returns nothing.
            Cypher.Reset();
            DataTable lListeManifestations = DataProviderFactory.GetDataProvider(Cypher.Id).GetListeManifestations(Cypher.ClePointControl);
            if (lListeManifestations != null && lListeManifestations.Rows.Count > 0)
            {
                foreach (DataRow r in lListeManifestations.Rows)
                {
                    // For a row (7, "Concert"), this appends "Concert;7\n".
                    lTmpString += string.Format("{0};{1}", r[colLibelle], r[colIdManifestation]) + "\n";
                }
            }
            StringData = DumpHelper.Clean(lTmpString, true);
        }
    }
}
