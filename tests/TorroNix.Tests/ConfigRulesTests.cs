// Rules of the local configuration: settings pushed by the server (ConfigManager.LoadConfigurationString) against local changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.DesktopAddin.Actions;
using Newtonsoft.Json.Linq;
using TorroNix.Config;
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

		// The add-in's "save as MSG" value is found under its lower-case name, so the local page's value can be
		// set, and a pushed Office/saveasmsg loads and its raw text is kept for the next start.
		[Fact]
		public void SaveAsMsgIsSetLocallyAndLoadsWhenPushed()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var config = new ConfigManager();
				config.Office.SaveAsMsg.Value = true;
				Assert.True(config.Office.SaveAsMsg.Value);

				config.LoadConfigurationString("{\"Office\":{\"saveasmsg\":{\"Value\":\"False\",\"ConfigType\":2}}}");
				Assert.False(config.Office.SaveAsMsg.Value);
				Assert.Contains("saveasmsg", File.ReadAllText(ini));
			});
		}

		/// <summary>A configuration as the pushed page saves it (PushedGlobalSettingsConfigItem.SaveData): its config manager's JSON.</summary>
		private static ConfigurationPartConfig PushedConfig<T>(T manager, int position, string[] credentialIds, Action<T> edit) where T : PushConfigManager
		{
			manager.Load(string.Empty);
			edit(manager);
			manager.ConfigType = GlobalConfigType.Server;
			return new ConfigurationPartConfig { DisplayName = "c" + position, Position = position, CredentialIds = credentialIds, JsonString = manager.GetJsonString() };
		}

		// Settings an administrator pushes (SetConfigurationParts) reach the next log-in of a user they name: per group the
		// configuration with the lowest Position naming the user, one of its groups or Common, laid over the server's own client configuration.
		[Fact]
		public void PushedSettingsReachTheNextLogInOfTheUsersTheyName()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				using (new TempDataRoot())
				{
					var admin = new ServerConnection("srv", "http://pushsrv/", "TorroNix");
					admin.Login(null, "admin", "Secret1");
					string staff = admin.CreateGroup(new UserManagementGroup { Name = "Staff" });
					admin.CreateUser(new UserManagementUser { Name = "bob", Password = "Bob-pass1", ParentGroups = new[] { staff } });
					admin.CreateUser(new UserManagementUser { Name = "eve", Password = "Eve-pass1" });
					admin.SetConfigurationStrings(new Dictionary<string, string> { ["ClientConfiguration"] = "{\"General\":{\"LocalLanguage\":{\"Value\":\"de\",\"ConfigType\":2}}}" });
					admin.SetConfigurationParts(new[]
					{
						new ConfigurationPart { GroupId = SDMSPushedGlobalSettings.GroupLocalMenu, Configs = new[]
						{
							PushedConfig(new PushedLocalConfigGeneralConfigManager(), 1, new[] { CKCredentialIds.Common }, m => m.General.SoftwareRendering.Value = false),
							PushedConfig(new PushedLocalConfigGeneralConfigManager(), 0, new[] { staff }, m =>
							{
								m.General.SoftwareRendering.Value = true;
								m.General.NotificationInterval.Value = TimeSpan.FromMinutes(30);
								m.General.Languages.Value = new LanguageSettings { PushedClientLanguage = "en" };
							}),
						} },
						new ConfigurationPart { GroupId = SDMSPushedGlobalSettings.GroupFileTypes, Configs = new[]
						{
							PushedConfig(new PushedLocalConfigFileTypesConfigManager(), 0, new[] { staff }, m => m.General.PreferOpen.Value = new System.Collections.ObjectModel.ObservableCollection<string> { ".docx" }),
						} },
					});

					var bob = new ServerConnection("srv", "http://pushsrv/", "TorroNix");
					bob.Login(null, "bob", "Bob-pass1");
					var config = new ConfigManager();
					config.LoadConfigurationString(bob.ClientConfiguration);
					Assert.True(config.General.SoftwareRendering.Value);
					Assert.Equal(TimeSpan.FromMinutes(30), config.General.NotificationInterval.Value);
					Assert.Equal("en", config.General.Languages.Value.PushedClientLanguage);
					Assert.Equal(new[] { ".docx" }, config.General.PreferOpen.Value.ToArray());
					Assert.Equal("de", config.General.LocalLanguage.Value);
					// TranslationInstance reads the language as General/Languages/LanguageSettings
					var language = JToken.Parse(bob.ClientConfiguration)["General"]["Languages"].Value<string>("LanguageSettings");
					Assert.Equal("en", new LanguageSettingsValueConverter().FromString(language, null).PushedClientLanguage);

					var eve = new ServerConnection("srv", "http://pushsrv/", "TorroNix");
					eve.Login(null, "eve", "Eve-pass1");
					config.LoadConfigurationString(eve.ClientConfiguration);
					Assert.False(config.General.SoftwareRendering.Value);
					Assert.Equal(TimeSpan.FromMinutes(5), config.General.NotificationInterval.Value);
					ConfigManager.DisposeSingleton(); // the replacement read the client's names from ConfigManager.Instance, made on this test's ini
				}
			});
		}
	}
}
