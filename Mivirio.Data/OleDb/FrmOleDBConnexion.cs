/*
 * Dialog that shows a connection string read-only and collects a schema filter, a table filter and
 * a namespace, which callers read from the public text boxes once ShowDialog returns. The OK
 * button is the way the dialog reports acceptance. Closing the window any other way makes
 * ShowDialog return Cancel. A Main entry point also lets the form run as a standalone application.
 */
namespace Mivirio.Data.OleDb
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;

	/// <summary>
	/// Description résumée de OleDBConnexion.
	/// </summary>
	public class FrmOleDBConnexion : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Public so the caller can read the schema filter after the dialog closes.
		/// </summary>
		public System.Windows.Forms.TextBox Txt_Schema;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.TextBox Txt_Table;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton Rb_Oracle;
		private System.Windows.Forms.RadioButton Rb_SQLServer;
		private System.Windows.Forms.TextBox Txt_NomFichier;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnOk;
		public System.Windows.Forms.TextBox Txt_NameSpace;
		private System.Windows.Forms.Label label5;
		/// <summary>
		/// The caller fills this before ShowDialog; it is read-only, so the user can see the string
		/// but not edit it.
		/// </summary>
		public System.Windows.Forms.TextBox tbxConnectionString;


		/// <summary>
		/// Variable requise par le Concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FrmOleDBConnexion()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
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

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.Txt_Schema = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.Txt_Table = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.Rb_SQLServer = new System.Windows.Forms.RadioButton();
			this.Rb_Oracle = new System.Windows.Forms.RadioButton();
			this.tbxConnectionString = new System.Windows.Forms.TextBox();
			this.Txt_NomFichier = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btnOk = new System.Windows.Forms.Button();
			this.Txt_NameSpace = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(264, 328);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(152, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Extract Schema";
			this.button1.Visible = false;
			// 
			// Txt_Schema
			// 
			this.Txt_Schema.Location = new System.Drawing.Point(3, 16);
			this.Txt_Schema.Name = "Txt_Schema";
			this.Txt_Schema.TabIndex = 1;
			this.Txt_Schema.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.TabIndex = 2;
			this.label1.Text = "Schema :";
			// 
			// Txt_Table
			// 
			this.Txt_Table.Location = new System.Drawing.Point(112, 16);
			this.Txt_Table.Name = "Txt_Table";
			this.Txt_Table.TabIndex = 3;
			this.Txt_Table.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(111, 0);
			this.label2.Name = "label2";
			this.label2.TabIndex = 4;
			this.label2.Text = "Table :";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.Rb_SQLServer);
			this.groupBox1.Controls.Add(this.Rb_Oracle);
			this.groupBox1.Location = new System.Drawing.Point(0, 288);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "groupBox1";
			this.groupBox1.Visible = false;
			// 
			// Rb_SQLServer
			// 
			this.Rb_SQLServer.Location = new System.Drawing.Point(16, 48);
			this.Rb_SQLServer.Name = "Rb_SQLServer";
			this.Rb_SQLServer.TabIndex = 1;
			this.Rb_SQLServer.Text = "Sql Server";
			// 
			// Rb_Oracle
			// 
			this.Rb_Oracle.Checked = true;
			this.Rb_Oracle.Location = new System.Drawing.Point(16, 24);
			this.Rb_Oracle.Name = "Rb_Oracle";
			this.Rb_Oracle.TabIndex = 0;
			this.Rb_Oracle.TabStop = true;
			this.Rb_Oracle.Text = "Oracle";
			// 
			// tbxConnectionString
			// 
			this.tbxConnectionString.Location = new System.Drawing.Point(0, 80);
			this.tbxConnectionString.Multiline = true;
			this.tbxConnectionString.Name = "tbxConnectionString";
			this.tbxConnectionString.ReadOnly = true;
			this.tbxConnectionString.Size = new System.Drawing.Size(424, 88);
			this.tbxConnectionString.TabIndex = 7;
			this.tbxConnectionString.Text = "";
			// 
			// Txt_NomFichier
			// 
			this.Txt_NomFichier.Location = new System.Drawing.Point(0, 272);
			this.Txt_NomFichier.Name = "Txt_NomFichier";
			this.Txt_NomFichier.Size = new System.Drawing.Size(624, 20);
			this.Txt_NomFichier.TabIndex = 8;
			this.Txt_NomFichier.Text = @"C:\Documents and Settings\Utilisateur\Bureau\Toto.xml";
			this.Txt_NomFichier.Visible = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(0, 256);
			this.label3.Name = "label3";
			this.label3.TabIndex = 2;
			this.label3.Text = "Fichier sortie :";
			this.label3.Visible = false;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(0, 120);
			this.label4.Name = "label4";
			this.label4.TabIndex = 2;
			this.label4.Text = "Connexion string :";
			this.label4.Visible = false;
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(40, 184);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(88, 23);
			this.btnOk.TabIndex = 12;
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// Txt_NameSpace
			// 
			this.Txt_NameSpace.Location = new System.Drawing.Point(0, 56);
			this.Txt_NameSpace.Name = "Txt_NameSpace";
			this.Txt_NameSpace.Size = new System.Drawing.Size(216, 20);
			this.Txt_NameSpace.TabIndex = 13;
			this.Txt_NameSpace.Text = "";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(0, 40);
			this.label5.Name = "label5";
			this.label5.TabIndex = 14;
			this.label5.Text = "NameSpace :";
			// 
			// FrmOleDBConnexion
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(432, 229);
			this.Controls.Add(this.Txt_NameSpace);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.Txt_Table);
			this.Controls.Add(this.Txt_Schema);
			this.Controls.Add(this.Txt_NomFichier);
			this.Controls.Add(this.tbxConnectionString);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label4);
			this.Name = "FrmOleDBConnexion";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Point d'entrée principal de l'application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new FrmOleDBConnexion());
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult before Close makes ShowDialog return OK, and OleDbParser stops
			// when it gets any other result.
			this.DialogResult = DialogResult.OK;
			this.Close();

		}
	}
}
