/*
 * Test page that builds Index.aspx URLs from text boxes or the fakeIp app setting and redirects
 * the browser to them over http on the current host. Page_Load runs before any click handler, so
 * the client address and the setting are always read first. The two fake-IP boxes are filled only
 * on first display, so edits made in them survive postbacks.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Norvatro.Norverex.Apps4.Maintenance
{
    public partial class TestActions : System.Web.UI.Page
    {

        /// <summary>
        /// Set from the client address on each load and used when the fakeIp setting is empty or
        /// missing.
        /// </summary>
        private string adresseLocal;
        private string fakeIp;

        protected void Page_Load(object sender, EventArgs e)
        {
            adresseLocal = Context.Request.UserHostAddress;
            fakeIp = ConfigurationManager.AppSettings["fakeIp"];
            if (!IsPostBack)
            {
                txtFakeIp.Text = fakeIp;
                txtFakeIp_63.Text = fakeIp;
            }
        }

        protected void btnActionDate_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(fakeIp))
            {
                // The same value fills both se and fakeIp, because the format uses {0} twice;
                // Authority keeps the host and any non-default port.
                Context.Response.Redirect("http://" + System.Web.HttpContext.Current.Request.Url.Authority + string.Format("/Index.aspx?pa=11&se={0}&fakeIp={0}", fakeIp));
            }
            else
            {
                Context.Response.Redirect("http://" + System.Web.HttpContext.Current.Request.Url.Authority + string.Format("/Index.aspx?pa=11&se={0}&fakeIp={0}", adresseLocal));
            }
        }
        protected void btnActionDelta_Click(object sender, EventArgs e)
        {
            // Only txtSe and txtFakeIp are required; an empty txtId gives an empty id parameter.
            if (!string.IsNullOrEmpty(txtSe.Text)&& !string.IsNullOrEmpty(txtFakeIp.Text))
            {
                Context.Response.Redirect("http://" + System.Web.HttpContext.Current.Request.Url.Authority + string.Format("/Index.aspx?pa=51&se={0}&fakeIp={1}&dt=1&id={2}", txtSe.Text, txtFakeIp.Text, txtId.Text));
            }
            else
            {
                // Shows a browser alert and does not redirect.
                Page.ClientScript.RegisterStartupScript(GetType(), "al", "alert('Merci de remplir les paramètres')", true);
            }
        }

        protected void btnActionCompostage_Click(object sender, EventArgs e)
        {
            var da = txtDa_63.Text;
            var ba = txtBa_63.Text;
            var id = txtId_63.Text;
            // For example, da "A", bar code "123" and id "7" give "A123:7".
            var masque = da + txtCodebarre_63.Text + ":" + id;
            // This local reads the text box and hides the field loaded from configuration.
            var fakeIp = txtFakeIp_63.Text;

            // Only da, ba, id, cl and fakeIp vary; text values are inserted as typed, without URL
            // encoding.
            Context.Response.Redirect("http://" + System.Web.HttpContext.Current.Request.Url.Authority + string.Format("/Index.aspx?se=ET1000777&pa=63&fv=2&zo=0&mf=99&pw=PASSWORD_HASH_PLACEHOLDER&ta=&tp=&lg=x&si=00000000-0000-0000-0000-000000000000&dt=1&da={0}&ba={1}&id={2}&cl={3}&fakeIp={4}", da,ba,id,masque,fakeIp));
        }
    }
}
