/*
 * An empty page class that adds nothing to System.Web.UI.Page.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Norvatro.Norverex.DataProvider;
using Norvatro.Norverex.Apps4.Core.Maintenance;

namespace Norvatro.Norverex.Apps4.Core.Page
{
    public class PageMaintenance : System.Web.UI.Page
    {
    }
}
