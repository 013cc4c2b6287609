using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TFELauncher
{
	/// <summary>
	/// The launcher's main window: starts the game with TFE or with its own content (TAD)
	/// </summary>
	public partial class TFEMain : Form
	{
		// true from a click until the game exits or the start is refused
		public bool m_bLaunched;
		private Checkup m_Checkup;

		public TFEMain()
		{
			InitializeComponent();

			LaunchForm formLaunch = new LaunchForm();
			formLaunch.m_TFEMain = this;
			m_Checkup = new Checkup(formLaunch);

			RegistryKey myReg = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("TELVALIN").OpenSubKey("TFE");
			if (myReg.GetValue("TFEActive").ToString() == "0")
				LaActivated.Text = "TFE 1.32 inactive!";
			else
				LaActivated.Text = "TFE 1.32 active!";
		}

		private void buttonTFE_Click(object sender, EventArgs e)
		{
			if (m_bLaunched)
				return;
			m_bLaunched = true;
			WindowState = FormWindowState.Minimized;
			m_Checkup.startTFE();
		}

		private void buttonTAD_Click(object sender, EventArgs e)
		{
			if (m_bLaunched)
				return;
			m_bLaunched = true;
			WindowState = FormWindowState.Minimized;
			m_Checkup.startTAD();
		}
	}
}
