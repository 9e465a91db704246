// Stand-in for MelnoTec.DMS.Connection.DMSConnection (DMS server client), part 2: session, users, locks, favourites, search, configuration on the local store.
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.Connection
{
	public partial class DMSConnection
	{
		#region session
		/// <summary>Log-in against the users of the store; on an empty store the first log-in creates that user as administrator.</summary>
		public virtual void Login(IProgressStatus progress, string userName = null, string password = null, string secondFactor = null, string primaryPassword = null, string loginParameters = null)
		{
			if (string.IsNullOrWhiteSpace(userName)) throw new DMSLoginException(LoginResultType.WrongPassword, tr._("Please enter a user name."));
			var u = Write(d =>
			{
				if (d.Users.Count == 0)
				{
					var nu = new StoreUser { User = new UserManagementUser { Id = NewId(d), Name = userName, DisplayName = userName, HasPassword = true }, Salt = LocalStore.NewSalt(), PasswordChanged = DateTime.Now };
					nu.Hash = LocalStore.HashPassword(password, nu.Salt);
					d.Users.Add(nu);
					d.Groups.Add(new UserManagementGroup { Id = NewId(d), Name = AdminGroup, Description = AdminGroup, ChildUsers = new[] { nu.User.Id } });
				}
				var su = d.Users.FirstOrDefault(a => string.Equals(a.User.Name, userName, StringComparison.OrdinalIgnoreCase));
				var policy = su == null ? null : PolicyOf(d, su.User);
				if (su == null || su.User.Locked || !su.User.Enabled || (su.User.Expires != null && su.User.Expires < DateTime.Now)) return su;
				if (LocalStore.HashPassword(password, su.Salt) != su.Hash)
				{
					su.FailedAttempts++;
					if (policy != null && policy.MaxFailedAttemps > 0 && su.FailedAttempts >= policy.MaxFailedAttemps) su.User.Locked = true;
					return null;
				}
				su.FailedAttempts = 0;
				if (loginParameters != LoginParameter.TestLogin)
				{
					d.SavedLogins.RemoveAll(a => a.Id == Environment.MachineName + "/" + su.User.Id);
					d.SavedLogins.Add(new SavedLogin { Id = Environment.MachineName + "/" + su.User.Id, DeviceDisplay = Environment.MachineName, FirstLogin = DateTime.Now, LastLogin = DateTime.Now, State = SavedLoginState.Recent });
					foreach (var k in d.Locks.Where(a => a.Value.User == su.User.Id && !a.Value.Permanent).Select(a => a.Key).ToList()) d.Locks.Remove(k);
				}
				return su;
			});
			if (u == null) throw new DMSLoginException(LoginResultType.WrongPassword, tr._("Wrong user name or password."));
			if (u.User.Locked || !u.User.Enabled || (u.User.Expires != null && u.User.Expires < DateTime.Now))
				throw new DMSLoginException(LoginResultType.WrongPassword, tr._("The account '{0}' is locked, disabled or expired.", userName));
			var pol = Read(d => PolicyOf(d, u.User));
			if (u.User.PasswordChangeForced || (pol != null && pol.MaxLifetime > 0 && (DateTime.Now - u.PasswordChanged).TotalSeconds > pol.MaxLifetime))
				throw new DMSLoginException(LoginResultType.PasswordExpired, tr._("The password has expired and must be changed."));
			if (loginParameters == LoginParameter.TestLogin) return;
			m_userId = u.User.Id;
			UserName = u.User.Name;
			UserDisplayName = string.IsNullOrEmpty(u.User.DisplayName) ? u.User.Name : u.User.DisplayName;
			m_admin = Read(d => IsAdmin(d, m_userId));
			StartSession();
		}

		protected void SetUser(string id, bool admin) { m_userId = id; m_admin = admin; }

		protected void StartSession()
		{
			LoadConfiguration();
			SetStatus(ConnectionStatus.Ready);
			NewSession?.Invoke(this, EventArgs.Empty);
		}

		private void SetStatus(ConnectionStatus s)
		{
			if (m_status == s) return;
			m_status = s;
			ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual IEnumerable<string> Permissions(bool admin)
		{
			var p = new List<string> { FAVORITES, "CanBeFavorite", OPEN_FAVORITES_FOLDER, FAVORITE_CHANGE_NOTIFICATIONS, RECENT_EDITS, SUPPORTS_LINKS, NEW_LINK_STYLE, DESTROY_ACTION,
				EXTENDED_FOLDER_CONFIG, USER_AUTH_PW_CHANGE, PERMISSIONNAME_FAVORITE_GET_FAVORITES, PERMISSIONNAME_FAVORITE_SET_FAVORITES, NO_SMIME, NO_OAUTH_EMAIL,
				NO_ELASTICSEARCH_SORTING, NO_VIRTUAL_GROUPS, NO_SUBFILES, NO_PUSH_SETTINGS };
			p.Add("SALES"); // no licence: the local store is an unlicensed (sales) server, so a connection licenses no machine
			string h = LocalStore.PluginConstant("HIERARCHICAL_EA");
			if (h != null) p.Add(h);
			if (admin) p.AddRange(new[] { ADMIN, MelnoTec.DMS.Connection.Collections.DMSPermissions.ManageFields, USER_MANAGEMENT, LOAD_USER_MGMT, ConnectionConfiguration.CONNECTION_ADMIN, ConnectionConfiguration.SERVER_INFO, ConnectionConfiguration.USER_READER });
			return p;
		}

		private void LoadConfiguration()
		{
			Read(d =>
			{
				Configuration = new ConnectionConfiguration
				{
					Permissions = Permissions(m_admin).ToArray(), Configuration = new Dictionary<string, string>(d.ConfigStrings),
					ArchiveTimespans = d.Parameters.Timespans ?? new ArchiveTimespan[0], DefaultVersionIncrement = d.Parameters.DefaultVersionIncrement?.ToString(3),
					DisplayedVersionFields = d.Parameters.DisplayedVersionFields
				};
				MailConfiguration = d.Mail;
				PluginConfig = d.ConfigStrings.Where(a => a.Key.StartsWith("plugin:")).Select(a => a.Key.Split(new[] { ':' }, 3)).Where(a => a.Length == 3)
					.Select(a => new PluginConfiguration { PlugIn = a[1], Key = a[2], Value = d.ConfigStrings[string.Join(":", a)] }).ToArray();
				return 0;
			});
		}

		public void Disconnect(bool dropCredentials)
		{
			if (m_status != ConnectionStatus.Ready) return;
			m_userId = null;
			SetStatus(ConnectionStatus.NotReady);
			SessionLost?.Invoke(this, new SessionLostEventArgs(true, tr._("Disconnected.")));
		}

		public virtual void DoNewSession() { if (m_status == ConnectionStatus.Ready) NewSession?.Invoke(this, EventArgs.Empty); }

		public void Dispose() => Disconnect(false);

		public void DoItemNotifications(object sender, DMSItemNotificationEventArgs e) => ItemNotifications?.Invoke(sender ?? this, e);

		public void UpdateCurrentLanguage(string language) { CheckSession(); Write(d => { d.UserLanguage[m_userId] = language; }); }

		public void ChangePassword(string userName, string oldPassword, string newPassword, string secondFactor)
		{
			Write(d =>
			{
				var su = d.Users.FirstOrDefault(a => string.Equals(a.User.Name, userName ?? UserName, StringComparison.OrdinalIgnoreCase));
				if (su == null || LocalStore.HashPassword(oldPassword, su.Salt) != su.Hash) throw new DMSException(RequestResultType.NotAllowed, -1, tr._("The old password is wrong."));
				var pol = PolicyOf(d, su.User);
				if (pol != null && pol.MinLifetime > 0 && (DateTime.Now - su.PasswordChanged).TotalSeconds < pol.MinLifetime && !su.User.PasswordChangeForced)
					throw new DMSException(RequestResultType.NotAllowed, -1, tr._("The password can't be changed yet."));
				SetPassword(d, su, newPassword);
			}, "ChangePassword " + userName);
		}

		internal UserManagementPasswordPolicy GetPasswordPolicyOf(string userName)
			=> m_store == null ? null : Read(d => d.Users.FirstOrDefault(a => string.Equals(a.User.Name, userName, StringComparison.OrdinalIgnoreCase)) is StoreUser u ? PolicyOf(d, u.User) : null);

		private static UserManagementPasswordPolicy PolicyOf(StoreData d, UserManagementUser u) => d.Policies.FirstOrDefault(p => p.Name == u.PasswordPolicyName);

		private static void SetPassword(StoreData d, StoreUser su, string password)
		{
			var pol = PolicyOf(d, su.User);
			password = password ?? "";
			if (pol != null)
			{
				int types = new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(f => password.Any(f));
				string err = password.Length < pol.MinLength ? tr._("The password must have at least {0} characters.", pol.MinLength)
					: pol.MaxLength > 0 && password.Length > pol.MaxLength ? tr._("The password must have at most {0} characters.", pol.MaxLength)
					: types < pol.MinCharTypes ? tr._("The password must contain at least {0} kinds of characters.", pol.MinCharTypes)
					: pol.CompareUserDataLenth > 0 && su.User.Name.Length >= pol.CompareUserDataLenth && password.IndexOf(su.User.Name, StringComparison.OrdinalIgnoreCase) >= 0 ? tr._("The password must not contain the user name.")
					: pol.CompareLastPasswords > 0 && su.OldHashes.Skip(Math.Max(0, su.OldHashes.Count - (int)pol.CompareLastPasswords)).Contains(LocalStore.HashPassword(password, su.Salt)) ? tr._("The password was used before.")
					: pol.Name == UserManagementPasswordPolicy.AsciiOnlyName && password.Any(c => c > 127) ? tr._("The password must contain ASCII characters only.") : null;
				if (err != null) throw new DMSException(RequestResultType.InvalidParameter, -1, err);
			}
			if (su.Hash != null) su.OldHashes.Add(su.Hash);
			su.Salt = LocalStore.NewSalt();
			su.Hash = LocalStore.HashPassword(password, su.Salt);
			su.OldHashes = su.OldHashes.Select(h => h).ToList();
			su.PasswordChanged = DateTime.Now;
			su.User.PasswordChangeForced = false;
			su.User.HasPassword = true;
		}

		public void ConfirmTwoFactor(string code) => throw new DMSException(RequestResultType.NotSupported, -1, tr._("Two-factor authentication is not available."));
		public void ResetTwoFactor() { CheckSession(); }
		public void ResetTwoFactor(UserManagementEntity user) { CheckSession(); }

		public string CreateImpersonalisationToken(string sessionId, string applicationName, string requesterName, string requesterDisplayName, TimeSpan lifetime)
		{
			CheckSession();
			var t = new ImpersonalisationToken { Token = Guid.NewGuid().ToString("N"), ApplicationName = applicationName, RequesterName = requesterName, RequesterDisplayName = requesterDisplayName, Expires = DateTime.Now + lifetime };
			Write(d => { d.Tokens.Add(t); });
			return t.Token;
		}

		public void DropImpersonalisationTokens(string[] tokens) { CheckSession(); Write(d => { d.Tokens.RemoveAll(a => tokens.Contains(a.Token)); }); }
		public SavedLogin[] GetSavedLogins() { CheckSession(); return Read(d => d.SavedLogins.Where(a => a.Id.EndsWith("/" + m_userId)).ToArray()); }
		public void DropSavedLogins(SavedLogin[] logins) { CheckSession(); Write(d => { d.SavedLogins.RemoveAll(a => logins.Any(l => l.Id == a.Id)); }); }
		#endregion

		#region users, groups, password policies, rights
		private static bool IsAdmin(StoreData d, string userId) => d.Groups.Any(g => g.Name == AdminGroup && g.ChildUsers.Contains(userId));

		private void CheckAdmin() { CheckSession(); if (!m_admin) throw new DMSException(RequestResultType.NotAuthorized, -1, tr._("Administrator rights are needed.")); }

		private static UserManagementUser UserOut(StoreData d, StoreUser su)
		{
			var u = su.User;
			u.Password = null;
			u.HasPassword = su.Hash != null;
			u.ParentGroups = d.Groups.Where(g => g.ChildUsers.Contains(u.Id)).Select(g => g.Id).ToArray();
			return u;
		}

		public UserManagementUser[] GetAllUser() { CheckSession(); return Read(d => d.Users.Select(u => UserOut(d, u)).ToArray()); }

		public UserManagementGroup[] GetAllGroups()
		{
			CheckSession();
			return Read(d => d.Groups.Select(g => { g.ParentGroups = d.Groups.Where(p => p.ChildGroups.Contains(g.Id)).Select(p => p.Id).ToArray(); return g; }).ToArray());
		}

		public UserManagementPasswordPolicy[] GetAllPasswordPolicies() { CheckSession(); return Read(d => d.Policies.ToArray()); }

		public string CreateUser(UserManagementUser user)
		{
			CheckAdmin();
			return Write(d =>
			{
				if (string.IsNullOrWhiteSpace(user.Name) || d.Users.Any(a => string.Equals(a.User.Name, user.Name, StringComparison.OrdinalIgnoreCase)))
					throw new DMSException(RequestResultType.ConstraintConflict, -1, tr._("The user name '{0}' is empty or exists already.", user.Name));
				string pw = user.Password;
				user.Id = NewId(d);
				var su = new StoreUser { User = user };
				if (!string.IsNullOrEmpty(pw)) { bool forced = user.PasswordChangeForced; SetPassword(d, su, pw); user.PasswordChangeForced = forced; }
				user.Password = null;
				d.Users.Add(su);
				SetParents(d, user.Id, user.ParentGroups, true);
				return user.Id;
			}, "CreateUser " + user.Name);
		}

		public void ModifyUser(UserManagementUser user)
		{
			CheckAdmin();
			Write(d =>
			{
				var su = d.Users.FirstOrDefault(a => a.User.Id == user.Id) ?? throw new DMSException(RequestResultType.NotFound, -1, tr._("User not found."));
				string pw = user.Password;
				user.Password = null;
				su.User = user;
				if (!string.IsNullOrEmpty(pw)) { bool forced = user.PasswordChangeForced; SetPassword(d, su, pw); user.PasswordChangeForced = forced; }
				if (user.ParentGroups != null) SetParents(d, user.Id, user.ParentGroups, true);
			}, "ModifyUser " + user.Name);
		}

		private static void SetParents(StoreData d, string id, string[] parents, bool isUser)
		{
			if (parents == null) return;
			foreach (var g in d.Groups)
			{
				var l = (isUser ? g.ChildUsers : g.ChildGroups).Where(a => a != id).ToList();
				if (parents.Contains(g.Id)) l.Add(id);
				if (isUser) g.ChildUsers = l.ToArray(); else g.ChildGroups = l.ToArray();
			}
		}

		public void DeleteUser(string userId)
		{
			CheckAdmin();
			if (userId == m_userId) throw new DMSException(RequestResultType.NotAllowed, -1, tr._("You can't delete yourself."));
			Write(d => { d.Users.RemoveAll(a => a.User.Id == userId); SetParents(d, userId, new string[0], true); }, "DeleteUser " + userId);
		}

		public void UnlockUser(UserManagementUser user) => UnlockUser(user.Id);
		public void UnlockUser(string userId)
		{
			CheckAdmin();
			Write(d => { foreach (var u in d.Users.Where(a => a.User.Id == userId)) { u.User.Locked = false; u.FailedAttempts = 0; } });
		}

		public string CreateGroup(UserManagementGroup group)
		{
			CheckAdmin();
			return Write(d =>
			{
				if (string.IsNullOrWhiteSpace(group.Name) || d.Groups.Any(g => g.Name == group.Name)) throw new DMSException(RequestResultType.ConstraintConflict, -1, tr._("The group name '{0}' is empty or exists already.", group.Name));
				group.Id = NewId(d);
				d.Groups.Add(group);
				SetParents(d, group.Id, group.ParentGroups, false);
				return group.Id;
			}, "CreateGroup " + group.Name);
		}

		public void ModifyGroup(UserManagementGroup group)
		{
			CheckAdmin();
			Write(d =>
			{
				int i = d.Groups.FindIndex(g => g.Id == group.Id);
				if (i < 0) throw new DMSException(RequestResultType.NotFound, -1, tr._("Group not found."));
				if (d.Groups[i].Name == AdminGroup) group.Name = AdminGroup;
				d.Groups[i] = group;
				SetParents(d, group.Id, group.ParentGroups, false);
			}, "ModifyGroup " + group.Name);
		}

		public void DeleteGroup(string groupId)
		{
			CheckAdmin();
			Write(d =>
			{
				if (d.Groups.Any(g => g.Id == groupId && g.Name == AdminGroup)) throw new DMSException(RequestResultType.NotAllowed, -1, tr._("The administrators group can't be deleted."));
				d.Groups.RemoveAll(g => g.Id == groupId); SetParents(d, groupId, new string[0], false);
			}, "DeleteGroup " + groupId);
		}

		public void CreatePasswordPolicy(UserManagementPasswordPolicy policy)
		{
			CheckAdmin();
			Write(d =>
			{
				if (string.IsNullOrWhiteSpace(policy.Name) || d.Policies.Any(p => p.Name == policy.Name)) throw new DMSException(RequestResultType.ConstraintConflict, -1, tr._("The policy name '{0}' is empty or exists already.", policy.Name));
				d.Policies.Add(policy);
			});
		}

		public void ModifyPasswordPolicy(UserManagementPasswordPolicy policy)
		{
			CheckAdmin();
			Write(d => { int i = d.Policies.FindIndex(p => p.Name == policy.Name); if (i < 0) throw new DMSException(RequestResultType.NotFound, -1, tr._("Policy not found.")); d.Policies[i] = policy; });
		}

		public void DeletePasswordPolicy(string name) { CheckAdmin(); Write(d => { d.Policies.RemoveAll(p => p.Name == name); }); }

		public Credential[] GetCredentials(string obj) { CheckSession(); return AllCredentials; }
		public IEnumerable<Credential> GetConnectionCredentials() { CheckSession(); return AllCredentials; }

		public CredObject[] GetCredObjects(string parent, CredObjectType[] types)
		{
			CheckSession();
			return Read(d => d.Users.Where(u => types == null || types.Contains(CredObjectType.User))
				.Select(u => new CredObject { Id = u.User.Id, Name = u.User.Name, Login = u.User.Name, Description = u.User.DisplayName, Type = CredObjectType.User })
				.Concat(d.Groups.Where(g => types == null || types.Contains(CredObjectType.Group)).Select(g => new CredObject { Id = g.Id, Name = g.Name, Description = g.Description, Type = CredObjectType.Group })).ToArray());
		}

		public CredRule[] GetCredRules(string obj, out bool stopInheritance, out bool? hideInaccessible)
		{
			CheckSession();
			var r = Read(d => Tuple.Create(d.Rules.TryGetValue(obj ?? "", out var rules) ? rules : new CredRule[0], d.StopInheritance.TryGetValue(obj ?? "", out var s) && s));
			stopInheritance = r.Item2;
			hideInaccessible = null;
			return r.Item1;
		}

		public void SaveCredRules(string obj, CredRule[] rules, bool stopInheritance, bool? hideInaccessible, string comment)
		{
			CheckAdmin();
			Write(d => { d.Rules[obj ?? ""] = rules ?? new CredRule[0]; d.StopInheritance[obj ?? ""] = stopInheritance; }, "SaveCredRules " + obj);
			Notify(DMSItemNotification.NotificationType.PermitsChanged, obj, null);
		}

		public CredRule[] GetConnectionRules() => GetCredRules("", out _, out _);
		public void SaveConnectionRules(CredRule[] rules) => SaveCredRules("", rules, false, null, null);
		#endregion

		#region locks and check-outs
		/// <summary>Short lock for an edit; null (or DMSException Locked) when another user holds one.</summary>
		public EntryLock AcquireLock(string[] items, bool noExceptions, bool customEntry = false)
		{
			CheckSession();
			string group = Guid.NewGuid().ToString("N");
			var taken = new List<string>();
			try
			{
				Write(d =>
				{
					foreach (var id in items)
					{
						if (!customEntry) Node(d, id);
						if (d.Locks.TryGetValue(id, out var l) && (l.Expires == null || l.Expires > DateTime.Now))
						{
							if (l.User != m_userId) CheckNotLockedByOther(d, id);
							continue;
						}
						d.Locks[id] = new StoreLock { GroupId = group, User = m_userId, Since = DateTime.Now };
						taken.Add(id);
					}
				}, "AcquireLock " + string.Join(",", items));
			}
			catch (DMSException) when (noExceptions) { return null; }
			foreach (var id in taken) Notify(DMSItemNotification.NotificationType.LockChanged, id, null);
			return new EntryLock(() => DropLock(group, taken.ToArray()));
		}

		public EntryLock AcquireNamedLock(string name) => AcquireLock(new[] { "named:" + name }, false, true);

		public void DropLock(string lockGroup, string[] items)
		{
			if (m_store == null) return;
			var dropped = Write(d => items.Where(i => d.Locks.TryGetValue(i, out var l) && (lockGroup == null || l.GroupId == lockGroup) && (l.User == m_userId || m_admin)).Where(i => d.Locks.Remove(i)).ToList(), "DropLock " + string.Join(",", items));
			foreach (var id in dropped) Notify(DMSItemNotification.NotificationType.LockChanged, id, null);
		}

		/// <summary>Check-out: a lock that stays after the session until released.</summary>
		public void AcquirePermanentLock(string groupId, string[] items, string machineId, DateTime? expire)
		{
			CheckSession();
			Write(d =>
			{
				foreach (var id in items) { Node(d, id); CheckNotLockedByOther(d, id); }
				foreach (var id in items) d.Locks[id] = new StoreLock { GroupId = groupId ?? Guid.NewGuid().ToString("N"), User = m_userId, MachineId = machineId, Permanent = true, Since = DateTime.Now, Expires = expire };
			}, "AcquirePermanentLock " + string.Join(",", items));
			foreach (var id in items) Notify(DMSItemNotification.NotificationType.PermanentLockAdded, id, null);
		}

		public bool ReleasePermanentLock(string groupId, string[] items, bool noExceptions)
		{
			CheckSession();
			try
			{
				Write(d =>
				{
					foreach (var id in items)
					{
						if (!d.Locks.TryGetValue(id, out var l)) continue;
						if (!l.Permanent || (groupId != null && l.GroupId != groupId) || (l.User != m_userId && !m_admin))
							throw new DMSException(RequestResultType.LockIsNotReleased, -1, tr._("The lock of '{0}' can't be released.", id));
					}
					foreach (var id in items) d.Locks.Remove(id);
				}, "ReleasePermanentLock " + string.Join(",", items));
			}
			catch (DMSException) when (noExceptions) { return false; }
			foreach (var id in items) Notify(DMSItemNotification.NotificationType.PermanentLockDeleted, id, null);
			return true;
		}

		public FileSystemEntry[] GetLockedEntries(FileSystemEntryType types)
		{
			CheckSession();
			return Read(d => d.Locks.Where(l => l.Value.User == m_userId && l.Value.Permanent).Select(l => Node(d, l.Key, false)).Where(n => n != null && (n.Type & types) != 0).Select(n => Entry(d, n)).ToArray());
		}
		#endregion

		#region favourites, recent edits, notifications, dashboard
		private List<string> UserList(Dictionary<string, List<string>> dict)
		{
			if (!dict.TryGetValue(m_userId, out var l)) dict[m_userId] = l = new List<string>();
			return l;
		}

		public void AddFavorite(string item) { CheckSession(); Write(d => { var l = UserList(d.Favorites); if (!l.Contains(item)) l.Add(item); }); Notify(DMSItemNotification.NotificationType.ADD, item, null); }
		public void RemoveFavorite(string item) { CheckSession(); Write(d => { UserList(d.Favorites).Remove(item); UserList(d.FavoriteNotifications).Remove(item); }); Notify(DMSItemNotification.NotificationType.DELETE, item, null); }
		public void EnableFavoriteChangeNotifications(string item) { CheckSession(); Write(d => { var l = UserList(d.FavoriteNotifications); if (!l.Contains(item)) l.Add(item); }); }
		public void DisableFavoriteChangeNotifications(string item) { CheckSession(); Write(d => { UserList(d.FavoriteNotifications).Remove(item); }); }
		public FileSystemEntry[] GetFavorites(FileSystemEntryType types) { CheckSession(); return Read(d => UserList(d.Favorites).Select(i => Node(d, i, false)).Where(n => n != null && (n.Type & types) != 0).Select(n => Entry(d, n)).ToArray()); }
		public string[] GetUserNotificationFavorites() { CheckSession(); return Read(d => UserList(d.FavoriteNotifications).ToArray()); }
		public FileSystemEntry[] GetRecentEdits() { CheckSession(); return Read(d => UserList(d.RecentEdits).Select(i => Node(d, i, false)).Where(n => n != null).Select(n => Entry(d, n)).ToArray()); }

		public Notification[] GetJobNotifications(int id) => throw new DMSException(RequestResultType.NotFound, -1, tr._("Background job {0} not found.", id));
		public void CancelBackgroundJob(int id) => throw new DMSException(RequestResultType.NotFound, -1, tr._("Background job {0} not found.", id));
		public void ResumeBackgroundJob(int id, Dictionary<string, string> args) => throw new DMSException(RequestResultType.NotFound, -1, tr._("Background job {0} not found.", id));

		public QueryableResult<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry> GetDashboard() => new QueryableResult<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry>(new MelnoTec.DMS.ClientPlugin.API.IDashboardEntry[0].AsQueryable());
		public DateTime GetDashboardLastChanged() => DateTime.MinValue;
		#endregion

		#region queries and search
		public string AddQuery(QueryEntry query)
		{
			CheckSession();
			return Write(d => { query.QueryID = NewId(d); d.Queries.Add(query); return query.QueryID; });
		}

		public void RemoveQuery(string id) { CheckSession(); Write(d => { d.Queries.RemoveAll(q => q.QueryID == id); }); }
		public QueryEntry[] GetQueries(string id) { CheckSession(); return Read(d => d.Queries.Where(q => string.IsNullOrEmpty(id) || q.QueryID == id).ToArray()); }

		/// <summary>Searches file names and metadata with the program's SearchExpression; plain text when it can't be parsed.</summary>
		public SearchFileResult[] PerformSearch(string query, Dictionary<string, string> options)
		{
			CheckSession();
			MelnoTec.DMS.SearchExpression expr = null;
			try { if (!string.IsNullOrWhiteSpace(query)) expr = MelnoTec.DMS.SearchExpression.Parse(query, new Dictionary<string, string>()); } catch { }
			string Opt(string k) => options != null && options.TryGetValue(k, out var v) ? v : null;
			bool latest = Opt("latest") != "false", fulltext = Opt("fulltext") == "true";
			string dir = Opt("directory_id");
			return Read(d => d.Nodes.Values.Where(n => n.File != null && !n.Deleted && (string.IsNullOrEmpty(dir) || IsRootId(dir) || Ancestors(d, n).Any(a => a.Id == dir)))
				.Select(n =>
				{
					var f = FileInfo(d, n);
					var versions = n.Versions.Count == 0 || f.OnLastVersion == false && latest
						? new List<VersionInfo> { new VersionInfo { Id = n.Id, Version = LocalStore.WorkVersion, FieldData = f.FieldData, GroupData = f.GroupData, Created = f.Created, CreatedBy = f.CreatedBy, Size = f.Size, Hash = f.Hash } }
						: latest ? new List<VersionInfo> { n.Versions.Last() } : n.Versions;
					var hits = versions.Where(v => string.IsNullOrWhiteSpace(query) || Match(d, n, v.FieldData ?? new FieldData[0], expr ?? new MelnoTec.DMS.SearchExpression.Var(), expr == null ? query : null, fulltext ? v.Version : null))
						.Select(v => new SearchFileVersionResult { Version = v }).ToArray();
					return hits.Length == 0 ? null : new SearchFileResult { File = f, Versions = hits };
				}).Where(r => r != null).ToArray());
		}

		private static bool Contains(string s, string t) => s != null && t != null && s.IndexOf(t.Trim().Trim('"'), StringComparison.CurrentCultureIgnoreCase) >= 0;

		private static IEnumerable<string> Words(MelnoTec.DMS.SearchExpression e)
			=> e is MelnoTec.DMS.SearchExpression.Var v ? (v.Keys.Count > 0 ? v.Keys : new List<string> { v.Text }) : new[] { e?.ToString() };

		private string Content(StoreNode n, string version)
		{
			string p = m_store.ContentPath(n.Id, version);
			return version != null && System.IO.File.Exists(p) && new System.IO.FileInfo(p).Length < 10 << 20 ? System.IO.File.ReadAllText(p) : null;
		}

		/// <summary>Whether a file version matches the expression (or the plain text when the query didn't parse); version set = search the content too.</summary>
		private bool Match(StoreData d, StoreNode n, FieldData[] fields, MelnoTec.DMS.SearchExpression e, string plain, string version)
		{
			bool Word(string w) => Contains(n.Name, w) || fields.Any(f => Contains(f.Data, w)) || (version != null && Contains(Content(n, version), w));
			if (plain != null) return Word(plain);
			switch (e)
			{
				case MelnoTec.DMS.SearchExpression.And a: return a.Inner.All(x => Match(d, n, fields, x, null, version));
				case MelnoTec.DMS.SearchExpression.Or o: return o.Inner.Any(x => Match(d, n, fields, x, null, version));
				case MelnoTec.DMS.SearchExpression.Not x: return !Match(d, n, fields, x.Inner, null, version);
				case MelnoTec.DMS.SearchExpression.Metadata m:
					var fd = fields.Where(f => f.FieldId == m.Key || (d.Nodes.TryGetValue(f.FieldId ?? "", out var fn) && (fn.Name == m.KeyName || fn.Name == m.Key))).Select(f => f.Data)
						.Concat(string.Equals(m.KeyName ?? m.Key, "Name", StringComparison.OrdinalIgnoreCase) ? new[] { n.Name } : new string[0]).ToList();
					return Words(m.Value).All(w => fd.Any(v => Compare(v, w, m.Op)));
				default:
					return Words(e).Where(w => !string.IsNullOrWhiteSpace(w)).All(Word);
			}
		}

		private static bool Compare(string value, string w, MelnoTec.DMS.SearchExpression.Operator op)
		{
			if (op == MelnoTec.DMS.SearchExpression.Operator.EQU) return Contains(value, w);
			if (op == MelnoTec.DMS.SearchExpression.Operator.NOT) return !Contains(value, w);
			int c = decimal.TryParse(value, out var a) && decimal.TryParse(w, out var b) ? a.CompareTo(b)
				: DateTime.TryParse(value, out var x) && DateTime.TryParse(w, out var y) ? x.CompareTo(y) : string.Compare(value, w, StringComparison.CurrentCultureIgnoreCase);
			switch (op)
			{
				case MelnoTec.DMS.SearchExpression.Operator.LSS: return c < 0;
				case MelnoTec.DMS.SearchExpression.Operator.LEQ: return c <= 0;
				case MelnoTec.DMS.SearchExpression.Operator.GTR: return c > 0;
				default: return c >= 0;
			}
		}
		#endregion

		#region configuration
		public ServerInformations GetServerInformation()
		{
			CheckSession();
			return Read(d => new ServerInformations
			{
				Configuration = Configuration, ImpersonalisationTokens = d.Tokens.Where(t => t.Expires > DateTime.Now).ToArray(),
				InformationValues = new[] { new ServerInformationValue { Name = "Users", CurrentValue = d.Users.Count.ToString(), AllowedValue = "" },
					new ServerInformationValue { Name = "Entries", CurrentValue = d.Nodes.Count.ToString(), AllowedValue = "" } }
			});
		}

		public ConfigurationPart[] GetConfigurationParts(string[] groupIds) { CheckSession(); return Read(d => d.ConfigParts.Where(p => groupIds == null || groupIds.Contains(p.GroupId)).ToArray()); }

		public void SetConfigurationParts(ConfigurationPart[] parts)
		{
			CheckAdmin();
			Write(d => { d.ConfigParts.RemoveAll(p => parts.Any(a => a.GroupId == p.GroupId)); d.ConfigParts.AddRange(parts); }, "SetConfigurationParts");
			ServerConfigurationChanged?.Invoke(this, EventArgs.Empty);
			PushChanged?.Invoke(this, EventArgs.Empty);
		}

		public IDictionary<string, string> GetConfigurationStrings() { CheckSession(); return Read(d => d.ConfigStrings); }

		public void SetConfigurationStrings(IDictionary<string, string> configurations)
		{
			CheckAdmin();
			Write(d => { foreach (var kv in configurations) { if (kv.Value == null) d.ConfigStrings.Remove(kv.Key); else d.ConfigStrings[kv.Key] = kv.Value; } }, "SetConfigurationStrings");
			LoadConfiguration();
			ServerConfigurationChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ModifyDmsParameters(DmsParameters dmsParams)
		{
			CheckAdmin();
			Write(d => { d.Parameters = dmsParams; }, "ModifyDmsParameters");
			LoadConfiguration();
			ServerConfigurationChanged?.Invoke(this, EventArgs.Empty);
		}

		public MailConnectionConfiguration GetMailConfiguration() { CheckSession(); return Read(d => d.Mail); }

		public void SetMailConfiguration(MailConnectionConfiguration mcc)
		{
			CheckAdmin();
			Write(d => { d.Mail = mcc; });
			MailConfiguration = mcc;
			MailConfigurationChanged?.Invoke(this, EventArgs.Empty);
		}

		public void GenerateNewMailCertificate(string profileName) => throw new DMSException(RequestResultType.NotSupported, -1, tr._("Mail certificates are not available."));

		/// <summary>Mail sending stand-in: no mail leaves the machine.</summary>
		public void SendSystemMail(string to, string[] cc, string[] bcc, string subject, string profile, string language)
			=> throw new DMSException(RequestResultType.NotSupported, -1, tr._("Sending mail is not available."));
		#endregion
	}
}
