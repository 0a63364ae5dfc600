namespace Mivirio.Data
{
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Summary description for FrmProgressBar.
	/// </summary>
	public class FrmProgressBar : System.Windows.Forms.Form
	{
		/// <summary>
		/// Public so the caller can drive the bar directly. It sits below Lab_Progress in a 320x61
		/// client area.
		/// </summary>
		public System.Windows.Forms.ProgressBar progressBar1;
		public System.Windows.Forms.Label Lab_Progress;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FrmProgressBar()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Stays null here because InitializeComponent adds no components that need
				// disposing.
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.Lab_Progress = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(8, 32);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(304, 23);
			this.progressBar1.TabIndex = 0;
			// 
			// Lab_Progress
			// 
			this.Lab_Progress.Location = new System.Drawing.Point(8, 8);
			this.Lab_Progress.Name = "Lab_Progress";
			this.Lab_Progress.Size = new System.Drawing.Size(304, 16);
			this.Lab_Progress.TabIndex = 1;
			// 
			// FrmProgressBar
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(320, 61);
			this.Controls.Add(this.Lab_Progress);
			this.Controls.Add(this.progressBar1);
			this.Name = "FrmProgressBar";
			this.Text = "ProgressBar";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
