/*
 * Lists the representations of the requested manifestation at the device's control point, one
 * "label;key" line each, then sets StringData, Len and MD5. An exception sets Error instead, and
 * base.Execute runs either way.
 */
using System;
using System.Data;

using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    /// <summary>
    /// P41 : représentations de la manifestation demandée (id), au format LIBELLE;ID par ligne.
    /// </summary>
    public class ActionRepresentation : ActionBase
    {
        /// <summary>
        /// These indexes follow the column order of GetListeRepresentations: 0 is CleNorverex and 1
        /// is LibelleSeance.
        /// </summary>
        private static int colCleNorverex = 0;
        private static int colLibelle = 1;

        public ActionRepresentation()
        {
        }

        ~ActionRepresentation()
        {
        }

        public override void Dispose()
        {

        }

        public override void Execute()
        {
            try
            {
                buildRepresentationListe();
                Len = Convert.ToString(StringData.Length);
                MD5 = DumpHelper.GetMD5(StringData);
            }
            catch (Exception ex)
            {
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();
        }

        private void buildRepresentationListe()
        {
            string lTmpString = string.Empty;
            // Only manifestations linked to this control point return rows, so an unlinked one
            // yields an empty list.
            DataTable lListeRepresentations = DataProviderFactory.GetDataProvider(Cypher.Id).GetListeRepresentations(Cypher.ClePointControl, Cypher.OidManifestation);
            foreach (DataRow r in lListeRepresentations.Rows)
            {
                // The label comes first even though it is column 1; a row (12, "Soirée") gives
                // "Soirée;12\n". Every line, including the last, ends with "\n".
                lTmpString += string.Format("{0};{1}", r[colLibelle], r[colCleNorverex]) + "\n";
            }
            // With no rows, an empty string is cleaned and StringData's Len is "0".
            StringData = DumpHelper.Clean(lTmpString, true);
        }
    }
}
