/*
 * A Windows Forms control for editing a SQL Server connection string, which also supplies a data
 * source, a SQL driver and a relational source built from that string. The constructor loads the
 * given string into a connection-string builder and binds the check boxes and text boxes to its
 * properties. When a bound control is validated, its edits are compared with the last string seen.
 * If the string changed, the cached data source is marked stale and ConnectionStringChanged is
 * raised. DataSource rebuilds the cached SqlDataSource only after such a change.
 */
using System;
using System.Data;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;


namespace Mivirio.Data.SqlClient
{
	[DataSourceBuilder(@"SqlServer", @"SqlConEditor")]
	public class SqlDataSourceBuilder : System.Windows.Forms.UserControl, IDataSourceBuilder
	{
		private System.Windows.Forms.CheckBox checkBoxIntegratedSecurity;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label labelServer;
		private System.Windows.Forms.TextBox textBoxDatabase;
		private System.Windows.Forms.TextBox textBoxServer;
		private System.Windows.Forms.GroupBox groupBoxAuthentication;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.Label labelLogin;
		private System.Windows.Forms.CheckBox checkBoxTrustedConnection;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.TextBox textBoxLogin;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Kept only so OnLoad can tell whether the control started with no connection string.
		/// </summary>
		private string initConnectionString = null;
		private SqlDataSource sqlDataSource = null;
		/// <summary>
		/// The bound controls write into this builder, and control_Validated and DataSource read
		/// its ConnectionString.
		/// </summary>
		private SqlConnectionStringBuilder connectionStringBuilder;
		private ISqlDriver sqlDriver;

		public SqlDataSourceBuilder(string connectionString)
		{
			//
			// Required for Windows Form Designer support
			//
			try
			{
				InitializeComponent();
			}
			catch { }

			// A virtual call from the constructor, so a subclass override runs before the
			// subclass's own constructor body.
			sqlDriver = CreateSqlDriver();
			initConnectionString = connectionString;

			connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);

			// Each binding ties a control property to the builder property named here, so edits
			// reach the builder when a control validates.
			checkBoxIntegratedSecurity.DataBindings.Add(@"Checked", connectionStringBuilder, @"IntegratedSecurity");
			checkBoxTrustedConnection.DataBindings.Add(@"Checked", connectionStringBuilder, @"TrustedConnection");

			textBoxDatabase.DataBindings.Add(@"Text", connectionStringBuilder, @"Database");
			textBoxServer.DataBindings.Add(@"Text", connectionStringBuilder, @"DataSource");

			textBoxLogin.DataBindings.Add(@"Text", connectionStringBuilder, @"User");
			textBoxPassword.DataBindings.Add(@"Text", connectionStringBuilder, @"Password");
		}

