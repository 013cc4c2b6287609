using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TFELauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TFELauncher.Tests
{
	/// <summary>
	/// Each test installs a new game folder and registry, as the installers leave them, and clicks
	/// the buttons of the main window. HOME and MONO_REGISTRY_PATH point at temporary folders.
	/// </summary>
	public class LauncherTests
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
				foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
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
			timer.Stop();
			Assert.False(main.m_bLaunched, "the main window was not given back");
			Assert.Equal(FormWindowState.Normal, main.WindowState);
			return messages;
		}

		[Fact]
		public void StartIsRefusedUntilGameAndExpansionsAreInstalled()
		{
			string[,] cases = { { " Expansion Pack 2", "Asian Dynasties" }, { " Expansion Pack", "WarChiefs" }, { "", "Age of Empires III is not installed" } };
			for (int i = 0; i < cases.GetLength(0); i++)
			{
				Registry.LocalMachine.DeleteSubKeyTree(strGames + cases[i, 0]);
				foreach (string strButton in new string[] { "buttonTFE", "buttonTFE", "buttonTAD", "buttonTAD" })
				{
					List<string> messages = click(strButton);
					Assert.Single(messages);
					Assert.Contains(cases[i, 1], messages[0]);
				}
			}
			Assert.Equal("TFE 1.32 inactive!", main.LaActivated.Text);
		}
	}
}
