/*
 * Returns the data provider's server date as a 14-character string, along with its length and MD5;
 * on failure it sets Error to the cleaned exception message instead, and base.Execute runs in both
 * cases.
 */
using System;

using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.DataProvider;

namespace Norvatro.Norverex.Apps4.Core.Actions
{
    public class ActionDate : ActionBase
    {
        private DateTime serverDate;

        public ActionDate()
        {
        }

        ~ActionDate()
        {
        }

        public override void Dispose()
        {

        }

        public override void Execute()
        {
            try
            {
                serverDate = DataProviderFactory.GetDataProvider(Cypher.Id).GetServerDate();
                StringData = DumpHelper.GetDate14(serverDate);
                Len = Convert.ToString(StringData.Length);
                MD5 = DumpHelper.GetMD5(StringData);
            }
            catch (Exception ex)
            {
                // Only Error is set here, so StringData, Len and MD5 stay empty or keep whatever
                // they held before.
                Error = DumpHelper.Clean(ex.Message, true);
            }

            base.Execute();
        }
    }
}
