// The settings provider and ConfigManager share one ini file: a settings save through ConfigManager keeps what the settings provider saved since ConfigManager read the file.
using System.IO;
using Xunit;

namespace TorroNix.Tests
{
	public class SettingsFileTests
	{
		[Fact]
		public void CloudConnectionIdsSavedBySettingsSurviveASaveOfTheConfiguration()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var config = new ConfigManager();
				Properties.Settings.Default.CloudConnectionIds = new StringDict { new StringTuple { Key = "client1", Value = "conn1" } };
				Properties.Settings.Default.Save();

				config.General.SoftwareRendering.Value = true;
				config.Save();

				Properties.Settings.Default.Reload();
				var ids = Properties.Settings.Default.CloudConnectionIds;
				Assert.Equal("conn1", Assert.Single(ids).Value);
				Assert.True(new ConfigManager().General.SoftwareRendering.Value);
			});
		}

		// A save whose write fails (the file held by another program) leaves the change to the next save.
		[Fact]
		public void AChangeWhoseWriteFailedIsWrittenByTheNextSave()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var config = new ConfigManager();
				config.General.SoftwareRendering.Value = true;
				using (new FileStream(ini, FileMode.Open, FileAccess.Read, FileShare.Read))
					Assert.ThrowsAny<IOException>(() => config.Save());
				config.Save();

				Assert.True(new ConfigManager().General.SoftwareRendering.Value);
			});
		}
	}
}
