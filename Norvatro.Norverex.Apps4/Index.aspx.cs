/*
 * Hands every load of the page, first display or postback, to the Execute method inherited from
 * PageIndex.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Norvatro.Norverex.Apps4.Core;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.Page;
using Norvatro.Norverex.DataProvider;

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
