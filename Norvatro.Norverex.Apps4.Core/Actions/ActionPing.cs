using System;

using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    /// <summary>
    /// P13 : une platine signale qu'elle est connectée ; on note son dernier contact et on lui renvoie la date serveur.
    /// </summary>
    public class ActionPing : ActionBase
    {
        public ActionPing()
        {
        }

        ~ActionPing()
        {
        }

        public override void Dispose()
        {

        }

        public override void Execute()
        {
            try
            {
                // The ping is recorded before the date is read. If the update fails, no date is
                // returned and Error is set.
                DataProviderFactory.GetDataProvider(Cypher.Id).UpdatePing(Cypher.ClePointControl, Cypher.Id);
                // The reply is the server date as a 14-character string, so Len is normally "14".
                StringData = DumpHelper.GetDate14(DataProviderFactory.GetDataProvider(Cypher.Id).GetServerDate());
                Len = Convert.ToString(StringData.Length);
                MD5 = DumpHelper.GetMD5(StringData);
            }
            catch (Exception ex)
            {
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();
        }
    }
}
