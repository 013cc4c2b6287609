using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TFELauncher.Tests
{
	/// <summary>
	/// Each test installs a new game folder and registry, as the installers leave them, and clicks
	/// the buttons of the main window. HOME and MONO_REGISTRY_PATH point at temporary folders.
	/// </summary>
	public class LauncherTests : IDisposable
	{
		static readonly string strGames = (Environment.Is64BitOperatingSystem ? "SOFTWARE\\Wow6432Node" : "SOFTWARE") + "\\Microsoft\\Microsoft Games\\Age of Empires 3";
		readonly string strGame = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
		readonly string strUser = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/My Games/Age of Empires 3/";
		readonly TFEMain main;

		public LauncherTests()
		{
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
			if (Directory.Exists(strUser))
				Directory.Delete(strUser, true);
			Directory.CreateDirectory(strGame + "avi");
			Directory.CreateDirectory(strGame + "sound");
			File.WriteAllText(strGame + "avi/logosy.bik", "logos");
			File.WriteAllText(strGame + "sound/music.wav", "sound");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "age3y.exe"), strGame + "age3y.exe");
			Registry.LocalMachine.CreateSubKey(strGames + "\\1.0").SetValue("SetupPath", strGame);
			Registry.LocalMachine.CreateSubKey(strGames + " Expansion Pack\\1.0");
			Registry.LocalMachine.CreateSubKey(strGames + " Expansion Pack 2\\1.0");
			RegistryKey myReg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TELVALIN\\TFE");
			foreach (string strName in new string[] { "TFEActive", "Backup", "TFEStarted" })
				myReg.SetValue(strName, "0");
			main = new TFEMain();
			main.Show();
		}

		public void Dispose()
		{
			main.Dispose();
		}

		static void writeFile(string strFile)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(strFile));
			File.WriteAllText(strFile, strFile);
		}

		/// <summary>
		/// Sets or clears the immutable attribute, which makes a file undeletable even for root
		/// </summary>
		static void chattr(string strFlag, string strFile)
		{
			System.Diagnostics.Process.Start("chattr", strFlag + " \"" + strFile + "\"").WaitForExit();
		}

		static string flag(string strName)
		{
			return Registry.LocalMachine.OpenSubKey("SOFTWARE\\TELVALIN\\TFE").GetValue(strName).ToString();
		}

		/// <summary>
		/// Clicks a button of the main window and pumps its messages until the window is given
		/// back; returns the texts of the message boxes shown meanwhile, each closed when seen.
		/// </summary>
		List<string> click(string strButton)
		{
			List<string> messages = new List<string>();
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text != null && form.Visible)
					{
						messages.Add((string)text.GetValue(form));
						form.Close();
					}
				}
			};
			timer.Start();
			((Button)main.Controls[strButton]).PerformClick();
			DateTime end = DateTime.Now.AddSeconds(60);
			while (main.m_bLaunched && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			timer.Dispose();
			Assert.False(main.m_bLaunched, "the main window was not given back");
			Assert.Equal(FormWindowState.Normal, main.WindowState);
			return messages;
		}

		void assertRefused(string strButton, string strMessage)
		{
			List<string> messages = click(strButton);
			Assert.Single(messages);
			Assert.Contains(strMessage, messages[0]);
		}

		[Fact]
		public void StartIsRefusedUntilGameAndExpansionsAreInstalled()
		{
			string[,] cases = { { " Expansion Pack 2", "Asian Dynasties" }, { " Expansion Pack", "WarChiefs" }, { "", "Age of Empires III is not installed" } };
			for (int i = 0; i < cases.GetLength(0); i++)
			{
				Registry.LocalMachine.DeleteSubKeyTree(strGames + cases[i, 0]);
				foreach (string strButton in new string[] { "buttonTFE", "buttonTFE", "buttonTAD", "buttonTAD" })
					assertRefused(strButton, cases[i, 1]);
			}
			Assert.Equal("TFE 1.32 inactive!", main.LaActivated.Text);
		}

		[Fact]
		public void StartTFEOnANewInstallBacksUpTheGameAndInstallsTFE()
		{
			writeFile(strUser + "Data/user.txt");
			Assert.Empty(click("buttonTFE"));
			Assert.True(File.Exists(strGame + "sound/Gedudel.wav"));
			foreach (string strFile in new string[] { "sound/music.wav", "Backup/avi/logosy.bik", "Backup/sound/music.wav", "Backup/UserFiles/Data/user.txt" })
				Assert.True(File.Exists(strGame + strFile), strFile);
			foreach (string strName in new string[] { "TFEActive", "Backup", "TFEStarted" })
				Assert.Equal("1", flag(strName));
			Assert.Equal("TFE 1.32 active!", main.LaActivated.Text);
			Checkup checkup = (Checkup)typeof(TFEMain).GetField("m_Checkup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
			Assert.Equal(100, checkup.formLaunch.progressBarTotal.Value);
		}

		[Fact]
		public void StartTADRestoresTheGameAndKeepsTheTFEUserFiles()
		{
			writeFile(strUser + "Data/user.txt");
			click("buttonTFE");
			// TFE's own user file, as the game writes it while TFE is active
			writeFile(strUser + "Data/tfe.txt");
			// A TFE file, then a TFE user file, that cannot be deleted stops the switch with a
			// message; once it can, the switch is tried again.
			foreach (string strFile in new string[] { strGame + "sound/Gedudel.wav", strUser + "Data/tfe.txt" })
			{
				chattr("+i", strFile);
				try
				{
					assertRefused("buttonTAD", "Deleting failed");
				}
				finally
				{
					chattr("-i", strFile);
				}
				Assert.Equal("1", flag("TFEActive"));
			}
			Assert.Empty(click("buttonTAD"));
			Assert.False(File.Exists(strGame + "sound/Gedudel.wav"));
			Assert.False(File.Exists(strUser + "Data/tfe.txt"));
			foreach (string strFile in new string[] { strGame + "sound/music.wav", strUser + "Data/user.txt", strGame + "Backup/UserFilesTFE/Data/tfe.txt" })
				Assert.True(File.Exists(strFile), strFile);
			Assert.Equal("0", flag("TFEActive"));
			Assert.Equal("TFE 1.32 inactive!", main.LaActivated.Text);

			// Start TFE again: the backup is kept and TFE's user files come back.
			Assert.Empty(click("buttonTFE"));
			Assert.True(File.Exists(strUser + "Data/tfe.txt"));
			Assert.False(File.Exists(strGame + "Backup/sound/Gedudel.wav"));
			Assert.Equal("TFE 1.32 active!", main.LaActivated.Text);
		}

		[Fact]
		public void IntegrityChecksRefuseFilesThatDoNotMatchTheFlags()
		{
			// No backup and TFE inactive, yet TFE's files in the game or in the user folder
			writeFile(strGame + "sound/Gedudel.wav");
			assertRefused("buttonTFE", "Integrity check for TAD files failed");
			File.Delete(strGame + "sound/Gedudel.wav");
			writeFile(strUser + "Data/tfe.txt");
			assertRefused("buttonTFE", "Integrity check for TAD user files failed");
			File.Delete(strUser + "Data/tfe.txt");
			Assert.False(Directory.Exists(strGame + "Backup"));

			// A backup that holds TFE's files
			Registry.LocalMachine.OpenSubKey("SOFTWARE\\TELVALIN\\TFE", true).SetValue("Backup", "1");
			writeFile(strGame + "Backup/avi/logosy.bik");
			writeFile(strGame + "Backup/sound/Gedudel.wav");
			assertRefused("buttonTAD", "Integrity check for backup failed");
			Directory.Delete(strGame + "Backup", true);

			// TFE's files in the game while the flags say inactive, and the flagged backup is gone
			writeFile(strGame + "sound/Gedudel.wav");
			assertRefused("buttonTAD", "no backup was found");
			Assert.Equal("0", flag("Backup"));
			Assert.Equal("1", flag("TFEActive"));
		}

		[Fact]
		public void ACopyThatFailsStopsTheChain()
		{
			writeFile(strUser + "Data/user.txt");
			// a file where the backup folder is to go
			File.WriteAllText(strGame + "Backup", "in the way");
			assertRefused("buttonTFE", "Copying failed");
			foreach (string strName in new string[] { "TFEActive", "Backup", "TFEStarted" })
				Assert.Equal("0", flag(strName));
			Assert.False(File.Exists(strGame + "sound/Gedudel.wav"));
			Assert.Equal("TFE 1.32 inactive!", main.LaActivated.Text);
		}
	}
}
