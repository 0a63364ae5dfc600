/*
 * Checks one ticket online: Execute converts Cypher.Date, then asks either the WSAcces web service
 * or the data provider's query, as the VerificationExterne setting selects. The cleaned return
 * message becomes StringData, and Len and MD5 are derived from it. Any exception only sets Error,
 * and base.Execute runs on both paths.
 */
using System;
using System.Configuration;
using System.Data;

using Common;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.WsAccesNorvatro;
using Norvatro.Norverex.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    /// <summary>
    /// P81 : contrôle en ligne du billet cb à la date da, par la base (PROCEDURE_STOCKEE, par défaut)
    /// ou par le web service WSAcces (WACCES) selon la clé VerificationExterne ; renvoie le message de retour.
    /// </summary>
    public class ActionOnline : ActionBase
    {
        private ModeExterne VerificationExterne
        {
            get
            {
                // A missing or empty setting keeps the stored-procedure mode.
                ModeExterne lMode = ModeExterne.PROCEDURE_STOCKEE;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[AppSettingConstantes.VERIFICATION_EXTERNE]))
                {
                    // TryParse overwrites lMode even when it fails, so a value that names no
                    // ModeExterne member gives the enum's zero value rather than the default set
                    // above.
                    Enum.TryParse(ConfigurationManager.AppSettings[AppSettingConstantes.VERIFICATION_EXTERNE], out lMode);
                }
                return lMode;
            }
        }

        public ActionOnline()
        {
        }

        ~ActionOnline()
        {
        }

        public override void Dispose()
        {

        }

        public override void Execute()
        {
            try
            {
                // The date is converted before either branch, so an unreadable date ends in the
                // catch block and neither check runs.
                DateTime lDate = DumpHelper.GetDateTimeFromDate14(Cypher.Date);
                if (VerificationExterne == ModeExterne.WACCES)
                {
                    using (WSAcces lWebService = new WSAcces())
                    {
                        StringData = DumpHelper.Clean(lWebService.ControleAcces(Cypher.CodeBarre, Cypher.Ip, lDate).Message, true);
                    }
                }
                else
                {
                    DataTable lControle = DataProviderFactory.GetDataProvider(Cypher.Id).GetControleOnline(Cypher.ClePointControl, Cypher.CodeBarre, lDate);
                    // No row means the bar code is not in Billet, which yields the fixed text
                    // "BILLET INCONNU"; otherwise the first row's MessageRetour is used.
                    StringData = lControle.Rows.Count == 0 ? "BILLET INCONNU" : DumpHelper.Clean(lControle.Rows[0][StoredProcedureColonneNames.MessageRetour], true);
                }
                // Len and MD5 are taken from the final cleaned StringData, so they match it
                // character for character.
                Len = Convert.ToString(StringData.Length);
                MD5 = DumpHelper.GetMD5(StringData);
            }
            catch (Exception ex)
            {
                // On failure only Error is set, and Len and MD5 are not recomputed.
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();
        }
    }
}
