// Rules, branches and error paths the document jobs rest on: server address check, silent log-in, names for uploads and links.
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using Xunit;

namespace TorroNix.Tests
{
	public class DocumentRulesTests
	{
		// Only absolute http(s)/ws(s) addresses may be added as servers; an empty server name is refused.
		[Theory]
		[InlineData("http://testsrv/", true)]
		[InlineData("https://testsrv:8443/dms", true)]
		[InlineData("wss://testsrv/", true)]
		[InlineData("ftp://testsrv/", false)]
		[InlineData("file:///tmp/store", false)]
		[InlineData("testsrv", false)]
		[InlineData("http://", false)]
		public void AddServer_AcceptsOnlyWebAddresses(string uri, bool valid)
		{
			Assert.Equal(valid, ConnectionManager.ValidServerUri(uri));
			Assert.False(ConnectionManager.ValidServerName(""));
		}

		// The silent log-in (auto-connect, simple mode) never prompts: it fails for a server that needs credentials
		// and for a PAC with a password, leaving both logged out and giving no message.
		[Fact]
		public void SilentLogin_FailsWithoutPromptWhenCredentialsAreNeeded()
		{
			using (var root = new TempDataRoot())
			{
				var srv = new ServerConnection("srv", "http://testsrv/", "TorroNix");
				bool auto = true;
				Assert.False(LoginHandling.PerformLogin(null, srv, true, ref auto, false, out string msg));
				Assert.Null(msg);
				Assert.NotEqual(ConnectionStatus.Ready, srv.Status);

				string file = Path.Combine(root.Dir, "locked.pac");
				var pac = new PACConnection(file, "locked", "TorroNix");
				pac.Login(null);
				pac.ChangePacPassword(null, "pw");
				pac.Disconnect(false);
				var reopened = new PACConnection(file, "locked", "TorroNix");
				Assert.False(LoginHandling.PerformLogin(null, reopened, true, ref auto, false, out msg));
				Assert.NotEqual(ConnectionStatus.Ready, reopened.Status);
			}
		}

		// A clashing upload or link name gets the next free " (n)" number, compared without case; the extension stays.
		[Theory]
		[InlineData("Report.pdf", true, "", "Report (2).pdf")]
		[InlineData("Report.pdf", true, "report (2).PDF|Report (3).pdf", "Report (4).pdf")]
		[InlineData("Report (4).pdf", true, "Report (5).pdf", "Report (6).pdf")]
		[InlineData("Box v1.0", false, "Box v1.0 (2)", "Box v1.0 (3)")]
		public void GenNewName_TakesNextFreeNumber(string name, bool isFile, string existing, string expected)
		{
			var list = existing.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
			Assert.Equal(expected, BgJobs.GenNewName(name, isFile, list));
		}

		// An update drop whose source is gone (FileSystemDragDrop: the source extracted into a pipe on
		// another thread while UpdateFileFromStream updates the target from it) fails the update and leaves the target's content.
		[Fact]
		public void UpdateFromAVanishedSource_FailsAndKeepsTheTarget()
		{
			using (new TempDataRoot())
			{
				var srv = new ServerConnection("srv", "http://testsrv/", "TorroNix");
				srv.Login(null, "admin", "Secret1");
				string target = srv.CreateFile(null, "0", "target.txt", new MemoryStream(Encoding.UTF8.GetBytes("kept")), null);
				string source = srv.CreateFile(null, "0", "source.txt", new MemoryStream(Encoding.UTF8.GetBytes("gone")), null);
				srv.DestroyEntries(new[] { source });

				var pipe = new PipeStream();
				var extract = Task.Run(() => srv.DownloadToStream(null, source, null, pipe, null, false));
				Assert.ThrowsAny<IOException>(() => srv.UpdateFile(null, target, pipe));
				Assert.ThrowsAny<DMSException>(() => extract.GetAwaiter().GetResult());

				var content = new MemoryStream();
				srv.DownloadToStream(null, target, null, content, null, false);
				Assert.Equal("kept", Encoding.UTF8.GetString(content.ToArray()));
			}
		}
	}
}
