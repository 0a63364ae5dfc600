using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Norvatro.Norverex.Apps4.Core;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.Page;
using Norvatro.Norverex.Apps4.Core.Query;
using Norvatro.Norverex.Apps4.Core.Query.Actions;
using Norvatro.Norverex.Apps4.Core.Query.Cache;
using Norvatro.Norverex.Apps4.Core.Query.Common;
using Norvatro.Norverex.Apps4.Core.Query.Exceptions;
using Norvatro.Norverex.Apps4.Core.Query.Source;
using Norvatro.Norverex.Apps4.Core.Utile;
using Norvatro.Norverex.DataProvider;
using Norvatro.Norverex.Apps4.Core.Plan;
using Norvatro.Norverex.Apps4.Core.ExceptionLog;
using Norvatro.Norverex.Apps4.Core.SousSurplus;

namespace Norvatro.Norverex.Apps4
{
    public partial class Index : PageIndex
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            Execute();
        }
    }


}
