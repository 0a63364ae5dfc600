namespace Norvatro.Norverex.Apps4.Maintenance {
    /// <summary>
    /// TestActions
    /// </summary>
    /// <remarks>
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public partial class TestActions {

        /// <summary>
        /// form1 control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// btnActionDate control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button btnActionDate;

        /// <summary>
        /// txtSe control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtSe;

        /// <summary>
        /// txtFakeIp control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtFakeIp;

        /// <summary>
        /// txtId control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtId;

        /// <summary>
        /// txtDt control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtDt;

        /// <summary>
        /// btnActionDelta control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button btnActionDelta;

        /// <summary>
        /// txtDa_63 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtDa_63;

        /// <summary>
        /// txtBa_63 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtBa_63;

        /// <summary>
        /// txtId_63 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtId_63;

        /// <summary>
        /// txtCodebarre_63 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtCodebarre_63;

        /// <summary>
        /// txtFakeIp_63 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.TextBox txtFakeIp_63;

        /// <summary>
        /// btnActionCompostage control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button btnActionCompostage;
    }
}