		protected virtual ISqlDriver CreateSqlDriver() {
			return new TransactSqlDriver();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SqlDataSourceBuilder));
			this.checkBoxIntegratedSecurity = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.labelServer = new System.Windows.Forms.Label();
			this.textBoxDatabase = new System.Windows.Forms.TextBox();
			this.textBoxServer = new System.Windows.Forms.TextBox();
			this.groupBoxAuthentication = new System.Windows.Forms.GroupBox();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.textBoxLogin = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.labelLogin = new System.Windows.Forms.Label();
			this.checkBoxTrustedConnection = new System.Windows.Forms.CheckBox();
			this.groupBoxAuthentication.SuspendLayout();
			this.SuspendLayout();
			// 
			// checkBoxIntegratedSecurity
			// 
			this.checkBoxIntegratedSecurity.AccessibleDescription = resources.GetString("checkBoxIntegratedSecurity.AccessibleDescription");
			this.checkBoxIntegratedSecurity.AccessibleName = resources.GetString("checkBoxIntegratedSecurity.AccessibleName");
			this.checkBoxIntegratedSecurity.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("checkBoxIntegratedSecurity.Anchor")));
			this.checkBoxIntegratedSecurity.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("checkBoxIntegratedSecurity.Appearance")));
			this.checkBoxIntegratedSecurity.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("checkBoxIntegratedSecurity.BackgroundImage")));
			this.checkBoxIntegratedSecurity.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxIntegratedSecurity.CheckAlign")));
			this.checkBoxIntegratedSecurity.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("checkBoxIntegratedSecurity.Dock")));
			this.checkBoxIntegratedSecurity.Enabled = ((bool)(resources.GetObject("checkBoxIntegratedSecurity.Enabled")));
			this.checkBoxIntegratedSecurity.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("checkBoxIntegratedSecurity.FlatStyle")));
			this.checkBoxIntegratedSecurity.Font = ((System.Drawing.Font)(resources.GetObject("checkBoxIntegratedSecurity.Font")));
			this.checkBoxIntegratedSecurity.Image = ((System.Drawing.Image)(resources.GetObject("checkBoxIntegratedSecurity.Image")));
			this.checkBoxIntegratedSecurity.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxIntegratedSecurity.ImageAlign")));
			this.checkBoxIntegratedSecurity.ImageIndex = ((int)(resources.GetObject("checkBoxIntegratedSecurity.ImageIndex")));
			this.checkBoxIntegratedSecurity.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("checkBoxIntegratedSecurity.ImeMode")));
			this.checkBoxIntegratedSecurity.Location = ((System.Drawing.Point)(resources.GetObject("checkBoxIntegratedSecurity.Location")));
			this.checkBoxIntegratedSecurity.Name = "checkBoxIntegratedSecurity";
			this.checkBoxIntegratedSecurity.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("checkBoxIntegratedSecurity.RightToLeft")));
			this.checkBoxIntegratedSecurity.Size = ((System.Drawing.Size)(resources.GetObject("checkBoxIntegratedSecurity.Size")));
			this.checkBoxIntegratedSecurity.TabIndex = ((int)(resources.GetObject("checkBoxIntegratedSecurity.TabIndex")));
			this.checkBoxIntegratedSecurity.Text = resources.GetString("checkBoxIntegratedSecurity.Text");
			this.checkBoxIntegratedSecurity.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxIntegratedSecurity.TextAlign")));
			this.checkBoxIntegratedSecurity.Visible = ((bool)(resources.GetObject("checkBoxIntegratedSecurity.Visible")));
			this.checkBoxIntegratedSecurity.Validated += new System.EventHandler(this.control_Validated);
			this.checkBoxIntegratedSecurity.CheckedChanged += new System.EventHandler(this.checkBoxIntegratedSecurity_CheckedChanged);
			// 
			// label2
			// 
			this.label2.AccessibleDescription = resources.GetString("label2.AccessibleDescription");
			this.label2.AccessibleName = resources.GetString("label2.AccessibleName");
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("label2.Anchor")));
			this.label2.AutoSize = ((bool)(resources.GetObject("label2.AutoSize")));
			this.label2.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("label2.Dock")));
			this.label2.Enabled = ((bool)(resources.GetObject("label2.Enabled")));
			this.label2.Font = ((System.Drawing.Font)(resources.GetObject("label2.Font")));
			this.label2.Image = ((System.Drawing.Image)(resources.GetObject("label2.Image")));
			this.label2.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("label2.ImageAlign")));
			this.label2.ImageIndex = ((int)(resources.GetObject("label2.ImageIndex")));
			this.label2.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("label2.ImeMode")));
			this.label2.Location = ((System.Drawing.Point)(resources.GetObject("label2.Location")));
			this.label2.Name = "label2";
			this.label2.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("label2.RightToLeft")));
			this.label2.Size = ((System.Drawing.Size)(resources.GetObject("label2.Size")));
			this.label2.TabIndex = ((int)(resources.GetObject("label2.TabIndex")));
			this.label2.Text = resources.GetString("label2.Text");
			this.label2.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("label2.TextAlign")));
			this.label2.Visible = ((bool)(resources.GetObject("label2.Visible")));
			// 
			// labelServer
			// 
			this.labelServer.AccessibleDescription = resources.GetString("labelServer.AccessibleDescription");
			this.labelServer.AccessibleName = resources.GetString("labelServer.AccessibleName");
			this.labelServer.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelServer.Anchor")));
			this.labelServer.AutoSize = ((bool)(resources.GetObject("labelServer.AutoSize")));
			this.labelServer.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelServer.Dock")));
			this.labelServer.Enabled = ((bool)(resources.GetObject("labelServer.Enabled")));
			this.labelServer.Font = ((System.Drawing.Font)(resources.GetObject("labelServer.Font")));
			this.labelServer.Image = ((System.Drawing.Image)(resources.GetObject("labelServer.Image")));
			this.labelServer.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelServer.ImageAlign")));
			this.labelServer.ImageIndex = ((int)(resources.GetObject("labelServer.ImageIndex")));
			this.labelServer.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelServer.ImeMode")));
			this.labelServer.Location = ((System.Drawing.Point)(resources.GetObject("labelServer.Location")));
			this.labelServer.Name = "labelServer";
			this.labelServer.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelServer.RightToLeft")));
			this.labelServer.Size = ((System.Drawing.Size)(resources.GetObject("labelServer.Size")));
			this.labelServer.TabIndex = ((int)(resources.GetObject("labelServer.TabIndex")));
			this.labelServer.Text = resources.GetString("labelServer.Text");
			this.labelServer.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelServer.TextAlign")));
			this.labelServer.Visible = ((bool)(resources.GetObject("labelServer.Visible")));
			// 
			// textBoxDatabase
			// 
			this.textBoxDatabase.AccessibleDescription = resources.GetString("textBoxDatabase.AccessibleDescription");
			this.textBoxDatabase.AccessibleName = resources.GetString("textBoxDatabase.AccessibleName");
			this.textBoxDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("textBoxDatabase.Anchor")));
			this.textBoxDatabase.AutoSize = ((bool)(resources.GetObject("textBoxDatabase.AutoSize")));
			this.textBoxDatabase.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("textBoxDatabase.BackgroundImage")));
			this.textBoxDatabase.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxDatabase.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("textBoxDatabase.Dock")));
			this.textBoxDatabase.Enabled = ((bool)(resources.GetObject("textBoxDatabase.Enabled")));
			this.textBoxDatabase.Font = ((System.Drawing.Font)(resources.GetObject("textBoxDatabase.Font")));
			this.textBoxDatabase.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("textBoxDatabase.ImeMode")));
			this.textBoxDatabase.Location = ((System.Drawing.Point)(resources.GetObject("textBoxDatabase.Location")));
			this.textBoxDatabase.MaxLength = ((int)(resources.GetObject("textBoxDatabase.MaxLength")));
			this.textBoxDatabase.Multiline = ((bool)(resources.GetObject("textBoxDatabase.Multiline")));
			this.textBoxDatabase.Name = "textBoxDatabase";
			this.textBoxDatabase.PasswordChar = ((char)(resources.GetObject("textBoxDatabase.PasswordChar")));
			this.textBoxDatabase.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("textBoxDatabase.RightToLeft")));
			this.textBoxDatabase.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("textBoxDatabase.ScrollBars")));
			this.textBoxDatabase.Size = ((System.Drawing.Size)(resources.GetObject("textBoxDatabase.Size")));
			this.textBoxDatabase.TabIndex = ((int)(resources.GetObject("textBoxDatabase.TabIndex")));
			this.textBoxDatabase.Text = resources.GetString("textBoxDatabase.Text");
			this.textBoxDatabase.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("textBoxDatabase.TextAlign")));
			this.textBoxDatabase.Visible = ((bool)(resources.GetObject("textBoxDatabase.Visible")));
			this.textBoxDatabase.WordWrap = ((bool)(resources.GetObject("textBoxDatabase.WordWrap")));
			this.textBoxDatabase.Validated += new System.EventHandler(this.control_Validated);
			// 
			// textBoxServer
			// 
			this.textBoxServer.AccessibleDescription = resources.GetString("textBoxServer.AccessibleDescription");
			this.textBoxServer.AccessibleName = resources.GetString("textBoxServer.AccessibleName");
			this.textBoxServer.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("textBoxServer.Anchor")));
			this.textBoxServer.AutoSize = ((bool)(resources.GetObject("textBoxServer.AutoSize")));
			this.textBoxServer.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("textBoxServer.BackgroundImage")));
			this.textBoxServer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxServer.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("textBoxServer.Dock")));
			this.textBoxServer.Enabled = ((bool)(resources.GetObject("textBoxServer.Enabled")));
			this.textBoxServer.Font = ((System.Drawing.Font)(resources.GetObject("textBoxServer.Font")));
			this.textBoxServer.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("textBoxServer.ImeMode")));
			this.textBoxServer.Location = ((System.Drawing.Point)(resources.GetObject("textBoxServer.Location")));
			this.textBoxServer.MaxLength = ((int)(resources.GetObject("textBoxServer.MaxLength")));
			this.textBoxServer.Multiline = ((bool)(resources.GetObject("textBoxServer.Multiline")));
			this.textBoxServer.Name = "textBoxServer";
			this.textBoxServer.PasswordChar = ((char)(resources.GetObject("textBoxServer.PasswordChar")));
			this.textBoxServer.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("textBoxServer.RightToLeft")));
			this.textBoxServer.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("textBoxServer.ScrollBars")));
			this.textBoxServer.Size = ((System.Drawing.Size)(resources.GetObject("textBoxServer.Size")));
			this.textBoxServer.TabIndex = ((int)(resources.GetObject("textBoxServer.TabIndex")));
			this.textBoxServer.Text = resources.GetString("textBoxServer.Text");
			this.textBoxServer.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("textBoxServer.TextAlign")));
			this.textBoxServer.Visible = ((bool)(resources.GetObject("textBoxServer.Visible")));
			this.textBoxServer.WordWrap = ((bool)(resources.GetObject("textBoxServer.WordWrap")));
			this.textBoxServer.Validated += new System.EventHandler(this.control_Validated);
			// 
			// groupBoxAuthentication
			// 
			this.groupBoxAuthentication.AccessibleDescription = resources.GetString("groupBoxAuthentication.AccessibleDescription");
			this.groupBoxAuthentication.AccessibleName = resources.GetString("groupBoxAuthentication.AccessibleName");
			this.groupBoxAuthentication.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("groupBoxAuthentication.Anchor")));
			this.groupBoxAuthentication.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("groupBoxAuthentication.BackgroundImage")));
			this.groupBoxAuthentication.Controls.Add(this.textBoxPassword);
			this.groupBoxAuthentication.Controls.Add(this.textBoxLogin);
			this.groupBoxAuthentication.Controls.Add(this.labelPassword);
			this.groupBoxAuthentication.Controls.Add(this.labelLogin);
			this.groupBoxAuthentication.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("groupBoxAuthentication.Dock")));
			this.groupBoxAuthentication.Enabled = ((bool)(resources.GetObject("groupBoxAuthentication.Enabled")));
			this.groupBoxAuthentication.Font = ((System.Drawing.Font)(resources.GetObject("groupBoxAuthentication.Font")));
			this.groupBoxAuthentication.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("groupBoxAuthentication.ImeMode")));
			this.groupBoxAuthentication.Location = ((System.Drawing.Point)(resources.GetObject("groupBoxAuthentication.Location")));
			this.groupBoxAuthentication.Name = "groupBoxAuthentication";
			this.groupBoxAuthentication.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("groupBoxAuthentication.RightToLeft")));
			this.groupBoxAuthentication.Size = ((System.Drawing.Size)(resources.GetObject("groupBoxAuthentication.Size")));
			this.groupBoxAuthentication.TabIndex = ((int)(resources.GetObject("groupBoxAuthentication.TabIndex")));
			this.groupBoxAuthentication.TabStop = false;
			this.groupBoxAuthentication.Text = resources.GetString("groupBoxAuthentication.Text");
			this.groupBoxAuthentication.Visible = ((bool)(resources.GetObject("groupBoxAuthentication.Visible")));
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.AccessibleDescription = resources.GetString("textBoxPassword.AccessibleDescription");
			this.textBoxPassword.AccessibleName = resources.GetString("textBoxPassword.AccessibleName");
			this.textBoxPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("textBoxPassword.Anchor")));
			this.textBoxPassword.AutoSize = ((bool)(resources.GetObject("textBoxPassword.AutoSize")));
			this.textBoxPassword.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("textBoxPassword.BackgroundImage")));
			this.textBoxPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxPassword.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("textBoxPassword.Dock")));
			this.textBoxPassword.Enabled = ((bool)(resources.GetObject("textBoxPassword.Enabled")));
			this.textBoxPassword.Font = ((System.Drawing.Font)(resources.GetObject("textBoxPassword.Font")));
			this.textBoxPassword.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("textBoxPassword.ImeMode")));
			this.textBoxPassword.Location = ((System.Drawing.Point)(resources.GetObject("textBoxPassword.Location")));
			this.textBoxPassword.MaxLength = ((int)(resources.GetObject("textBoxPassword.MaxLength")));
			this.textBoxPassword.Multiline = ((bool)(resources.GetObject("textBoxPassword.Multiline")));
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = ((char)(resources.GetObject("textBoxPassword.PasswordChar")));
			this.textBoxPassword.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("textBoxPassword.RightToLeft")));
			this.textBoxPassword.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("textBoxPassword.ScrollBars")));
			this.textBoxPassword.Size = ((System.Drawing.Size)(resources.GetObject("textBoxPassword.Size")));
			this.textBoxPassword.TabIndex = ((int)(resources.GetObject("textBoxPassword.TabIndex")));
			this.textBoxPassword.Text = resources.GetString("textBoxPassword.Text");
			this.textBoxPassword.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("textBoxPassword.TextAlign")));
			this.textBoxPassword.Visible = ((bool)(resources.GetObject("textBoxPassword.Visible")));
			this.textBoxPassword.WordWrap = ((bool)(resources.GetObject("textBoxPassword.WordWrap")));
			this.textBoxPassword.Validated += new System.EventHandler(this.control_Validated);
			// 
			// textBoxLogin
			// 
			this.textBoxLogin.AccessibleDescription = resources.GetString("textBoxLogin.AccessibleDescription");
			this.textBoxLogin.AccessibleName = resources.GetString("textBoxLogin.AccessibleName");
			this.textBoxLogin.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("textBoxLogin.Anchor")));
			this.textBoxLogin.AutoSize = ((bool)(resources.GetObject("textBoxLogin.AutoSize")));
			this.textBoxLogin.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("textBoxLogin.BackgroundImage")));
			this.textBoxLogin.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxLogin.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("textBoxLogin.Dock")));
			this.textBoxLogin.Enabled = ((bool)(resources.GetObject("textBoxLogin.Enabled")));
			this.textBoxLogin.Font = ((System.Drawing.Font)(resources.GetObject("textBoxLogin.Font")));
			this.textBoxLogin.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("textBoxLogin.ImeMode")));
			this.textBoxLogin.Location = ((System.Drawing.Point)(resources.GetObject("textBoxLogin.Location")));
			this.textBoxLogin.MaxLength = ((int)(resources.GetObject("textBoxLogin.MaxLength")));
			this.textBoxLogin.Multiline = ((bool)(resources.GetObject("textBoxLogin.Multiline")));
			this.textBoxLogin.Name = "textBoxLogin";
			this.textBoxLogin.PasswordChar = ((char)(resources.GetObject("textBoxLogin.PasswordChar")));
			this.textBoxLogin.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("textBoxLogin.RightToLeft")));
			this.textBoxLogin.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("textBoxLogin.ScrollBars")));
			this.textBoxLogin.Size = ((System.Drawing.Size)(resources.GetObject("textBoxLogin.Size")));
			this.textBoxLogin.TabIndex = ((int)(resources.GetObject("textBoxLogin.TabIndex")));
			this.textBoxLogin.Text = resources.GetString("textBoxLogin.Text");
			this.textBoxLogin.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("textBoxLogin.TextAlign")));
			this.textBoxLogin.Visible = ((bool)(resources.GetObject("textBoxLogin.Visible")));
			this.textBoxLogin.WordWrap = ((bool)(resources.GetObject("textBoxLogin.WordWrap")));
			this.textBoxLogin.Validated += new System.EventHandler(this.control_Validated);
			// 
			// labelPassword
			// 
			this.labelPassword.AccessibleDescription = resources.GetString("labelPassword.AccessibleDescription");
			this.labelPassword.AccessibleName = resources.GetString("labelPassword.AccessibleName");
			this.labelPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelPassword.Anchor")));
			this.labelPassword.AutoSize = ((bool)(resources.GetObject("labelPassword.AutoSize")));
			this.labelPassword.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelPassword.Dock")));
			this.labelPassword.Enabled = ((bool)(resources.GetObject("labelPassword.Enabled")));
			this.labelPassword.Font = ((System.Drawing.Font)(resources.GetObject("labelPassword.Font")));
			this.labelPassword.Image = ((System.Drawing.Image)(resources.GetObject("labelPassword.Image")));
			this.labelPassword.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelPassword.ImageAlign")));
			this.labelPassword.ImageIndex = ((int)(resources.GetObject("labelPassword.ImageIndex")));
			this.labelPassword.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelPassword.ImeMode")));
			this.labelPassword.Location = ((System.Drawing.Point)(resources.GetObject("labelPassword.Location")));
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelPassword.RightToLeft")));
			this.labelPassword.Size = ((System.Drawing.Size)(resources.GetObject("labelPassword.Size")));
			this.labelPassword.TabIndex = ((int)(resources.GetObject("labelPassword.TabIndex")));
			this.labelPassword.Text = resources.GetString("labelPassword.Text");
			this.labelPassword.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelPassword.TextAlign")));
			this.labelPassword.Visible = ((bool)(resources.GetObject("labelPassword.Visible")));
			// 
			// labelLogin
			// 
			this.labelLogin.AccessibleDescription = resources.GetString("labelLogin.AccessibleDescription");
			this.labelLogin.AccessibleName = resources.GetString("labelLogin.AccessibleName");
			this.labelLogin.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("labelLogin.Anchor")));
			this.labelLogin.AutoSize = ((bool)(resources.GetObject("labelLogin.AutoSize")));
			this.labelLogin.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("labelLogin.Dock")));
			this.labelLogin.Enabled = ((bool)(resources.GetObject("labelLogin.Enabled")));
			this.labelLogin.Font = ((System.Drawing.Font)(resources.GetObject("labelLogin.Font")));
			this.labelLogin.Image = ((System.Drawing.Image)(resources.GetObject("labelLogin.Image")));
			this.labelLogin.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelLogin.ImageAlign")));
			this.labelLogin.ImageIndex = ((int)(resources.GetObject("labelLogin.ImageIndex")));
			this.labelLogin.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("labelLogin.ImeMode")));
			this.labelLogin.Location = ((System.Drawing.Point)(resources.GetObject("labelLogin.Location")));
			this.labelLogin.Name = "labelLogin";
			this.labelLogin.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("labelLogin.RightToLeft")));
			this.labelLogin.Size = ((System.Drawing.Size)(resources.GetObject("labelLogin.Size")));
			this.labelLogin.TabIndex = ((int)(resources.GetObject("labelLogin.TabIndex")));
			this.labelLogin.Text = resources.GetString("labelLogin.Text");
			this.labelLogin.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("labelLogin.TextAlign")));
			this.labelLogin.Visible = ((bool)(resources.GetObject("labelLogin.Visible")));
			// 
			// checkBoxTrustedConnection
			// 
			this.checkBoxTrustedConnection.AccessibleDescription = resources.GetString("checkBoxTrustedConnection.AccessibleDescription");
			this.checkBoxTrustedConnection.AccessibleName = resources.GetString("checkBoxTrustedConnection.AccessibleName");
			this.checkBoxTrustedConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("checkBoxTrustedConnection.Anchor")));
			this.checkBoxTrustedConnection.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("checkBoxTrustedConnection.Appearance")));
			this.checkBoxTrustedConnection.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("checkBoxTrustedConnection.BackgroundImage")));
			this.checkBoxTrustedConnection.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxTrustedConnection.CheckAlign")));
			this.checkBoxTrustedConnection.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("checkBoxTrustedConnection.Dock")));
			this.checkBoxTrustedConnection.Enabled = ((bool)(resources.GetObject("checkBoxTrustedConnection.Enabled")));
			this.checkBoxTrustedConnection.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("checkBoxTrustedConnection.FlatStyle")));
			this.checkBoxTrustedConnection.Font = ((System.Drawing.Font)(resources.GetObject("checkBoxTrustedConnection.Font")));
			this.checkBoxTrustedConnection.Image = ((System.Drawing.Image)(resources.GetObject("checkBoxTrustedConnection.Image")));
			this.checkBoxTrustedConnection.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxTrustedConnection.ImageAlign")));
			this.checkBoxTrustedConnection.ImageIndex = ((int)(resources.GetObject("checkBoxTrustedConnection.ImageIndex")));
			this.checkBoxTrustedConnection.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("checkBoxTrustedConnection.ImeMode")));
			this.checkBoxTrustedConnection.Location = ((System.Drawing.Point)(resources.GetObject("checkBoxTrustedConnection.Location")));
			this.checkBoxTrustedConnection.Name = "checkBoxTrustedConnection";
			this.checkBoxTrustedConnection.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("checkBoxTrustedConnection.RightToLeft")));
			this.checkBoxTrustedConnection.Size = ((System.Drawing.Size)(resources.GetObject("checkBoxTrustedConnection.Size")));
			this.checkBoxTrustedConnection.TabIndex = ((int)(resources.GetObject("checkBoxTrustedConnection.TabIndex")));
			this.checkBoxTrustedConnection.Text = resources.GetString("checkBoxTrustedConnection.Text");
			this.checkBoxTrustedConnection.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("checkBoxTrustedConnection.TextAlign")));
			this.checkBoxTrustedConnection.Visible = ((bool)(resources.GetObject("checkBoxTrustedConnection.Visible")));
			this.checkBoxTrustedConnection.Validated += new System.EventHandler(this.control_Validated);
			// 
			// $this
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.Controls.Add(this.checkBoxTrustedConnection);
			this.Controls.Add(this.groupBoxAuthentication);
			this.Controls.Add(this.checkBoxIntegratedSecurity);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.labelServer);
			this.Controls.Add(this.textBoxDatabase);
			this.Controls.Add(this.textBoxServer);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.Name = "SqlDataSourceBuilder";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.Size = ((System.Drawing.Size)(resources.GetObject("$this.Size")));
			this.groupBoxAuthentication.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IDataSourceBuilder メンバ


		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			// Only a null or empty starting string defaults to integrated security; setting
			// Checked raises CheckedChanged, which disables the login group.
			if (initConnectionString == null || initConnectionString == string.Empty)
			{
				checkBoxIntegratedSecurity.Checked = true;
			}
		}

		private void checkBoxIntegratedSecurity_CheckedChanged(object sender, System.EventArgs e)
		{
			this.groupBoxAuthentication.Enabled = !this.checkBoxIntegratedSecurity.Checked; 
		}



		public virtual Control Builder
		{
			get {
				return this;
			}
		}
		public virtual IDataSource DataSource
		{
			get {
				// needReinit starts true, so the first read builds the source; later reads return
				// the same instance until a validated edit sets needReinit again.
				if (needReinit)
				{
					sqlDataSource = new SqlDataSource(connectionStringBuilder.ConnectionString);
					needReinit = false;
				}
				return sqlDataSource;
			}
		}
		public virtual ISqlDriver SqlDriver
		{
			get {
				return sqlDriver;
			}
		}

		public virtual IDbRelationalSource CreateRelationalSource() {
			// Goes through DataSource, so a pending rebuild happens before the string is read.
			return new SqlRelationalSource(DataSource.ConnectionString, SqlDriver);
		}

		/// <summary>
		/// Starts empty, so the first validation after a non-empty string is loaded counts as a
		/// change and raises the event.
		/// </summary>
		private string lastConnectionString = string.Empty;
		private bool needReinit = true;
		private EventHandler onConnectionStringChanged = null;

		/// <summary>
		/// フォームで編集した情報が変更されたときに発生するイベントです。
		/// </summary>
		public event EventHandler ConnectionStringChanged
		{
			// Synchronized locks the instance, so concurrent add and remove calls cannot drop a
			// handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				onConnectionStringChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				onConnectionStringChanged -= value;
			}
		}

		protected virtual void OnConnectionStringChanged()
		{
			// Set before the handlers run, so a handler that reads DataSource gets one rebuilt
			// from the new string.
			needReinit = true;
			if (onConnectionStringChanged != null)
				onConnectionStringChanged(this, EventArgs.Empty);
		}
		#endregion

		private void control_Validated(object sender, System.EventArgs e) {
			// The whole string is compared, so a control that is validated without an effective
			// edit raises nothing.
			if (lastConnectionString != connectionStringBuilder.ConnectionString)
			{
				lastConnectionString = connectionStringBuilder.ConnectionString;
				OnConnectionStringChanged();
			}
		}


	}

}
