// Tests of the rules and error paths the link jobs rest on (link checks before any connection is looked up, handler choice, action links, plug-in host services).
using System;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.ClientPlugin.API;
using Xunit;

namespace TorroNix.Tests
{
	public class LinkRulesTests
	{
		/// <summary>
		/// An ftp scheme is reported as an invalid protocol; free text, a path with a single
		/// segment and an escaped segment are reported as not valid.
		/// </summary>
		[Theory]
		[InlineData("ftp://c1/melvevo?id=1", "invalid protocol")]
		[InlineData("not a link", "is not valid")]
		[InlineData("https://tlinks.local/x", "is not valid")]
		[InlineData("https://tlinks.local/1nv%40lid/42", "is not valid")]
		public void MalformedLinksAreRefusedBeforeAnyConnectionIsLookedUp(string link, string message)
		{
			// ResolveLink gets a null connection, so the throw shows the link is refused from its
			// text alone; IsValidLink must agree by returning false.
			var ex = Assert.Throws<Exception>(() => LinkHelper.Instance.ResolveLink(null, link, null, false, false));
			Assert.Contains(message, ex.Message);
			Assert.False(LinkHelper.Instance.IsValidLink(link));
		}

		[Fact]
		public void LinksToUnknownConnectionsResolveToNothingWhenNoConnectionMayBeAdded()
		{
			TLinksEnv.NoConnections();
			// With no known connection and allowAddConnection false, an unknown host gives null
			// instead of an exception, both in the path form and in the query form.
			Assert.Null(LinkHelper.Instance.ResolveLink(null, "https://unknown.local/https/42?v=2", null, allowAddConnection: false));
			Assert.Null(LinkHelper.Instance.ResolveLink(null, "http://c0ffee/melvevo?id=1", null, allowAddConnection: false));
			// The query-form link resolves to null above, yet it still does not count as valid.
			Assert.False(LinkHelper.Instance.IsValidLink("http://c0ffee/melvevo?id=1"));
			// Unlike ResolveLink, GetConnection throws for an unknown server and names its host in
			// the message.
			var ex = Assert.Throws<Exception>(() => TorroNix.IPC.MainService.GetConnection(null, new Uri("https://unknown.local")));
			Assert.Contains("unknown.local", ex.Message);
		}

		[Theory]
		[InlineData("http://c0ffee:4/https/tlinks.local/dms/melvevo?id=4+2%2f1&att=3&ro=1")]
		[InlineData("https://unknown.local/https/dms/42?3")]
		public void GeneratedLinksParseWithAndWithoutProtocolPrefix(string link)
		{
			// The forms GenerateDMSLink writes (local: connection id and flags as authority; remote: older style), bare for the clipboard and with CV_PROTOCOL normalised through Uri.
			TLinksEnv.NoConnections();
			// Null here means the link parsed and only the lookup found nothing; a malformed link
			// would throw, as in the first test.
			Assert.Null(LinkHelper.Instance.ResolveLink(null, link, null, allowAddConnection: false));
			Assert.Null(LinkHelper.Instance.ResolveLink(null, new Uri(Constants.CV_PROTOCOL + link).AbsoluteUri, null, allowAddConnection: false));
		}

		[Fact]
		public void GotoRequestOnlyNavigates()
		{
			// DMSLinkHandler opens or edits for every type but Show.
			Assert.Equal(LinkOpenType.Show, TorroNix.IPC.IPCTypeMapping.MapTo<TorroNix.IPC.OpenType, LinkOpenType>(TorroNix.IPC.OpenType.Goto));
		}

		/// <summary>
		/// The item id comes from id, and att is appended as ".att." plus its value; without id the
		/// result is null, even when att is present.
		/// </summary>
		[Theory]
		[InlineData("id=42", "42")]
		[InlineData("id=42&att=pdf", "42.att.pdf")]
		[InlineData("att=pdf", null)]
		[InlineData("", null)]
		public void DmsHandlerItemIdNeedsIdAndAppendsAttachment(string query, string expected)
		{
			Assert.Equal(expected, new DMSLinkHandler(null, null).GetItemId(query));
		}

		[Fact]
		public void HandlersTakeOnlyTheirOwnHandle()
		{
			// Handle names match regardless of case, as "MelVeVo" shows, and DMSLinkHandler
			// refuses the DMS object handle.
			Assert.True(new DMSLinkHandler(null, null).CanProcessLink("MelVeVo"));
			Assert.False(new DMSLinkHandler(null, null).CanProcessLink(Constants.DMSOBJECT_URI));
			// The plug-in handler needs the leading dot: ".CONF" passes and "conf" fails.
			Assert.True(new PluginLinkHandler(null).CanProcessLink(".CONF"));
			Assert.False(new PluginLinkHandler(null).CanProcessLink("conf"));
		}

		/// <summary>
		/// Each row breaks one requirement: null, an http scheme, no segment before the owner, no
		/// query data, and query data that is not Base64.
		/// </summary>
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
		public void ActionLinkNeedsAConnection()
		{
			// A null connection is refused with ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => ActionLink.CreateLink(null, new byte[] { 1 }));
		}

		[Fact]
		public void ConnectionHandleNeedsApiVersionTwoAndAConnectionName()
		{
			TLinksEnv.NoConnections();
			// API version 1 is refused with an UnknownAPIVersionException that is reported in the
			// result, not thrown.
			var res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 1, ConnectionURI = "https://tlinks.local" });
			Assert.Equal("UnknownAPIVersionException", res.Exception.Type);
			// Version 2 without a URI reports a ConnectionException and gives no handle.
			res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 2 });
			Assert.Equal("ConnectionException", res.Exception.Type);
			Assert.Null(res.ConnectionHandle);
			// An unknown server is no error, but it still yields no handle.
			res = PluginBridge.Instance.ConnectionCreateHandle(new ConnectionCreateHandleRequest { ConnectionAPI = 2, ConnectionURI = "https://unknown.local" });
			Assert.Null(res.Exception);
			Assert.Null(res.ConnectionHandle);
			// A handle that was never created, here a new GUID, makes GenerateActionLink throw
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => PluginBridge.Instance.GenerateActionLink(Guid.NewGuid().ToString(), new byte[] { 1 }, "Probe"));
		}
	}
}
