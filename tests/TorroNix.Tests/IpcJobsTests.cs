// Tests of the IPC jobs: version handshake, legacy dispatch, notification centre service, pipe addresses, request mapping.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.IPC;
using TorroNix.Notifications;
using Xunit;

namespace TorroNix.Tests
{
	/// <summary>Puts WindowManager into the state RunHomeView leaves it in once the first window is shown (Start, then AppStartTcs completed); undone on Dispose.</summary>
	internal sealed class AppStarted : IDisposable
	{
		private static readonly FieldInfo s_tcs = typeof(WindowManager).GetField("AppStartTcs", BindingFlags.NonPublic | BindingFlags.Instance);

		public AppStarted()
		{
			WindowManager.Instance.Start();
			((TaskCompletionSource<object>)s_tcs.GetValue(WindowManager.Instance)).SetResult(null);
		}

		public void Dispose() => s_tcs.SetValue(WindowManager.Instance, null);
	}

	public class IpcJobsTests
	{
		// IContextChannel.RemoteAddress of a WCF client channel (System.ServiceModel is not referenced by this project).
		private static string RemoteAddress(object channel)
		{
			var addr = Type.GetType("System.ServiceModel.IContextChannel, System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetProperty("RemoteAddress").GetValue(channel);
			return addr.GetType().GetProperty("Uri").GetValue(addr).ToString();
		}

		[Fact]
		public void HandshakeIsRefusedBeforeStartAndAgreesOnVersionTwoAfter()
		{
			var ipc = new IPCInterface();
			// As Program.SendLink and IPCConnection ask.
			var req = new InitializeRequest { MinAPIVersion = 2, MaxAPIVersion = 2 };
			Assert.Equal(RequestResultType.InstanceNotReady, ipc.Initialize(req).Type);
			Assert.Equal(WindowManager.Instance.ApplicationActive, new LegacyIPCDispatch().Active());
			using (new AppStarted())
			{
				var res = ipc.Initialize(req);
				Assert.Equal(RequestResultType.Ok, res.Type);
				Assert.Equal(2u, res.APIVersion);
				Assert.Equal(typeof(IPCInterface).Assembly.GetName().Version.ToString(), res.ClientVersion);
				Assert.True(new LegacyIPCDispatch().Active());
			}
			Assert.False(new LegacyIPCDispatch().Active());
		}

		[Fact]
		public void RequestsNeedingTheClientWindowAnswerInstanceNotReadyBeforeStart()
		{
			var ipc = new IPCInterface();
			Assert.Equal(RequestResultType.InstanceNotReady, ipc.PerformFileAction(new PerformFileActionRequest { ActionLink = "sme://dmsmanager/x/MelveVo?AQ", FileData = new MainFileData[0] }).Type);
			Assert.Equal(RequestResultType.InstanceNotReady, ipc.SaveFileAs(new SaveFileAsRequest { SourceFile = "a.docx", FileName = "a.docx" }).Type);
		}

		[Fact]
		public void NotificationCentreHandshakeAgreesOnVersionOneAndWaitsForItsTray()
		{
			var svc = new IPCNotificationInterface();
			var res = svc.Initialize(new InitializeRequest { MinAPIVersion = 1, MaxAPIVersion = 1 });
			Assert.Equal(RequestResultType.Ok, res.Type);
			Assert.Equal(1u, res.APIVersion);
			Assert.Equal(RequestResultType.InvalidAPIVersion, svc.Initialize(new InitializeRequest { MinAPIVersion = 2, MaxAPIVersion = 2 }).Type);
			Assert.Null(IPCNotificationInterface.TrayItem);
			Assert.Equal(RequestResultType.InstanceNotReady, svc.PushNotifications(new PushNotificationsRequest { ConnectionUri = TLinksEnv.ServerUri, Notifications = new IPCNotificationsWithPlugin[0] }).Type);
			Assert.Equal(RequestResultType.InstanceNotReady, svc.WakeUp(new WakeUpRequest()).Type);
			Assert.Equal(RequestResultType.InstanceNotReady, svc.Close(new CloseRequest()).Type);
		}

		[Fact]
		public void PushNotificationManagerDialsThePipeThePmaProcessHosts()
		{
			int session = Process.GetCurrentProcess().SessionId;
			// RunPMAApp: mutex "DMSMasterService<session>", endpoint net.pipe://localhost/networking/DMSMasterService<session>/service + "/DMS".
			string hosted = "net.pipe://localhost/networking/DMSMasterService" + session + "/service" + "/DMS";
			var get = typeof(PushNotificationManager).GetMethod("GetNotificationService", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.Null(get.Invoke(PushNotificationManager.Instance, null));
			using (new Mutex(true, "DMSMasterService" + session))
			{
				Assert.Equal(hosted, RemoteAddress(get.Invoke(PushNotificationManager.Instance, null)));
			}
		}

		[Fact]
		public void ClientSessionConnectionDialsThePipeTheMainProcessHosts()
		{
			int pid = 4711;
			// RunDMSApp: net.pipe://localhost/networking/DMSMasterService<pid>/service + "/DMS".
			string hosted = "net.pipe://localhost/networking/DMSMasterService" + pid + "/service" + "/DMS";
			using (var conn = new IPCConnection(pid))
				Assert.Equal(hosted, RemoteAddress(conn.MainService));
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
