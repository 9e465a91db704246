// Rules of the local configuration: settings pushed by the server (ConfigManager.LoadConfigurationString) against local changes.
using System;
using System.IO;
using Xunit;

namespace TorroNix.Tests
{
	public class ConfigRulesTests
	{
		// ConfigType: 1 = ClientOverwrite (a default the user may change), 2 = Server (fixed)
		private const string Pushed = "{\"General\":{\"SoftwareRendering\":{\"Value\":\"True\",\"ConfigType\":2},\"NotificationInterval\":{\"Value\":\"00:30:00\",\"ConfigType\":1}}}";

		[Fact]
		public void PushedServerValueIsFixedWhilePushedDefaultYieldsToTheUsersChange()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var config = new ConfigManager();
				config.LoadConfigurationString(Pushed);

				Assert.True(config.General.SoftwareRendering.Value);
				Assert.Equal(TimeSpan.FromMinutes(30), config.General.NotificationInterval.Value);
				config.General.SoftwareRendering.Value = false;
				Assert.True(config.General.SoftwareRendering.Value);

				config.General.NotificationInterval.Value = TimeSpan.FromMinutes(5);
				config.Save();
				config.LoadConfigurationString(Pushed);
				Assert.Equal(TimeSpan.FromMinutes(5), config.General.NotificationInterval.Value);
				Assert.Contains("00:30:00", File.ReadAllText(ini)); // the raw pushed text is kept for the next start
			});
		}
	}
}
