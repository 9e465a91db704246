// Server features the jobs use (second factor, permission rules, password history, named locks, lock notifications, data export), logged in through the program's LoginHandling/LoginHelper.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using Xunit;

namespace TorroNix.Tests
{
	public class ServerFeatureTests
	{
		private const string Uri = "http://featuresrv/";

		/// <summary>Logs in as the program does when the credentials are given (SystemConnection.Connect).</summary>
		private static ServerConnection LogIn(string user, string password)
		{
			var c = new ServerConnection("srv", Uri, "TorroNix");
			Assert.True(new LoginHelper(c, LoginHandling.GetSimpleLoginHandler(null, c, user, password)).PerformLogin(false, true));
			return c;
		}

		/// <summary>An administrator and a user "bob" with the given password policy.</summary>
		private static ServerConnection AdminWithBob(string policy = null)
		{
			var admin = LogIn("admin", "Secret1");
			admin.CreateUser(new UserManagementUser { Name = "bob", Password = "Bob-pass1", PasswordPolicyName = policy });
			return admin;
		}

		/// <summary>RFC 6238 code of a base32 secret for now (as an authenticator app shows it).</summary>
		private static string Code(string secret)
		{
			const string b32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
			var key = new MemoryStream();
			int buf = 0, bits = 0;
			foreach (char c in secret) { buf = (buf << 5) | b32.IndexOf(c); bits += 5; if (bits >= 8) { key.WriteByte((byte)(buf >> (bits - 8))); bits -= 8; } }
			var msg = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
			Array.Reverse(msg);
			var h = new HMACSHA1(key.ToArray()).ComputeHash(msg);
			int o = h[19] & 15;
			return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1000000).ToString("D6");
		}

		// Account page: InitTwoFactor/ConfirmTwoFactor switch the second factor on; the next log-in asks for the code
		// (SecondFactorRequired, on which LoginHelper asks the handler; its dialog is WPF, so asked directly here) and logs in with the right code.
		[Fact]
		public void SecondFactor_OnceConfirmed_LogInAsksForTheCode()
		{
			using (new TempDataRoot())
			{
				var admin = LogIn("admin", "Secret1");
				Assert.Contains(DMSConnection.TWO_FACTOR_AUTH, admin.Configuration.Permissions);
				var info = admin.InitTwoFactor();
				admin.ConfirmTwoFactor(Code(info.Key));
				admin.Disconnect(false);

				var again = new ServerConnection("srv", Uri, "TorroNix");
				Assert.Equal(LoginResultType.SecondFactorRequired, Assert.Throws<DMSLoginException>(() => again.Login(null, "admin", "Secret1")).Type);
				Assert.NotEqual(ConnectionStatus.Ready, again.Status);
				again.Login(null, "admin", "Secret1", Code(info.Key));
				Assert.Equal(ConnectionStatus.Ready, again.Status);
			}
		}

		// The Files tab offers a file's links only with the connection's EditGroups right (Helper.HasPermission): the administrator holds it, bob doesn't.
		[Fact]
		public void EditGroups_HeldByTheAdministratorOnly()
		{
			using (new TempDataRoot())
			{
				Assert.True(Helper.HasPermission(AdminWithBob().Configuration, "EditGroups"));
				Assert.False(Helper.HasPermission(LogIn("bob", "Bob-pass1").Configuration, "EditGroups"));
			}
		}

