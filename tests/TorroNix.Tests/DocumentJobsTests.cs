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
		// The tests below go through SystemConnection (items, caches, notifications). Under Mono they need the item model to
		// load without PresentationCore/PresentationFramework (see the test helper's report).
		private static SystemConnection Connected(string user = "admin", string password = "Secret1")
		{
			ConnectionManager.InitConnections();
			var sc = new SystemConnection(new ServerConnection("srv", "http://testsrv/", "TorroNix"));
			Assert.True(sc.Connect(null, user, password));
			return sc;
		}

		private static string[] Names(SystemConnection sc, BaseItem parent, params Type[] types)
		{
			using (var c = sc.GetItems(parent, types).Result) return c.Cast<BaseItem>().Select(a => a.Name).OrderBy(a => a).ToArray();
		}

		// C1: a new server is registered as a connection; the same name can not be added again.
		[Fact]
		public void C1_AddServer_RegistersConnectionAndRefusesSameNameAgain()
		{
			using (new TempDataRoot())
			{
				ConnectionManager.InitConnections();
				string name = "srv-" + Guid.NewGuid().ToString("N");
				var sc = ConnectionManager.AddServer(new ServerConnection(name, "http://testsrv/", "TorroNix"));
				try
				{
					Assert.Contains(sc, ConnectionManager.GetServers());
					Assert.Contains(sc, SystemConnection.Connections);
					Assert.False(ConnectionManager.ValidServerName(name.ToUpperInvariant()));
				}
				finally { ConnectionManager.RemoveConnection(sc); }
				Assert.DoesNotContain(sc, ConnectionManager.GetServers());
			}
		}

		// C5: disconnecting ends the session; items are no longer served.
		[Fact]
		public void C5_Disconnect_EndsSessionAndItemsAreNoLongerServed()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				string id = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "Docs" });
				Assert.True(sc.Disconnect());
				Assert.False(sc.Connected);
				Assert.Null(sc.GetItem(id));
			}
		}

		// D2/F4: a new folder shows in the (cached) folder list of its parent and can be browsed into.
		[Fact]
		public void D2F4_NewFolder_ShowsInFolderList()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				Assert.Empty(Names(sc, sc.RootItem, typeof(FolderItem)));
				string id = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "Docs" });
				sc.CreateFolder(id, new FolderInfo { Name = "Inbox" });
				Assert.Equal(new[] { "Docs" }, Names(sc, sc.RootItem, typeof(FolderItem)));
				var docs = Assert.IsType<FolderItem>(sc.GetItem(id));
				Assert.Equal(new[] { "Inbox" }, Names(sc, docs, typeof(FolderItem)));
			}
		}

		// F5/F8: upload a local file, make a version, change the file and revert to the version.
		[Fact]
		public void F5F8_UploadNewVersionAndRevert_KeepsTheVersionContent()
		{
			using (var root = new TempDataRoot())
			{
				var sc = Connected();
				string local = Path.Combine(root.Dir, "letter.txt");
				File.WriteAllText(local, "first");
				string file = sc.UploadNewFile(null, sc.RootItem.Id, local, "letter.txt");
				sc.CreateVersion(new VersionInfo { Id = file, Version = "1.0.0" });
				File.WriteAllText(local, "second, longer");
				sc.UpdateFile(null, file, local);
				Assert.Equal(14, sc.GetFile(file).Size);
				sc.RevertToVersion(file, "1.0.0");
				Assert.Equal(5, sc.GetFile(file).Size);
			}
		}

		// F9: a deleted folder leaves the list once the parent is refreshed (as BgJobs.RemoveItems does).
		[Fact]
		public void F9_DeleteFolder_DisappearsFromList()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				string id = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "Old" });
				Assert.Single(Names(sc, sc.RootItem, typeof(FolderItem)));
				Assert.True(sc.DeleteEntries(new[] { id }) >= 0);
				sc.UpdateCache(sc.RootItem.Id);
				Assert.Empty(Names(sc, sc.RootItem, typeof(FolderItem)));
			}
		}

		// F10: a link made in a folder shows there as a link item.
		[Fact]
		public void F10_LinkFolder_ShowsLinkInTarget()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				string a = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "A" });
				string b = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "B" });
				sc.CreateLink(b, a, "Link to A");
				Assert.Equal(new[] { "Link to A" }, Names(sc, sc.GetItem(b), typeof(FolderLinkItem)));
			}
		}

		// F11: an administrator drops the lock another user holds.
		[Fact]
		public void F11_AdminDropsForeignLock()
		{
			using (new TempDataRoot())
			{
				var admin = Connected();
				admin.CreateUser(new UserManagementUser { Name = "bob", Password = "Bob12345" });
				string id = admin.CreateFolder(admin.RootItem.Id, new FolderInfo { Name = "Shared" });
				var bob = Connected("bob", "Bob12345");
				bob.AcquireLock(id);
				Assert.NotNull(admin.GetEntries(id)[0].Lock);
				admin.DropItemLock(id, null);
				Assert.Null(admin.GetEntries(id)[0].Lock);
			}
		}

		// F16: an item added to the favourites becomes a favourite (server notification -> Favorites).
		[Fact]
		public void F16_AddFavorite_ItemBecomesFavorite()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				string id = sc.CreateFolder(sc.RootItem.Id, new FolderInfo { Name = "Fav" });
				sc.AddFavorite(id);
				var sw = Stopwatch.StartNew();
				while (!sc.Favorites.ItemIds.Contains(id) && sw.ElapsedMilliseconds < 3000) System.Threading.Thread.Sleep(50);
				Assert.Contains(id, sc.Favorites.ItemIds);
				Assert.True(((FolderItem)sc.GetItem(id)).IsFavorite);
			}
		}

		// G3: a field made in a field group exists and is listed under the group.
		[Fact]
		public void G3_CreateFieldInGroup_FieldExistsAndIsListed()
		{
			using (new TempDataRoot())
			{
				var sc = Connected();
				string group = sc.CreateFieldGroup(sc.FieldRootItem, "Invoices");
				string field = sc.CreateField(sc.GetItem(group), new MetaField { Name = "Number", Type = MetaField.Values.Number });
				Assert.True(sc.FieldExists(field));
				Assert.Equal(new[] { "Number" }, Names(sc, sc.GetItem(group), typeof(FieldItem)));
			}
		}

		// H4: a user made by the administrator logs in, without the right to manage users.
		[Fact]
		public void H4_CreatedUserLogsInButMayNotManageUsers()
		{
			using (new TempDataRoot())
			{
				var admin = Connected();
				admin.CreateUser(new UserManagementUser { Name = "bob", Password = "Bob12345" });
				var bob = Connected("bob", "Bob12345");
				Assert.Equal("bob", bob.ContentConnection.UserName);
				Assert.Throws<DMSException>(() => bob.CreateUser(new UserManagementUser { Name = "eve", Password = "Eve12345" }));
			}
		}

		// C4: SystemConnection.Connect(pwin, user, password) logs in through LoginHelper with LoginHandling's simple handler;
		// the first log-in on an empty server makes the user, a later session logs in as that user again.
		[Fact]
		public void C4_ConnectWithGivenCredentials_LogsInAndAgainInNewSession()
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

		// C3: opening a PAC file (MainActions.OpenPacFromFile) logs in with LoginHandling.GetLoginHandler; a PAC without
		// password opens without any prompt.
		[Fact]
		public void C3_OpenPacWithoutPassword_LogsInWithoutPrompt()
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
