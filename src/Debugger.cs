using System;
using System.IO;
using System.Windows.Forms;

namespace TFELauncher
{
	/// <summary>
	/// Writes the launcher's steps to a log file beside the exe
	/// </summary>
	public static class Debugger
	{
		// Steps log from the UI thread and from worker threads at once.
		private static object oLock = new object();

		public static void Log(string text)
		{
			lock (oLock)
			{
				File.AppendAllText(Path.Combine(Application.StartupPath, "TFELauncher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
			}
		}

		public static void LogError(string text, Exception ex)
		{
			Log("Error " + text + ": " + ex.Message);
		}
	}
}