		// A rule denying "rename and delete" handed down from a folder keeps bob from deleting a file in it.
		[Fact]
		public void PermissionRule_DenyHandedDown_RefusesDelete()
		{
			using (new TempDataRoot())
			{
				var admin = AdminWithBob();
				string bob = admin.GetAllUser().First(u => u.Name == "bob").Id;
				string folder = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "Contracts" });
				string file = admin.CreateFile(null, folder, "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("a")), null);
				admin.SaveCredRules(folder, new[] { new CredRule { Object = new CredObject { Id = bob, Type = CredObjectType.User }, Denied = new[] { Credential.RenameDeleteFilesFolders }, Inheritable = true } }, false, null, null);

				var b = LogIn("bob", "Bob-pass1");
				Assert.DoesNotContain(Credential.DELETE_FILE, b.GetCredentials(file));
				var ex = Assert.Throws<DMSException>(() => b.DeleteEntries(new[] { file }));
				Assert.Equal(RequestResultType.MissingPermissions, ex.Type);
				Assert.Single(b.GetChildEntries(folder, FileSystemEntryType.File).Entries);
			}
		}

		// Rights tab's "Hide inaccessible" (offered when GetCredRules answers a value): true unless saved otherwise, kept by a save
		// that leaves it out; a folder saved false lists to bob also the file he may not read, one left at true leaves it out.
		[Fact]
		public void HideInaccessible_KeptPerFolder_ListingShowsUnreadableEntriesWhenFalse()
		{
			using (new TempDataRoot())
			{
				var admin = AdminWithBob();
				string bob = admin.GetAllUser().First(u => u.Name == "bob").Id;
				var denyRead = new[] { new CredRule { Object = new CredObject { Id = bob, Type = CredObjectType.User }, Denied = new[] { Credential.Read } } };
				string shown = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "Shown" }), hidden = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "Hidden" });
				foreach (var folder in new[] { shown, hidden })
					admin.SaveCredRules(admin.CreateFile(null, folder, "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("a")), null), denyRead, false, null, null);
				admin.GetCredRules(hidden, out _, out bool? hide);
				Assert.True(hide);
				admin.SaveCredRules(shown, new CredRule[0], false, false, null);
				admin.SaveCredRules(shown, new CredRule[0], false, null, null);
				admin.GetCredRules(shown, out _, out hide);
				Assert.False(hide);

				var b = LogIn("bob", "Bob-pass1");
				Assert.Single(b.GetChildEntries(shown, FileSystemEntryType.File).Entries);
				Assert.Empty(b.GetChildEntries(hidden, FileSystemEntryType.File).Entries);
			}
		}

		// User editor's "Two-factor authentication required" is saved inverted (TwoFactorDisabled "True") and read back as TwoFactorAuth:
		// bob's saved requirement is answered as his TwoFactorAuth and asks him for a code; unticked (saved with the answered attribute
		// copied along, as the editor does) neither is left.
		[Fact]
		public void SecondFactor_UserRequirement_AnsweredAsTwoFactorAuth()
		{
			using (new TempDataRoot())
			{
				var admin = AdminWithBob();
				var bob = admin.GetAllUser().First(u => u.Name == "bob");
				bob.EntityAttributes[UserManagementUser.TwoFactorDisabled] = bool.TrueString;
				admin.ModifyUser(bob);
				bob = admin.GetAllUser().First(u => u.Name == "bob");
				Assert.Equal(bool.TrueString, bob.EntityAttributes[UserManagementEntity.TwoFactorAuth]);
				Assert.Equal(LoginResultType.InitialSecondFactorRequired, Assert.Throws<DMSLoginException>(() => new ServerConnection("srv", Uri, "TorroNix").Login(null, "bob", "Bob-pass1")).Type);

				bob.EntityAttributes[UserManagementUser.TwoFactorDisabled] = null;
				admin.ModifyUser(bob);
				Assert.False(admin.GetAllUser().First(u => u.Name == "bob").EntityAttributes.ContainsKey(UserManagementEntity.TwoFactorAuth));
				LogIn("bob", "Bob-pass1");
			}
		}

		private static string LocalStoreRoot => MelnoTec.DMS.Connection.Types.FileSystemEntry.Static_Root;

		// A new user under a policy with a password history (crashed before), then the account page's password change
		// (LoginHelper.ServerChangePassword) refusing a password used before.
		[Fact]
		public void PasswordHistory_RefusesReusedPassword()
		{
			using (new TempDataRoot())
			{
				var admin = LogIn("admin", "Secret1");
				admin.CreatePasswordPolicy(new UserManagementPasswordPolicy { Name = "history", CompareLastPasswords = 3 });
				admin.CreateUser(new UserManagementUser { Name = "bob", Password = "Bob-pass1", PasswordPolicyName = "history" });

				var b = LogIn("bob", "Bob-pass1");
				var helper = new LoginHelper(b, LoginHandling.GetSimpleLoginHandler(null, b, "bob", "Bob-pass1"));
				helper.ServerChangePassword("bob", "Bob-pass1", "Bob-pass2", null);
				Assert.Throws<DMSException>(() => helper.ServerChangePassword("bob", "Bob-pass2", "Bob-pass1", null));
				helper.ServerChangePassword("bob", "Bob-pass2", "Bob-pass3", null);
			}
		}

		// UserManagementItem locks "UserManagement", no entry: a named lock, held against a second user until released.
		[Fact]
		public void NamedLock_OnNoEntry_HeldAgainstOtherUser()
		{
			using (new TempDataRoot())
			{
				var admin = AdminWithBob();
				var held = admin.AcquireLock(new[] { "UserManagement" }, false);
				var b = LogIn("bob", "Bob-pass1");
				Assert.Null(b.AcquireLock(new[] { "UserManagement" }, true));
				held.Release();
				Assert.NotNull(b.AcquireLock(new[] { "UserManagement" }, true));
			}
		}

		// The new-version dialog (NewVersionModel) and the archive dialog watch their files' locks through Locked notifications: a lock
		// taken as the version creation takes it, and its release, reach another session as Locked.
		[Fact]
		public void Lock_TakenAndReleased_ReachesOtherSessionAsLocked()
		{
			using (new TempDataRoot())
			{
				var admin = LogIn("admin", "Secret1");
				string folder = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "Docs" });
				string file = admin.CreateFile(null, folder, "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("a")), null);
				var locked = new ConcurrentQueue<DMSItemNotification>();
				var watcher = LogIn("admin", "Secret1");
				watcher.ItemNotifications += (s, e) => { foreach (var n in e.Notifications.Where(a => a.Type == DMSItemNotification.NotificationType.Locked && a.ItemId == file)) locked.Enqueue(n); };

				var held = admin.AcquireLock(new[] { file }, true, false);
				Assert.True(SpinWait.SpinUntil(() => locked.Count == 1, 5000));
				held.Release();
				Assert.True(SpinWait.SpinUntil(() => locked.Count == 2, 5000));
				Assert.Null(watcher.GetEntries(file).Single().Lock);
			}
		}

		// Data export writes <target>/<name>.dmsx; the import's test log-in (FileSystemActions.DataImport) opens it as a PAC
		// and DMSXImport brings the file back with its version.
		[Fact]
		public void DataExport_DmsxOpensForImport()
		{
			using (var root = new TempDataRoot())
			{
				var admin = LogIn("admin", "Secret1");
				string folder = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "Out" });
				string file = admin.CreateFile(null, folder, "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("one")), null);
				admin.CreateVersion(new VersionInfo { Id = file, Version = "1.0" });
				Assert.True(new RepositoryExport(null, admin, folder, root.Dir, string.Empty, false).Export(null));

				string dmsx = Path.Combine(root.Dir, "Out.dmsx");
				using (var test = new PACConnection(dmsx, "Out", "TorroNix"))
					test.Login(null, primaryPassword: string.Empty, loginParameters: LoginParameter.TestLogin);
				string target = admin.CreateFolder(LocalStoreRoot, new FolderInfo { Name = "In" });
				using (var fs = File.OpenRead(dmsx)) Assert.True(admin.DMSXImport(target, fs, string.Empty) > 0);
				var imported = admin.GetChildEntries(target, FileSystemEntryType.File).Entries.Single();
				Assert.Equal("1.0", admin.GetVersions(new[] { imported.Id }, false).Single().Version);
			}
		}
	}
}
