namespace TFELauncher
{
	partial class TFEMain
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.LaActivated = new System.Windows.Forms.Label();
			this.buttonTFE = new System.Windows.Forms.Button();
			this.buttonTAD = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// LaActivated
			// 
			this.LaActivated.Location = new System.Drawing.Point(12, 9);
			this.LaActivated.Name = "LaActivated";
			this.LaActivated.Size = new System.Drawing.Size(260, 20);
			this.LaActivated.TabIndex = 0;
			this.LaActivated.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// buttonTFE
			// 
			this.buttonTFE.Location = new System.Drawing.Point(12, 40);
			this.buttonTFE.Name = "buttonTFE";
			this.buttonTFE.Size = new System.Drawing.Size(125, 30);
			this.buttonTFE.TabIndex = 1;
			this.buttonTFE.Text = "Start TFE";
			this.buttonTFE.Click += new System.EventHandler(this.buttonTFE_Click);
			// 
			// buttonTAD
			// 
			this.buttonTAD.Location = new System.Drawing.Point(147, 40);
			this.buttonTAD.Name = "buttonTAD";
			this.buttonTAD.Size = new System.Drawing.Size(125, 30);
			this.buttonTAD.TabIndex = 2;
			this.buttonTAD.Text = "Start TAD";
			this.buttonTAD.Click += new System.EventHandler(this.buttonTAD_Click);
			// 
			// TFEMain
			// 
			this.ClientSize = new System.Drawing.Size(284, 82);
			this.Controls.Add(this.LaActivated);
			this.Controls.Add(this.buttonTFE);
			this.Controls.Add(this.buttonTAD);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "TFEMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TFE Launcher";
			this.ResumeLayout(false);

		}

		#endregion

		public System.Windows.Forms.Label LaActivated;
		private System.Windows.Forms.Button buttonTFE;
		private System.Windows.Forms.Button buttonTAD;
	}
}
