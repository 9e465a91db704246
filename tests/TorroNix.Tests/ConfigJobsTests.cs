// Job test of the local client configuration: ConfigManager and the application settings in the ini file of IniSettingsProviderEx.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorroNix.Tests
{
	public class ConfigJobsTests
	{
		/// <summary>Runs the action with the user ini (policy UserIniName) and the roaming profile (Mono: XDG_CONFIG_HOME) in a fresh folder.</summary>
		internal static void WithLocalConfig(Action<string> action)
		{
			string dir = MiscTestEnv.NewDir(), ini = Path.Combine(dir, "User.settings.ini"), xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
			Helper.SetPolicy(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["UserIniName"] = ini });
			try
			{
				action(ini);
			}
			finally
			{
				Helper.SetPolicy(null);
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
				Properties.Settings.Default.Reload();
			}
		}

		[Fact]
		public void LocalSettingsAreSavedToTheIniFileAndReadBack()
		{
			WithLocalConfig(ini =>
			{
				Assert.Equal(ini, new IniSettingsProviderEx().GetSettingsPath(true, true));
				var config = new ConfigManager();
				config.General.SoftwareRendering.Value = true;
				config.General.NotificationInterval.Value = TimeSpan.FromMinutes(15);
				config.Save();
				Properties.Settings.Default.Datev_Path = @"C:\Export\DATEV";
				Properties.Settings.Default.Save();

				Assert.Contains("Force Software Rendering", File.ReadAllText(ini));
				var reread = new ConfigManager();
				Assert.True(reread.General.SoftwareRendering.Value);
				Assert.Equal(TimeSpan.FromMinutes(15), reread.General.NotificationInterval.Value);
				Properties.Settings.Default.Reload();
				Assert.Equal(@"C:\Export\DATEV", Properties.Settings.Default.Datev_Path);
			});
		}
	}
}
