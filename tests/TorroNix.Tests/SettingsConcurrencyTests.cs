// The settings provider and ConfigManager save the one ini file on two threads at once: neither save drops what the other wrote.
using System;
using System.Threading.Tasks;
using Xunit;

namespace TorroNix.Tests
{
	public class SettingsConcurrencyTests
	{
		[Fact]
		public void SavesOfSettingsAndConfigurationOnTwoThreadsKeepTheConfiguration()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var config = new ConfigManager();
				config.General.SoftwareRendering.Value = true;
				config.Save();

				Parallel.Invoke(
					() => { for (int i = 0; i < 100; i++) { Properties.Settings.Default.Datev_Path = @"C:\Export\" + i; Properties.Settings.Default.Save(); } },
					() => { for (int i = 1; i <= 100; i++) { config.General.NotificationInterval.Value = TimeSpan.FromMinutes(i); config.Save(); } });

				var reread = new ConfigManager();
				Assert.True(reread.General.SoftwareRendering.Value);
				Assert.Equal(TimeSpan.FromMinutes(100), reread.General.NotificationInterval.Value);
			});
		}
	}
}
