using System;
using System.Windows.Forms;

namespace TFELauncher
{
	/// <summary>
	/// Shows the progress of a switch and the reasons a start is refused
	/// </summary>
	public partial class LaunchForm : Form
	{
		public TFEMain m_TFEMain;

		private delegate void SetHideCallback();
		private delegate void SetErrorCallback(Exception ex);

		public LaunchForm()
		{
			InitializeComponent();
		}

		public void showThis()
		{
			Show();
		}

		public void hideThis()
		{
			// Called by the worker threads at the end of a chain.
			if (InvokeRequired)
			{
				SetHideCallback d = new SetHideCallback(hideThis);
				BeginInvoke(d);
			}
			else
			{
				Hide();
			}
		}

		public void showAOEMissing()
		{
			showError("Age of Empires III is not installed. Please install it first.");
		}

		public void showWCMissing()
		{
			showError("Age of Empires III: The WarChiefs is not installed. Please install it first.");
		}

		public void showADMissing()
		{
			showError("Age of Empires III: The Asian Dynasties is not installed. Please install it first.");
		}

		public void showNotEnoughSpace(long lFreeSpace, long lSpaceRequired, string strDisk)
		{
			showError("Not enough free space on drive " + strDisk + ": " + lFreeSpace.ToString() + " bytes free, " + lSpaceRequired.ToString() + " bytes required.");
		}

		public void showIntegrityError(Exception ex)
		{
			showError(ex.Message);
		}

		public void showCopyError(Exception ex)
		{
			// Called by the worker threads when a copy fails.
			if (InvokeRequired)
			{
				SetErrorCallback d = new SetErrorCallback(showCopyError);
				BeginInvoke(d, new object[] { ex });
			}
			else
			{
				showError("Copying failed: " + ex.Message);
			}
		}

		public void showDeleteError(Exception ex)
		{
			// Called by the worker threads when a delete fails.
			if (InvokeRequired)
			{
				SetErrorCallback d = new SetErrorCallback(showDeleteError);
				BeginInvoke(d, new object[] { ex });
			}
			else
			{
				showError("Deleting failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Tells the user what is wrong and gives the main window back, so that he can try again
		/// </summary>
		private void showError(string text)
		{
			Hide();
			MessageBox.Show(text, "TFE Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
			m_TFEMain.m_bLaunched = false;
			m_TFEMain.WindowState = FormWindowState.Normal;
		}
	}
}
