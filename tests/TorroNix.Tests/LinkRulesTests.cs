// Tests of the rules, branches and error paths the link jobs rest on (link checks, handler choice, action links, plug-in link decoding, plug-in host services).
using System;
using System.Linq;
using System.Text;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.App.Connect;
using TorroNix.IPC;
using Xunit;

namespace TorroNix.Tests
{
	public class LinkRulesTests
	{
		[Theory]
		[InlineData("")]
		[InlineData("not a link")]
		[InlineData("ftp://c1/melvevo?id=1")]
		[InlineData("https://tlinks.local/x")]
		[InlineData("https://unknown.local/https/42")]
		[InlineData("http://unknownconnection/melvevo?id=1")]
		public void LinksWithBadProtocolShapeOrUnknownConnectionAreNotValid(string link)
		{
			TLinksEnv.Server();
			Assert.False(LinkHelper.Instance.IsValidLink(link));
		}

		[Fact]
		public void ResolvingTellsBadLinksUnknownConnectionsAndMissingHandlersApart()
		{
			var sc = TLinksEnv.Server();
			var ex = Assert.Throws<Exception>(() => LinkHelper.Instance.ResolveLink(null, "ftp://c1/melvevo?id=1", null, false, false));
			Assert.Contains("invalid protocol", ex.Message);
			Assert.Null(LinkHelper.Instance.ResolveLink(null, "https://unknown.local/https/42", null, false, false));
			// No handler takes the DMS object handle of a remote link; a local link with an unknown handle throws.
			Assert.Null(LinkHelper.Instance.ResolveLink(null, "https://tlinks.local/https/dmsobject?42", null, false, false));
			ex = Assert.Throws<Exception>(() => LinkHelper.Instance.ResolveLink(null, "http://" + sc.ConnectionId + "/nohandler?id=1", null, false, false));
			Assert.Contains("nohandler", ex.Message);
		}

		[Theory]
		[InlineData("id=42", "42")]
		[InlineData("id=42&att=pdf", "42.att.pdf")]
		[InlineData("att=pdf", null)]
		[InlineData("", null)]
		public void DmsHandlerItemIdNeedsIdAndAppendsAttachment(string query, string expected)
		{
			Assert.Equal(expected, new DMSLinkHandler(null, null).GetItemId(query));
			Assert.True(new DMSLinkHandler(null, null).CanProcessLink("MelVeVo"));
			Assert.False(new DMSLinkHandler(null, null).CanProcessLink(Constants.DMSOBJECT_URI));
		}

		[Fact]
		public void PluginLinkWithBadQueryOrUnknownPluginThrows()
		{
			var sc = TLinksEnv.Server();
			var handler = new PluginLinkHandler(sc);
			Assert.True(handler.CanProcessLink(".CONF"));
			var ex = Assert.Throws<Exception>(() => handler.ProcessLink(UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes("noslash"))), LinkOpenType.Show, null, LinkFlags.None));
			Assert.Contains("decode", ex.Message);
			ex = Assert.Throws<Exception>(() => handler.ProcessLink(UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes("Missing/q"))), LinkOpenType.Show, null, LinkFlags.None));
			Assert.Contains("could not be found", ex.Message);
		}

		[Theory]
		[InlineData(null)]
		[InlineData("http://tlinks.local/https/MelveVo?AQID")]
		[InlineData("sme://tlinks.local/MelveVo?AQID")]
		[InlineData("sme://tlinks.local/https/MelveVo")]
		[InlineData("sme://tlinks.local/https/MelveVo?***")]
		public void ActionLinkNeedsSmeSchemeHostOwnerAndBase64Data(string link)
		{
			Assert.False(ActionLink.IsValidLink(link));
		}

		[Fact]
		public void ActionLinkNeedsConnectionDataAndKnownAction()
		{
			var sc = TLinksEnv.Server();
			Assert.Throws<ArgumentNullException>(() => ActionLink.CreateLink(null, new byte[] { 1 }));
			Assert.Throws<ArgumentNullException>(() => ActionLink.CreateLink(sc, new byte[0]));
			var ex = Assert.Throws<Exception>(() => ActionLink.ResolveLocalAction(sc, Encoding.UTF8.GetBytes("{\"Action\":\"delete_all\"}")));
			Assert.Contains("delete_all", ex.Message);
			Assert.Throws<Exception>(() => ActionLink.ResolveLocalAction(sc, Encoding.UTF8.GetBytes("{\"Action\":\"save_to_folder\",\"Data\":\"no-such-folder\"}")));
		}

		[Fact]
		public void ConnectionHandleNeedsApiVersionTwoAndAConnection()
		{
			TLinksEnv.Reset();
			var res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 1, ConnectionURI = TLinksEnv.ServerUri });
			Assert.Equal("UnknownAPIVersionException", res.Exception.Type);
			res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 2 });
			Assert.Equal("ConnectionException", res.Exception.Type);
			res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 2, ConnectionURI = "https://unknown.local" });
			Assert.Null(res.Exception);
			Assert.Null(res.ConnectionHandle);
		}
	}
}
