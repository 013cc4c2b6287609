namespace TFELauncher
{
	partial class LaunchForm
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
			this.labelStatus = new System.Windows.Forms.Label();
			this.labelData = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.progressBarTotal = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// labelStatus
			// 
			this.labelStatus.Location = new System.Drawing.Point(12, 9);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(460, 20);
			this.labelStatus.TabIndex = 0;
			// 
			// labelData
			// 
			this.labelData.AutoEllipsis = true;
			this.labelData.Location = new System.Drawing.Point(12, 32);
			this.labelData.Name = "labelData";
			this.labelData.Size = new System.Drawing.Size(460, 20);
			this.labelData.TabIndex = 1;
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 58);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(460, 23);
			this.progressBar.TabIndex = 2;
			// 
			// progressBarTotal
			// 
			this.progressBarTotal.Location = new System.Drawing.Point(12, 87);
			this.progressBarTotal.Name = "progressBarTotal";
			this.progressBarTotal.Size = new System.Drawing.Size(460, 23);
			this.progressBarTotal.TabIndex = 3;
			// 
			// LaunchForm
			// 
			this.ClientSize = new System.Drawing.Size(484, 122);
			this.Controls.Add(this.labelStatus);
			this.Controls.Add(this.labelData);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.progressBarTotal);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "LaunchForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TFE Launcher";
			this.ResumeLayout(false);

		}

		#endregion

		public System.Windows.Forms.Label labelStatus;
		public System.Windows.Forms.Label labelData;
		public System.Windows.Forms.ProgressBar progressBar;
		public System.Windows.Forms.ProgressBar progressBarTotal;
	}
}
