// Tests of the rules and error paths the IPC jobs rest on (version negotiation, error conversion, link open types, phone lookup of unknown servers).
using System;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.IPC;
using Xunit;
using DMS = MelnoTec.DMS.Connection;

namespace TorroNix.Tests
{
	public class IpcRulesTests
	{
		[Theory]
		[InlineData(1u, 2u, RequestResultType.Ok, 2u)]
		[InlineData(1u, 9u, RequestResultType.Ok, 2u)]
		[InlineData(1u, 1u, RequestResultType.Ok, 1u)]
		[InlineData(2u, 0u, RequestResultType.Ok, 2u)]
		[InlineData(3u, 4u, RequestResultType.InvalidAPIVersion, 2u)]
		[InlineData(0u, 0u, RequestResultType.InvalidAPIVersion, 2u)]
		public void HandshakeTakesHighestCommonVersionOrRefuses(uint min, uint max, RequestResultType type, uint version)
		{
			using (new AppStarted())
			{
				var res = new IPCInterface().Initialize(new InitializeRequest { MinAPIVersion = min, MaxAPIVersion = max });
				Assert.Equal(type, res.Type);
				Assert.Equal(version, res.APIVersion);
			}
		}

		public static TheoryData<Exception, RequestResultType, int, string> Errors => new TheoryData<Exception, RequestResultType, int, string>
		{
			{ new RequestException(RequestResultType.InvalidAction, 7, "no action"), RequestResultType.InvalidAction, 7, "no action" },
			{ new AggregateException(new RequestException(RequestResultType.UserCancel, -1, null)), RequestResultType.UserCancel, -1, null },
			{ new DMS.DMSException(DMS.Types.RequestResultType.NotSupported, 3, "old server"), RequestResultType.NotSupported, 3, "old server" },
			{ new DMS.DMSException(DMS.Types.RequestResultType.InvalidRequest, 4, "bad"), RequestResultType.InvalidRequest, 4, "bad" },
			{ new DMS.DMSException(DMS.Types.RequestResultType.NotAllowed, 5, "denied"), RequestResultType.Failed, (int)DMS.Types.RequestResultType.NotAllowed, "denied" },
			{ new InvalidOperationException("boom"), RequestResultType.Failed, 0, "boom" },
		};

		[Theory]
		[MemberData(nameof(Errors))]
		public void ErrorsBecomeResultTypeCodeAndMessage(Exception ex, RequestResultType type, int code, string message)
		{
			var res = IPCHelper.OnReturn<SaveFileAsResult>(ex);
			Assert.Equal(type, res.Type);
			Assert.Equal(code, res.Code);
			Assert.Equal(message, res.Message);
		}

		[Theory]
		[InlineData(OpenType.Open, LinkOpenType.Open)]
		[InlineData(OpenType.Default, LinkOpenType.Automatic)]
		public void RequestedOpenTypeMapsToLinkOpenType(OpenType from, LinkOpenType to)
		{
			Assert.Equal(to, IPCTypeMapping.MapTo<OpenType, LinkOpenType>(from));
		}

		[Fact]
		public void PhoneLookupLeavesOutUnknownAndDisconnectedServers()
		{
			var sc = TLinksEnv.Server();
			sc.Disconnect();
			var res = MainService.LookupPhoneNumber(new[] { TLinksEnv.ServerUri, "https://unknown.local" }, "0221 4711");
			Assert.Equal(RequestResultType.Ok, res.Type);
			Assert.Empty(res.Results);
		}
	}
}
