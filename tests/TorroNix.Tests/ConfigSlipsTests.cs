// Tests of the Office add-in settings file (OutlookAddinSettingsCollector) with locally configured Outlook actions.
// (UpdateServerActions takes a SystemConnection, which does not load under Mono, so the pushed-actions path has no test here.)
using MelnoTec.DMS;
using Newtonsoft.Json;
using TorroNix.Config;
using Xunit;

namespace TorroNix.Tests
{
	public class ConfigSlipsTests
	{
		// A local Outlook action keeps its category and move-to-folder settings after save and reload.
		[Fact]
		public void LocalOutlookAction_CategoryAndMoveToFolderSurviveReload()
		{
			ConfigJobsTests.WithLocalConfig(ini =>
			{
				var vm = new DMSOutlookActionLinkModel { Name = "Mail", AssignCategory = true, Category = "Filed", MoveToFolder = true, MoveToFolderName = "Done" };
				var config = new OfficeConfiguration { Outlook = JsonConvert.SerializeObject(new[] { vm.GetActionLinkModel() }), Office = "[]" };
				new OutlookAddinSettingsCollector().UpdateLocalActions(config, false);

				var reread = JsonConvert.DeserializeObject<OutlookActionLinkModel[]>(new OutlookAddinSettingsCollector().GetLocalOutlookActionsConfigString())[0];
				Assert.True(reread.AssignCategory);
				Assert.Equal("Filed", reread.Category);
				Assert.True(reread.MoveToFolder);
				Assert.Equal("Done", reread.MoveToFolderName);
			});
		}
	}
}
