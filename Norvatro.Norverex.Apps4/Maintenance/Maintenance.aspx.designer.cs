namespace Norvatro.Norverex.Apps4.Maintenance {
    /// <summary>
    /// Maintenance
    /// </summary>
    /// <remarks>
    /// To modify move field declaration from designer file to code-behind file.
    /// </remarks>
    public partial class Maintenance {

        /// <summary>
        /// form1 control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Button1 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button Button1;

        /// <summary>
        /// Button2 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button Button2;

        /// <summary>
        /// LblRetourTest control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label LblRetourTest;

        /// <summary>
        /// CheckBoxReprise control.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxReprise;

        /// <summary>
        /// CheckBoxPurge control.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxPurge;

        /// <summary>
        /// CheckBoxClear control.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxClear;

        /// <summary>
        /// btMaintenance control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button btMaintenance;

        /// <summary>
        /// label1 control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label label1;

        /// <summary>
        /// LabelError control.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label LabelError;
    }
}
