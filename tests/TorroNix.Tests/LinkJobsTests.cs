// Tests of the link jobs that run under Mono: command-line switches, the DMS handler's item id, action links.
// (SystemConnection, BaseItem, MainActions and WindowManager hold PresentationCore/PresentationFramework fields and don't load under Mono.)
using System;
using System.Text;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using Xunit;

namespace TorroNix.Tests
{
	public class LinkJobsTests
	{
		[Fact]
		public void SwitchesAndWrappedLinkAreReadFromTheProcessCommandLine()
		{
			// As an Office add-in or the URL protocol starts the program, plus the notification centre switch of StartNotificationCenter.
			var r = TLinksEnv.RunChild("switches", TLinksEnv.NewDir(), "/link:\"http://c1/melvevo?id=7&att=2\" --notify -dmsuri https://tlinks.local");
			Assert.Equal("http://c1/melvevo?id=7&att=2", r["wrappedLink"]);
			Assert.Equal("True", r["hasWrappedLink"]);
			Assert.Equal("", r["wrappedMissing"]);
			Assert.Equal("True", r["pmaOrNotify"]);
			Assert.Equal("False", r["sme"]);
			Assert.Equal("https://tlinks.local", r["dmsuri"]);
			Assert.Equal("", r["missingValue"]);
			Assert.Equal("True", r["noneDefined"]);
		}

		[Fact]
		public void DmsHandlerTakesItemAndVersionFromTheQueryGenerateDmsLinkWrites()
		{
			// GenerateDMSLink (new style): id, att (version) and ro, URL-encoded.
			string query = Constants.PARAM_DOCID + "=4+2%2f1&" + Constants.PARAM_DOCVERSION + "=3&" + Constants.PARAM_DOCREADONLY + "=" + Constants.PARAM_DOCREADONLY_TRUE;
			var handler = new DMSLinkHandler(null, null);
			Assert.True(handler.CanProcessLink(Constants.ONLINE_URI));
			Assert.Equal("4 2/1.att.3", handler.GetItemId(query));
		}

		[Fact]
		public void CloudActionLinkSplitsIntoCloudHostOwnerAndData()
		{
			string clientId = Guid.NewGuid().ToString();
			byte[] data = Encoding.UTF8.GetBytes("{\"Action\":\"save_to_folder\",\"Param\":\"0110\",\"Data\":\"12\"}");
			// The form ActionLink.CreateLink writes for a cloud connection.
			string link = new Uri("sme://dmsmanager/" + clientId + "/" + ActionLink.CoreOwner + "?" + UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(data))).AbsoluteUri;
			Assert.True(ActionLink.IsValidLink(link));
			ActionLink.SplitLink(link, out Uri host, out string owner, out byte[] back);
			Assert.Equal("cloud", host.Scheme);
			Assert.Equal(clientId, host.Authority);
			Assert.Equal(ActionLink.CoreOwner, owner);
			Assert.Equal(data, back);
		}

		[Fact]
		public void ServerActionLinkSplitsIntoServerUriOwnerAndData()
		{
			byte[] data = { 1, 2, 250, 251 };
			// The form ActionLink.CreateLink writes for the server https://tlinks.local:8443/dms.
			string link = "sme://tlinks.local:8443/https/dms/" + ActionLink.CoreOwnerLegacy + "?" + UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(data));
			ActionLink.SplitLink(link, out Uri host, out string owner, out byte[] back);
			Assert.Equal(new Uri("https://tlinks.local:8443/dms"), host);
			Assert.Equal(ActionLink.CoreOwnerLegacy, owner);
			Assert.Equal(data, back);
		}
	}
}
