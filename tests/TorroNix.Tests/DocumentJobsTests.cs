// Document jobs against the DMS server (local-store stand-in on a temporary data root), through the program's own classes.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;
using Xunit;

namespace TorroNix.Tests
{
	/// <summary>A fresh DMS data root (one folder per server address) for one test.</summary>
	internal sealed class TempDataRoot : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "tcore-" + Guid.NewGuid().ToString("N"));
		private readonly string m_old = DMSConnection.DataRoot;

		public TempDataRoot() { Directory.CreateDirectory(Dir); DMSConnection.DataRoot = Dir; }

		public void Dispose()
		{
			DMSConnection.DataRoot = m_old;
			try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	public class DocumentJobsTests
	{
		// SystemConnection.Connect(pwin, user, password) logs in through LoginHelper with LoginHandling's simple handler;
		// the first log-in on an empty server makes the user, a later session logs in as that user again.
		[Fact]
		public void ConnectWithGivenCredentials_LogsInAndAgainInNewSession()
		{
			using (new TempDataRoot())
			{
				var first = new ServerConnection("srv", "http://testsrv/", "TorroNix");
				Assert.True(new LoginHelper(first, LoginHandling.GetSimpleLoginHandler(null, first, "admin", "Secret1")).PerformLogin(false, true));
				Assert.Equal(ConnectionStatus.Ready, first.Status);
				first.Disconnect(false);

				var again = new ServerConnection("srv", "http://testsrv/", "TorroNix");
				Assert.True(new LoginHelper(again, LoginHandling.GetSimpleLoginHandler(null, again, "admin", "Secret1")).PerformLogin(false, true));
				Assert.Equal(ConnectionStatus.Ready, again.Status);
				Assert.Equal("admin", again.UserName);
			}
		}

		// Opening a PAC file (MainActions.OpenPacFromFile) logs in with LoginHandling.GetLoginHandler; a PAC without
		// password opens without any prompt.
		[Fact]
		public void OpenPacWithoutPassword_LogsInWithoutPrompt()
		{
			using (var root = new TempDataRoot())
			{
				string file = Path.Combine(root.Dir, "repo.pac");
				var pac = new PACConnection(file, "repo", "TorroNix");
				Assert.True(new LoginHelper(pac, LoginHandling.GetLoginHandler(null, pac, false)).PerformLogin(false, true));
				Assert.Equal(ConnectionStatus.Ready, pac.Status);
			}
		}
	}
}
