// Slips in log-in and message texts reachable without WPF: pushed configuration at start, password rules, default-language plural.
using System.Globalization;
using System.Reflection;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using Xunit;

namespace TorroNix.Tests
{
	public class LoginMessageSlipsTests
	{
		[Fact]
		public void PushedServerValueIsAppliedAgainAtTheNextStart()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				// A first manager loads a server-pushed value, SoftwareRendering true with
				// ConfigType 2.
				new ConfigManager().LoadConfigurationString("{\"General\":{\"SoftwareRendering\":{\"Value\":\"True\",\"ConfigType\":2}}}");

				var restarted = new ConfigManager();
				// A second manager stands for the next start and reads the stored configuration on
				// Initialize.
				restarted.Initialize();
				restarted.General.SoftwareRendering.Value = false;
				// The local change to false is expected not to take: the pushed value still reads
				// true.
				Assert.True(restarted.General.SoftwareRendering.Value);
			});
		}

		[Fact]
		public void PasswordRulesShowTheMaximumLengthWithItsOwnTexts()
		{
			var handler = LoginHandling.GetLoginHandler(null, new ServerConnection("tlogin", "https://tlogin.local"));
			// GetPasswordPolicyText is non-public and declared on the handler's base type, so it
			// is found through BaseType with NonPublic flags; its second argument is passed as
			// null.
			var text = (string)handler.GetType().BaseType.GetMethod("GetPasswordPolicyText", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(handler, new object[] { new UserManagementPasswordPolicy { MinLength = 8, MaxLength = 20 }, null });

			// The minimum 8 and the maximum 20 are each expected after their own rule text.
			Assert.Contains("Mindestlänge haben.<br/>&nbsp;&nbsp;8<br/>", text);
			Assert.Contains("Höchstlänge nicht überschreiten.<br/>&nbsp;&nbsp;20<br/>&nbsp;&nbsp;Kennwort-Höchstlänge", text);
		}

		[Fact]
		public void DefaultLanguageUsesThePluralForEveryCountButOne()
		{
			// Both cultures are saved so that the finally can restore them after SetCulture,
			// keeping later tests on their own culture.
			CultureInfo culture = CultureInfo.CurrentCulture, uiCulture = CultureInfo.CurrentUICulture;
			try
			{
				var translation = new TranslationInstance();
				translation.SetCulture(new CultureInfo(TranslationManager.DefaultLanguage));
				// A count of 0 takes the plural form; only 1 takes the singular.
				Assert.Equal("~0 items", string.Format(translation.TranslatePluralString("~{0} item", "~{0} items", 0), 0));
				Assert.Equal("~1 item", string.Format(translation.TranslatePluralString("~{0} item", "~{0} items", 1), 1));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
				CultureInfo.CurrentUICulture = uiCulture;
			}
		}
	}
}
