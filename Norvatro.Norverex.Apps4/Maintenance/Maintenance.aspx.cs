/*
 * Runs maintenance actions through one MaintenanceControleur kept in HttpRuntime.Cache, so all
 * requests reuse the same instance. Each handler calls the controller and then shows its LastError
 * when the call returns false, or clears the error text when it returns true.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Norvatro.Norverex.Apps4.Core.Maintenance;
using Norvatro.Norverex.Apps4.Core.Page;

namespace Norvatro.Norverex.Apps4.Maintenance
{
    public partial class Maintenance : PageMaintenance
    {
        /// <summary>
        /// Creates the controller when the cache has no entry under the type's full name, for
        /// example after eviction, and returns the cached instance.
        /// </summary>
        private MaintenanceControleur Controleur
        {
            get
            {
                if (HttpRuntime.Cache[typeof(MaintenanceControleur).FullName] == null)
                {
                    HttpRuntime.Cache[typeof(MaintenanceControleur).FullName] = new MaintenanceControleur();
                }

                return HttpRuntime.Cache[typeof(MaintenanceControleur).FullName] as MaintenanceControleur;
            }
        }


        protected void Button1_Click(object sender, EventArgs e)
        {
            var resultat = Controleur.TestConnection();
            LblRetourTest.Text = resultat ? "OK" : "KO";
            // LastError is read from the cached instance right after the failed call.
            LabelError.Text = resultat ? "" : Controleur.LastError;
        }

        protected void Button2_Click(object sender, EventArgs e)
        {
            var resultat = Controleur.TestConnectionWs();
            LblRetourTest.Text = resultat ? "OK" : "KO";
            LabelError.Text = resultat ? "" : Controleur.LastError;
        }

        protected void btMaintenance_Click(object sender, EventArgs e)
        {
            // The checkboxes are passed in the order clear, reprise, purge, and LblRetourTest is
            // left unchanged here.
            var resultat = Controleur.Maintenance(CheckBoxClear.Checked, CheckBoxReprise.Checked, CheckBoxPurge.Checked);
            LabelError.Text = resultat ? "" : Controleur.LastError;
        }
    }
}
