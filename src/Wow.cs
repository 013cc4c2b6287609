using System;

namespace TFELauncher
{
	/// <summary>
	/// Tells whether the game's registry keys are under Wow6432Node
	/// </summary>
	public static class Wow
	{
		public static bool Is64BitOperatingSystem
		{
			get { return Environment.Is64BitOperatingSystem; }
		}
	}
}
