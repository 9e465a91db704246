// Stand-in for MelnoTec.Common.FrameworkCheck / FrameworkVersion (maker's start-up checks): full trust of the app domain and the installed .NET Framework release.
using System;
using Microsoft.Win32;

namespace MelnoTec.Common
{
	/// <summary>.NET Framework versions by the lowest "Release" value of NDP\v4\Full that has them.</summary>
	public enum FrameworkVersion
	{
		v4_8 = 528040,
	}

	public static class FrameworkCheck
	{
		/// <summary>True when the program's app domain runs with full trust.</summary>
		public static bool RunningFullTrust => AppDomain.CurrentDomain.IsFullyTrusted;

		/// <summary>True when the installed .NET Framework 4 release is <paramref name="version"/> or newer.</summary>
		public static bool HasFrameworkVersion(FrameworkVersion version)
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
				return key?.GetValue("Release") is int release && release >= (int)version;
		}
	}
}
