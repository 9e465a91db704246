// Tests of the link jobs: command-line switches, link resolving and generation, DMS and action links, copied links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using Newtonsoft.Json;
using TorroNix.SystemItems;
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
		public void LocalLinkResolvesToDmsHandlerOfItsConnection()
		{
			var sc = TLinksEnv.Server();
			string id = TLinksEnv.Upload(sc, "a.txt");
			// http://<connection id>[:<flags>]/<handle>?<query>, the local form LinkHelper divides.
			string link = Constants.CV_PROTOCOL + "http://" + sc.ConnectionId + ":" + (int)LinkFlags.NoNavigation + "/" + Constants.ONLINE_URI + "?id=" + id;
			Assert.True(LinkHelper.Instance.IsValidLink(link));
			var res = LinkHelper.Instance.ResolveLink(null, link, null, allowAddConnection: false);
			var handler = Assert.IsType<DMSLinkHandler>(res.Handler);
			Assert.Same(sc, handler.Connection);
			Assert.Equal(LinkFlags.NoNavigation, res.Flags);
			Assert.Equal(id, handler.GetItemId(res.Query));
		}

		[Fact]
		public void RemoteLinkGoesToOnlineHandlerOfTheServerWithItsRemoteId()
		{
			var sc = TLinksEnv.Server();
			// https://<host>/<scheme>/<remote id>?<query>
			var res = LinkHelper.Instance.ResolveLink(null, "https://tlinks.local/https/42?v=2", null, allowAddConnection: false);
			var handler = Assert.IsType<DMSLinkHandler>(res.Handler);
			Assert.Same(sc, handler.Connection);
			Assert.Equal("remoteId=42&v=2", res.Query);
		}

		[Fact]
		public void GeneratedDmsLinkCarriesIdVersionAndReadOnlyForTheDmsHandler()
		{
			var sc = TLinksEnv.Server();
			string link = LinkHelper.Instance.GenerateDMSLink(sc, "4 2", "3", LinkFlags.None, readOnly: true, withPrefix: true);
			Assert.StartsWith(Constants.CV_PROTOCOL, link);
			string query = new Uri(link).Query.TrimStart('?');
			Assert.Contains(Constants.PARAM_DOCREADONLY + "=" + Constants.PARAM_DOCREADONLY_TRUE, query.Split('&'));
			Assert.Equal("4 2.att.3", new DMSLinkHandler(sc, null).GetItemId(query));
		}

		[Fact]
		public void CopiedLinksNameEachItemAndCarryItsId()
		{
			var sc = TLinksEnv.Server();
			var a = sc.GetItem(TLinksEnv.Upload(sc, "a.txt"));
			var b = sc.GetItem(TLinksEnv.Upload(sc, "b.txt"));
			// As MainActions.CopyLinks builds the clipboard text.
			string text = MainActions.CreateLinks(new List<BaseItem> { a, b }, forClipBoard: true, htmlMode: false);
			var lines = text.Split('\n');
			Assert.Equal(2, lines.Length);
			for (int i = 0; i < 2; i++)
			{
				var item = i == 0 ? a : b;
				int bar = lines[i].IndexOf("|{", StringComparison.Ordinal);
				Assert.True(bar > 0, lines[i]);
				Assert.StartsWith("tlinks", lines[i].Substring(bar + 2));
				Assert.EndsWith(item.Name + "}", lines[i]);
				Assert.Equal(item.Id, new DMSLinkHandler(sc, null).GetItemId(new Uri(lines[i].Substring(0, bar)).Query.TrimStart('?')));
			}
		}

		[Fact]
		public void PacLinkOfAnExistingFileNamesItsPath()
		{
			string file = Path.Combine(TLinksEnv.NewDir(), "r.pac");
			File.WriteAllText(file, "");
			string link = MainActions.FilenameToPACLink(file);
			Assert.Equal("melvevo://pac//file" + new Uri(file).AbsolutePath + "|+=", link);
			Assert.Equal(file + ".missing", MainActions.FilenameToPACLink(file + ".missing"));
		}

		[Fact]
		public void ServerActionLinkRoundTripsToItsConnectionAndFolderSaveAction()
		{
			var sc = TLinksEnv.Server();
			string folder = sc.CreateFolder(Constants.RootId, new MelnoTec.DMS.Connection.Types.FolderInfo { Name = "Inbox" });
			byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new DMSActionLink { Action = FolderSaveAction.ActionName, Param = "0110", Data = folder }));
			string link = ActionLink.CreateLink(sc, data);
			Assert.True(ActionLink.IsValidLink(link));
			// The chain MainService.GetActionAndConnection runs for sme:// links.
			ActionLink.SplitLink(link, out Uri host, out string owner, out byte[] back);
			Assert.Equal(ActionLink.CoreOwner, owner);
			var conn = ConnectionManager.ConnectionForUri(host, out _);
			Assert.Same(sc, conn);
			var action = Assert.IsType<FolderSaveAction>(ActionLink.ResolveLocalAction(conn, back));
			Assert.Equal(folder, action.ParentId);
			Assert.False(action.ShowDestinationDialog);
			Assert.True(action.DoVersion);
			Assert.True(action.DoArchive);
			Assert.False(action.AddDefaultMailMetaDataToDestinationFolder);
		}

		[Fact]
		public void CloudActionLinkRoundTripsToItsCloudConnection()
		{
			TLinksEnv.Reset();
			var cloud = new CloudConnection("tlinks cloud", Guid.NewGuid().ToString(), "TorroNix");
			var sc = ConnectionManager.GetCloudConnection(cloud, out bool isNew);
			Assert.True(isNew);
			ConnectionManager.AddCloudConnection(sc, cloud);
			byte[] data = { 1, 2, 250 };
			string link = ActionLink.CreateLink(sc, data, ActionLink.CoreOwnerLegacy);
			ActionLink.SplitLink(link, out Uri host, out string owner, out byte[] back);
			Assert.Equal(ActionLink.CoreOwnerLegacy, owner);
			Assert.Equal(data, back);
			Assert.Same(sc, ConnectionManager.ConnectionForUri(host, out string clientId));
			Assert.Equal(cloud.ClientId, clientId);
		}
	}
}
