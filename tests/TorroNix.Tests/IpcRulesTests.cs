// Tests of the rules and error paths the IPC jobs rest on (version negotiation, error conversion, link open types).
using System;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.IPC;
using Xunit;
using DMS = MelnoTec.DMS.Connection;

namespace TorroNix.Tests
{
	public class IpcRulesTests
	{
		/// <summary>
		/// The client offers [min, max]; the rows expect acceptance for 1–1, 1–9 and 1–0, refusal
		/// when min is 2 or 0, and APIVersion 1 reported in every case, refused or not.
		/// </summary>
		[Theory]
		[InlineData(1u, 1u, RequestResultType.Ok, 1u)]
		[InlineData(1u, 9u, RequestResultType.Ok, 1u)]
		[InlineData(1u, 0u, RequestResultType.Ok, 1u)]
		[InlineData(2u, 3u, RequestResultType.InvalidAPIVersion, 1u)]
		[InlineData(0u, 0u, RequestResultType.InvalidAPIVersion, 1u)]
		public void HandshakeTakesHighestCommonVersionOrRefuses(uint min, uint max, RequestResultType type, uint version)
		{
			var res = new IPCNotificationInterface().Initialize(new InitializeRequest { MinAPIVersion = min, MaxAPIVersion = max });
			Assert.Equal(type, res.Type);
			Assert.Equal(version, res.APIVersion);
		}

		/// <summary>
		/// A RequestException keeps its type, code and message, and an AggregateException is
		/// unwrapped to its inner one; a DMSException keeps NotSupported and InvalidRequest but
		/// turns any other type into Failed, using that type's number as code; any other exception
		/// gives Failed, code 0 and its message.
		/// </summary>
		public static TheoryData<Exception, RequestResultType, int, string> Errors => new TheoryData<Exception, RequestResultType, int, string>
		{
			{ new RequestException(RequestResultType.InvalidAction, 7, "no action"), RequestResultType.InvalidAction, 7, "no action" },
			{ new AggregateException(new RequestException(RequestResultType.UserCancel, -1, "cancelled")), RequestResultType.UserCancel, -1, "cancelled" },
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

		[Fact]
		public void PhoneLookupLeavesOutUnknownServers()
		{
			// Fresh settings with no connections, so neither URI matches a known server.
			TLinksEnv.NoConnections();
			// Unknown servers are expected to be skipped, giving Ok with an empty list rather than
			// an error.
			var res = MainService.LookupPhoneNumber(new[] { "https://unknown.local", "https://other.local:8443/dms" }, "0221 4711");
			Assert.Equal(RequestResultType.Ok, res.Type);
			Assert.Empty(res.Results);
		}

		[Theory]
		[InlineData(OpenType.Open, LinkOpenType.Open)]
		[InlineData(OpenType.Default, LinkOpenType.Automatic)]
		public void RequestedOpenTypeMapsToLinkOpenType(OpenType from, LinkOpenType to)
		{
			// MapTo converts between the two enums: Open stays Open and Default becomes Automatic.
			Assert.Equal(to, IPCTypeMapping.MapTo<OpenType, LinkOpenType>(from));
		}
	}
}
