// Tests of the IPC jobs that run under Mono: the notification centre handshake and the request mapping of file actions.
// (WindowManager, SystemConnection and NotificationManager hold WPF fields, and Mono's WCF has no named-pipe channels.)
using System;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.IPC;
using Xunit;

namespace TorroNix.Tests
{
	public class IpcJobsTests
	{
		[Fact]
		public void NotificationCentreHandshakeAgreesOnVersionOne()
		{
			var svc = new IPCNotificationInterface();
			// As PushNotificationManager's clients ask (API version 1).
			var res = svc.Initialize(new InitializeRequest { MinAPIVersion = 1, MaxAPIVersion = 1 });
			Assert.Equal(RequestResultType.Ok, res.Type);
			Assert.Equal(1u, res.APIVersion);
			Assert.Equal(typeof(IPCNotificationInterface).Assembly.GetName().Version.ToString(), res.ClientVersion);
			Assert.Equal(RequestResultType.InvalidAPIVersion, svc.Initialize(new InitializeRequest { MinAPIVersion = 2, MaxAPIVersion = 2 }).Type);
		}

		[Fact]
		public void FileActionRequestMapsToPluginFileDataAndBack()
		{
			var files = new[]
			{
				new MainFileData
				{
					SourceId = "s1", SourceFile = "/tmp/a.msg", FileName = "a.msg",
					FieldData = new[] { new KeyValueStrStr { Key = "@@SUBJECT", Value = "Hi" } },
					SubFiles = new[] { new FileData { SourceId = "s1a", SourceFile = "/tmp/b.pdf", FileName = "b.pdf" } },
				},
			};
			var ext = IPCTypeMapping.MapTo<MainFileData[], ExtActionMainFileData[]>(files);
			var one = Assert.Single(ext);
			Assert.Equal(new[] { "s1", "/tmp/a.msg", "a.msg" }, new[] { one.SourceId, one.SourceFile, one.FileName });
			Assert.Equal("Hi", one.FieldData["@@SUBJECT"]);
			Assert.Equal("b.pdf", Assert.Single(one.SubFiles).FileName);

			var back = IPCTypeMapping.MapTo<IExtActionMainFileDataReturn[], MainFileDataReturn[]>(new IExtActionMainFileDataReturn[] { new ExtActionMainFileDataReturn { SourceId = "s1", FileLink = "melvevo://x", FileId = "9" } });
			var r = Assert.Single(back);
			Assert.Equal("s1", r.SourceId);
			Assert.Equal("melvevo://x", r.FileLink);
		}
	}
}
