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
		/// <summary>Log-in against the users of the store; on an empty store the first log-in creates that user as administrator. Expires of 1970-01-01 (the user page's "none") never expires.</summary>
		public virtual void Login(IProgressStatus progress, string userName = null, string password = null, string secondFactor = null, string primaryPassword = null, string loginParameters = null)
		{
			if (string.IsNullOrWhiteSpace(userName)) throw new DMSLoginException(LoginResultType.WrongPassword, tr._("Please enter a user name."));
			LoginResultType? needCode = null;
			var u = Write(d =>
			{
				if (d.Users.Count == 0)
				{
					var nu = new StoreUser { User = new UserManagementUser { Id = Guid.NewGuid().ToString(), Name = userName, DisplayName = userName, HasPassword = true }, Salt = LocalStore.NewSalt(), PasswordChanged = DateTime.Now };
					nu.Hash = LocalStore.HashPassword(password, nu.Salt);
					d.Users.Add(nu);
					d.Groups.Add(new UserManagementGroup { Id = NewId(d), Name = AdminGroup, Description = AdminGroup, ChildUsers = new[] { nu.User.Id } });
				}
				var su = d.Users.FirstOrDefault(a => string.Equals(a.User.Name, userName, StringComparison.OrdinalIgnoreCase));
				var policy = su == null ? null : PolicyOf(d, su.User);
				if (su == null || su.User.Locked || !su.User.Enabled || (su.User.Expires > new DateTime(1970, 1, 1) && su.User.Expires < DateTime.Now)) return su;
				if (LocalStore.HashPassword(password, su.Salt) != su.Hash)
				{
					su.FailedAttempts++;
					if (policy != null && policy.MaxFailedAttemps > 0 && su.FailedAttempts >= policy.MaxFailedAttemps) su.User.Locked = true;
					return null;
				}
				su.FailedAttempts = 0;
				if (loginParameters != LoginParameter.TestLogin)
				{
					// second factor: the confirmed secret's code; a user who must use one and has none gets a new secret, confirmed by its first code
					if (su.TotpSecret != null ? !CodeValid(su.TotpSecret, secondFactor) : TwoFactorRequired(d, su) && !(CodeValid(su.TotpPending, secondFactor) && ConfirmSecret(su)))
					{
						if (su.TotpSecret == null) su.TotpPending = su.TotpPending ?? NewSecret();
						needCode = su.TotpSecret != null ? LoginResultType.SecondFactorRequired : LoginResultType.InitialSecondFactorRequired;
						return su;
					}
					string device = Environment.MachineName + "/" + su.User.Id;
					var old = d.SavedLogins.FirstOrDefault(a => a.Id == device);
					d.SavedLogins.RemoveAll(a => a.Id == device);
					d.SavedLogins.Add(new SavedLogin { Id = device, DeviceDisplay = Environment.MachineName, FirstLogin = old?.FirstLogin ?? DateTime.Now, LastLogin = DateTime.Now, State = old?.State ?? SavedLoginState.Recent });
					foreach (var k in d.Locks.Where(a => a.Value.User == su.User.Id && !a.Value.Permanent).Select(a => a.Key).ToList()) d.Locks.Remove(k);
				}
				return su;
			});
			if (u == null) throw new DMSLoginException(LoginResultType.WrongPassword, tr._("Wrong user name or password."));
			if (u.User.Locked || !u.User.Enabled || (u.User.Expires > new DateTime(1970, 1, 1) && u.User.Expires < DateTime.Now))
				throw new DMSLoginException(LoginResultType.WrongPassword, tr._("The account '{0}' is locked, disabled or expired.", userName));
			var pol = Read(d => PolicyOf(d, u.User));
			if (u.User.PasswordChangeForced || (pol != null && pol.MaxLifetime > 0 && (DateTime.Now - u.PasswordChanged).TotalSeconds > pol.MaxLifetime))
				throw new DMSLoginException(LoginResultType.PasswordExpired, tr._("The password has expired and must be changed."));
			if (loginParameters == LoginParameter.TestLogin) return;
			if (needCode != null)
				throw new DMSLoginException(needCode.Value, string.IsNullOrEmpty(secondFactor) ? tr._("Please enter the code of your authenticator app.") : tr._("The code is wrong."),
					needCode == LoginResultType.InitialSecondFactorRequired ? SecondFactorInfoOf(u.TotpPending, u.User) : null);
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
				NO_ELASTICSEARCH_SORTING, NO_VIRTUAL_GROUPS, NO_SUBFILES, "USER_FAVORITES" };
			if (!admin) p.Add(NO_PUSH_SETTINGS);
			p.Add("SALES"); // no licence: the local store is an unlicensed (sales) server, so a connection licenses no machine
			string h = LocalStore.PluginConstant("HIERARCHICAL_EA");
			if (h != null) p.Add(h);
			// licence and paid-module rights stay out: the store reports no licence
			if (admin) p.AddRange(new[] { ADMIN, MelnoTec.DMS.Connection.Collections.DMSPermissions.ManageFields, USER_MANAGEMENT, LOAD_USER_MGMT, ConnectionConfiguration.CONNECTION_ADMIN, ConnectionConfiguration.SERVER_INFO, ConnectionConfiguration.USER_READER,
				"DROPLOCK", TWO_FACTOR_AUTH, DEVICE_MANAGEMENT, "Meta_DMS_Users_Read", DASHBOARD, "EditGroups" });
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
				ComposeClientConfiguration(d, Configuration.Configuration);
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
			// history: "salt|hash" of the earlier passwords and the current one, each hashed with its own salt
			var history = su.OldHashes.Concat(su.Hash != null ? new[] { su.Salt + "|" + su.Hash } : new string[0]).Where(h => h.IndexOf('|') > 0).ToList();
			if (pol != null)
			{
				int types = new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(f => password.Any(f));
				string err = password.Length < pol.MinLength ? tr._("The password must have at least {0} characters.", pol.MinLength)
					: pol.MaxLength > 0 && password.Length > pol.MaxLength ? tr._("The password must have at most {0} characters.", pol.MaxLength)
					: types < pol.MinCharTypes ? tr._("The password must contain at least {0} kinds of characters.", pol.MinCharTypes)
					: pol.CompareUserDataLenth > 0 && su.User.Name.Length >= pol.CompareUserDataLenth && password.IndexOf(su.User.Name, StringComparison.OrdinalIgnoreCase) >= 0 ? tr._("The password must not contain the user name.")
					: pol.CompareLastPasswords > 0 && history.Skip(Math.Max(0, history.Count - (int)pol.CompareLastPasswords)).Any(h => LocalStore.HashPassword(password, h.Split('|')[0]) == h.Split('|')[1]) ? tr._("The password was used before.")
					: pol.Name == UserManagementPasswordPolicy.AsciiOnlyName && password.Any(c => c > 127) ? tr._("The password must contain ASCII characters only.") : null;
				if (err != null) throw new DMSException(RequestResultType.InvalidParameter, -1, err);
			}
			if (su.Hash != null) su.OldHashes.Add(su.Salt + "|" + su.Hash);
			su.Salt = LocalStore.NewSalt();
			su.Hash = LocalStore.HashPassword(password, su.Salt);
			su.PasswordChanged = DateTime.Now;
			su.User.PasswordChangeForced = false;
			su.User.HasPassword = true;
		}

		#region second factor (RFC 6238 time-based codes: HMAC-SHA1, 30 s steps, 6 digits, base32 secret)
		private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		private static string NewSecret()
		{
			var b = new byte[20];
			using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
			var sb = new System.Text.StringBuilder();
			int buf = 0, bits = 0;
			foreach (byte x in b)
				for (buf = (buf << 8) | x, bits += 8; bits >= 5; bits -= 5) sb.Append(Base32[(buf >> (bits - 5)) & 31]);
			if (bits > 0) sb.Append(Base32[(buf << (5 - bits)) & 31]);
			return sb.ToString();
		}

		private static byte[] FromBase32(string s)
		{
			var r = new List<byte>();
			int buf = 0, bits = 0;
			foreach (int v in s.ToUpperInvariant().Select(c => Base32.IndexOf(c)).Where(v => v >= 0))
				for (buf = (buf << 5) | v, bits += 5; bits >= 8; bits -= 8) r.Add((byte)(buf >> (bits - 8)));
			return r.ToArray();
		}

		private static string Totp(string secret, long step)
		{
			var msg = BitConverter.GetBytes(step);
			if (BitConverter.IsLittleEndian) Array.Reverse(msg);
			using (var h = new System.Security.Cryptography.HMACSHA1(FromBase32(secret)))
			{
				var hash = h.ComputeHash(msg);
				int o = hash[hash.Length - 1] & 15;
				return ((((hash[o] & 0x7f) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3]) % 1000000).ToString("D6");
			}
		}

		/// <summary>Whether the code is the secret's code of now or of the step before or after (clock drift).</summary>
		private static bool CodeValid(string secret, string code)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
			code = (code ?? "").Replace(" ", "").Trim();
			return secret != null && code.Length == 6 && new[] { now - 1, now, now + 1 }.Any(t => Totp(secret, t) == code);
		}

		private static bool ConfirmSecret(StoreUser su)
		{
			su.TotpSecret = su.TotpPending;
			su.TotpPending = null;
			su.User.EntityAttributes[UserManagementUser.TwoFactorAuthAddedOn] = bool.TrueString;
			return true;
		}

		/// <summary>Whether the user must log in with a second factor: the user's own setting (TwoFactorDisabled, stored inverted by the user editor), else TwoFactorAuth on one of its groups (a user's own TwoFactorAuth only answers its own setting, see UserOut).</summary>
		private static bool TwoFactorRequired(StoreData d, StoreUser su)
		{
			if (su.User.EntityAttributes != null && su.User.EntityAttributes.TryGetValue(UserManagementUser.TwoFactorDisabled, out var v) && bool.TryParse(v, out var own)) return own;
			var mine = Memberships(d, su.User.Id);
			return d.Groups.Where(g => mine.Contains(g.Id))
				.Any(e => e.EntityAttributes != null && e.EntityAttributes.TryGetValue(UserManagementEntity.TwoFactorAuth, out var a) && bool.TryParse(a, out var on) && on);
		}

		private SecondFactorInfo SecondFactorInfoOf(string secret, UserManagementUser user)
		{
			string issuer = string.IsNullOrEmpty(Name) ? "DMS" : Name;
			return new SecondFactorInfo
			{
				Key = secret, UserName = user.Name, UserDisplayName = string.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName,
				Url = "otpauth://totp/" + System.Uri.EscapeDataString(issuer + ":" + user.Name) + "?secret=" + secret + "&issuer=" + System.Uri.EscapeDataString(issuer) + "&algorithm=SHA1&digits=6&period=30"
			};
		}

		private StoreUser CurrentUser(StoreData d) => d.Users.FirstOrDefault(a => a.User.Id == m_userId) ?? throw new DMSException(RequestResultType.NotFound, -1, tr._("User not found."));

		/// <summary>Starts setting up the second factor: a new secret, in force once ConfirmTwoFactor got one of its codes.</summary>
		public SecondFactorInfo InitTwoFactor()
		{
			CheckSession();
			return Write(d => { var su = CurrentUser(d); su.TotpPending = NewSecret(); return SecondFactorInfoOf(su.TotpPending, su.User); });
		}

		public void ConfirmTwoFactor(string code)
		{
			CheckSession();
			Write(d =>
			{
				var su = CurrentUser(d);
				if (!CodeValid(su.TotpPending, code)) throw new DMSException(RequestResultType.TwoFactorCodeInvalid, -1, tr._("The code is wrong."));
				ConfirmSecret(su);
			}, "ConfirmTwoFactor " + m_userId);
		}

		public void ResetTwoFactor() { CheckSession(); Write(d => ClearSecret(CurrentUser(d)), "ResetTwoFactor " + m_userId); }

		public void ResetTwoFactor(UserManagementEntity user)
		{
			CheckAdmin();
			Write(d => { foreach (var su in d.Users.Where(a => a.User.Id == user?.Id)) ClearSecret(su); }, "ResetTwoFactor " + user?.Id);
		}

		private static void ClearSecret(StoreUser su)
		{
			su.TotpSecret = su.TotpPending = null;
			su.User.EntityAttributes?.Remove(UserManagementUser.TwoFactorAuthAddedOn);
		}
		#endregion

		public string CreateImpersonalisationToken(string sessionId, string applicationName, string requesterName, string requesterDisplayName, TimeSpan lifetime)
		{
			CheckSession();
			var t = new ImpersonalisationToken { Token = Guid.NewGuid().ToString("N"), ApplicationName = applicationName, RequesterName = requesterName, RequesterDisplayName = requesterDisplayName, Expires = DateTime.Now + lifetime };
			Write(d => { d.Tokens.Add(t); });
			return t.Token;
		}

		public void DropImpersonalisationTokens(string[] tokens) { CheckSession(); Write(d => { d.Tokens.RemoveAll(a => tokens.Contains(a.Token)); }); }
		public SavedLogin[] GetSavedLogins() { CheckSession(); return Read(d => d.SavedLogins.Where(a => a.Id.EndsWith("/" + m_userId)).ToArray()); }
		public void DropSavedLogins(SavedLogin[] logins) { CheckSession(); Write(d => { d.SavedLogins.RemoveAll(a => a.Id.EndsWith("/" + m_userId) && logins.Any(l => l.Id == a.Id)); }); }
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
			// the user's own saved requirement (TwoFactorDisabled "True") is also answered as its TwoFactorAuth, which the user editor's box reads
			if (u.EntityAttributes != null && u.EntityAttributes.TryGetValue(UserManagementUser.TwoFactorDisabled, out var v) && bool.TryParse(v, out var own) && own) u.EntityAttributes[UserManagementEntity.TwoFactorAuth] = bool.TrueString;
			else u.EntityAttributes?.Remove(UserManagementEntity.TwoFactorAuth);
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
				user.Id = Guid.NewGuid().ToString();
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

		public Credential[] GetCredentials(string obj) { CheckSession(); return Read(d => Rights(d, obj ?? "")); }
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
			var r = Read(d => Tuple.Create(RulesOf(d, obj ?? "").ToArray(), d.StopInheritance.TryGetValue(obj ?? "", out var s) && s, !d.HideInaccessible.TryGetValue(obj ?? "", out var h) || h));
			stopInheritance = r.Item2;
			hideInaccessible = r.Item3;
			return r.Item1;
		}

		public void SaveCredRules(string obj, CredRule[] rules, bool stopInheritance, bool? hideInaccessible, string comment)
		{
			CheckAdmin();
			// inherited rules (as GetCredRules hands them out) are the ancestors' and not stored again
			Write(d => { d.Rules[obj ?? ""] = (rules ?? new CredRule[0]).Where(a => !a.Inherited).ToArray(); d.StopInheritance[obj ?? ""] = stopInheritance; if (hideInaccessible.HasValue) d.HideInaccessible[obj ?? ""] = hideInaccessible.Value; }, "SaveCredRules " + obj);
			Notify(DMSItemNotification.NotificationType.PermitsChanged, obj, null);
		}

		private static readonly Credential[] s_delete = { Credential.Delete, Credential.DELETE, Credential.DELETE_FILE, Credential.DELETE_FOLDER, Credential.DELETE_FINAL, Credential.CredDeleteVersionChild, Credential.ReferenceDelete, Credential.Destroy, Credential.DESTROY },
			s_rename = { Credential.RENAME, Credential.ChangeName, Credential.UPDATE_NAME }, s_version = { Credential.CreateVersion, Credential.CreateVersions, Credential.CREATE_VERSION, Credential.Version, Credential.AllowAdoptVersion };

		/// <summary>What a right of the rights editor (Helper.FolderCredentials/FileCredentials) gives: the names the program asks for.</summary>
		private static readonly Dictionary<Credential, Credential[]> s_implied = new Dictionary<Credential, Credential[]>
		{
			[Credential.Read] = new[] { Credential.Read, Credential.ReadContent, Credential.Reporead, Credential.Reportemplateread, Credential.OPEN, Credential.READ_FILE, Credential.READ_INFO, Credential.read_children },
			[Credential.CreateFilesFolders] = new[] { Credential.CreateFilesFolders, Credential.Create, Credential.MAY_ADD },
			[Credential.Delete] = s_delete,
			[Credential.RenameDeleteFilesFolders] = s_delete.Concat(s_rename).Concat(new[] { Credential.RenameDeleteFilesFolders }).ToArray(),
			[Credential.ModifyContent] = new[] { Credential.ModifyContent, Credential.Write, Credential.Modify, Credential.CanModify, Credential.Update, Credential.UPDATE, Credential.CredUpdateFileEx, Credential.Check_Out, Credential.Release },
			[Credential.EditItem] = s_rename.Concat(new[] { Credential.EditItem, Credential.CredUpdateFolder, Credential.CredUpdateFolderEx, Credential.modify_inherited_properties }).ToArray(),
			[Credential.CreateVersion] = s_version,
			[Credential.CreateVersions] = s_version,
			[Credential.Archive] = new[] { Credential.Archive, Credential.ARCHIVE, Credential.ArchiveCheckoutCheckinOnly, Credential.CreateArchive },
			[Credential.ChangeAccessRights] = new[] { Credential.ChangeAccessRights, Credential.AccessRightsControl, Credential.ManageUserRights },
			[Credential.Administrator] = AllCredentials
		};

		private static IEnumerable<Credential> Implied(Credential c) => s_implied.TryGetValue(c, out var r) ? r : new[] { c };

		/// <summary>The user and the groups it belongs to, directly or through other groups.</summary>
		private static HashSet<string> Memberships(StoreData d, string userId)
		{
			var r = new HashSet<string> { userId };
			while (d.Groups.Where(g => !r.Contains(g.Id) && ((g.ChildUsers ?? new string[0]).Contains(userId) || (g.ChildGroups ?? new string[0]).Any(r.Contains))).ToList().Select(g => r.Add(g.Id)).Any()) { }
			return r;
		}

		/// <summary>The rules of an entry ("" = the connection): its own, then the ones handed down by its ancestors (marked Inherited) up to where inheritance stops.</summary>
		private static List<CredRule> RulesOf(StoreData d, string id)
		{
			var r = new List<CredRule>();
			if (id == "") return d.Rules.TryGetValue("", out var c) ? c.ToList() : r;
			bool own = true;
			for (var n = Node(d, id, false); n != null; n = n.Parent == null ? null : Node(d, n.Parent, false), own = false)
			{
				if (d.Rules.TryGetValue(n.Id, out var rules))
					r.AddRange(own ? rules : rules.Where(a => a.Inheritable).Select(a => new CredRule { Object = a.Object, Allowed = a.Allowed, Denied = a.Denied, Inheritable = true, Inherited = true, ResourceId = n.Id, SourceName = a.SourceName, SourceDisplayName = a.SourceDisplayName }));
				if (d.StopInheritance.TryGetValue(n.Id, out var stop) && stop) break;
			}
			return r;
		}

		/// <summary>The user's rights on an entry: administrators hold all; with no allowing rule on the way all rights, else the allowed ones; denied ones are taken away.</summary>
		private Credential[] Rights(StoreData d, string id)
		{
			if (m_admin) return AllCredentials;
			var rules = RulesOf(d, id);
			var mine = Memberships(d, m_userId);
			var applying = rules.Where(a => a.Object?.Id != null && mine.Contains(a.Object.Id)).ToList();
			var allowed = rules.Any(a => a.Allowed?.Length > 0) ? applying.SelectMany(a => a.Allowed ?? new Credential[0]).SelectMany(Implied) : AllCredentials;
			var denied = new HashSet<Credential>(applying.SelectMany(a => a.Denied ?? new Credential[0]).SelectMany(Implied));
			return allowed.Where(a => !denied.Contains(a)).Distinct().ToArray();
		}

		private void Demand(StoreData d, string id, Credential right)
		{
			if (!Rights(d, id).Contains(right))
				throw new DMSException(RequestResultType.MissingPermissions, -1, tr._("You have no right '{0}' on '{1}'.", right, Node(d, id, false)?.Name ?? id));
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
						// an id that is no entry is a named lock (e.g. "UserManagement")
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
			var mine = new StoreLock { GroupId = group, User = m_userId };
			foreach (var id in taken) NotifyLock(DMSItemNotification.NotificationType.LockChanged, id, mine);
			return new EntryLock(() => DropLock(group, taken.ToArray()));
		}

		public EntryLock AcquireNamedLock(string name) => AcquireLock(new[] { "named:" + name }, false, true);

		public void DropLock(string lockGroup, string[] items)
		{
			if (m_store == null) return;
			var dropped = Write(d => items.Where(i => d.Locks.TryGetValue(i, out var l) && (lockGroup == null || l.GroupId == lockGroup) && (l.User == m_userId || m_admin)).Distinct().ToDictionary(i => i, i => d.Locks[i]).Where(kv => d.Locks.Remove(kv.Key)).ToList(), "DropLock " + string.Join(",", items));
			foreach (var kv in dropped) NotifyLock(DMSItemNotification.NotificationType.LockChanged, kv.Key, kv.Value);
		}

		/// <summary>Check-out: a lock that stays after the session until released.</summary>
		public void AcquirePermanentLock(string groupId, string[] items, string machineId, DateTime? expire)
		{
			CheckSession();
			Write(d =>
			{
				foreach (var id in items) { Node(d, id); CheckNotLockedByOther(d, id); }
				foreach (var id in items) Demand(d, id, Credential.Check_Out);
				foreach (var id in items) d.Locks[id] = new StoreLock { GroupId = groupId, User = m_userId, MachineId = machineId, Permanent = true, Since = DateTime.Now, Expires = expire };
			}, "AcquirePermanentLock " + string.Join(",", items));
			var taken = new StoreLock { User = m_userId, MachineId = machineId, Permanent = true };
			foreach (var id in items) { NotifyLock(DMSItemNotification.NotificationType.PermanentLockAdded, id, taken); NotifyLock(DMSItemNotification.NotificationType.LockChanged, id, taken); }
		}

		public bool ReleasePermanentLock(string groupId, string[] items, bool noExceptions)
		{
			CheckSession();
			var released = new Dictionary<string, StoreLock>();
			try
			{
				Write(d =>
				{
					foreach (var id in items)
					{
						if (!d.Locks.TryGetValue(id, out var l)) continue;
						released[id] = l;
						if (!l.Permanent || (groupId != null && l.GroupId != groupId) || (l.User != m_userId && !m_admin))
							throw new DMSException(RequestResultType.LockIsNotReleased, -1, tr._("The lock of '{0}' can't be released.", id));
					}
					foreach (var id in items) d.Locks.Remove(id);
				}, "ReleasePermanentLock " + string.Join(",", items));
			}
			catch (DMSException) when (noExceptions) { return false; }
			foreach (var kv in released) { NotifyLock(DMSItemNotification.NotificationType.PermanentLockDeleted, kv.Key, kv.Value); NotifyLock(DMSItemNotification.NotificationType.LockChanged, kv.Key, kv.Value); }
			return true;
		}

		/// <summary>A lock change with the keys CheckoutManager reads: the lock's user, its kind (a check-out is "Permanent", a short lock FullLock) and its id (the machine of a check-out).
		/// A lock taken or released (LockChanged) also goes out as Locked with the same data, which the new-version and archive dialogs watch.</summary>
		private void NotifyLock(DMSItemNotification.NotificationType type, string id, StoreLock l)
		{
			var data = new Dictionary<string, string> { ["UserId"] = l.User, ["LockType"] = l.Permanent ? "Permanent" : LockType.FullLock.ToString(), ["LockId"] = l.Permanent && l.MachineId != null ? l.MachineId : l.GroupId };
			Notify(type, id, null, data);
			if (type == DMSItemNotification.NotificationType.LockChanged) Notify(DMSItemNotification.NotificationType.Locked, id, null, data);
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

		public void AddFavorite(string item) { CheckSession(); Write(d => { var l = UserList(d.Favorites); if (!l.Contains(item)) l.Add(item); }); Notify(DMSItemNotification.NotificationType.ADD, item, null, null, true); }
		public void RemoveFavorite(string item) { CheckSession(); Write(d => { UserList(d.Favorites).Remove(item); UserList(d.FavoriteNotifications).Remove(item); }); Notify(DMSItemNotification.NotificationType.DELETE, item, null, null, true); }
		public void EnableFavoriteChangeNotifications(string item) { CheckSession(); Write(d => { var l = UserList(d.FavoriteNotifications); if (!l.Contains(item)) l.Add(item); }); Subscribing(item, "created"); }
		public void DisableFavoriteChangeNotifications(string item) { CheckSession(); Write(d => { UserList(d.FavoriteNotifications).Remove(item); }); Subscribing(item, "deleted"); }
		private void Subscribing(string item, string change) => Notify(DMSItemNotification.NotificationType.SUBSCRIBINGCHANGED, item, null, new Dictionary<string, string> { ["subscribetype"] = change }, true);
		public FileSystemEntry[] GetFavorites(FileSystemEntryType types) { CheckSession(); return Read(d => UserList(d.Favorites).Select(i => Node(d, i, false)).Where(n => n != null && (n.Type & types) != 0).Select(n => Entry(d, n)).ToArray()); }
		public string[] GetUserNotificationFavorites() { CheckSession(); return Read(d => UserList(d.FavoriteNotifications).ToArray()); }
		public FileSystemEntry[] GetRecentEdits() { CheckSession(); return Read(d => UserList(d.RecentEdits).Select(i => Node(d, i, false)).Where(n => n != null).Select(n => Entry(d, n)).ToArray()); }

		private static readonly Dictionary<int, List<Notification>> s_jobs = new Dictionary<int, List<Notification>>();
		private static int s_nextJob;

		/// <summary>Records a job the store ran to its end (deletes, destroys and imports run at once) and gives its id for GetJobNotifications.</summary>
		private static int FinishedJob(int count)
		{
			lock (s_jobs)
			{
				s_jobs[++s_nextJob] = new List<Notification> { new Notification { Timestamp = DateTime.Now, Type = MelnoTec.SME.GUI.Progress.BackgroundJob.TypeFinished, Parameters = new Dictionary<string, string> { ["Count"] = count.ToString() } } };
				return s_nextJob;
			}
		}

		/// <summary>The job's notifications not yet fetched; once its end has been fetched the job is gone (NotFound).</summary>
		public Notification[] GetJobNotifications(int id)
		{
			lock (s_jobs)
			{
				if (!s_jobs.TryGetValue(id, out var l)) throw new DMSException(RequestResultType.NotFound, -1, tr._("Background job {0} not found.", id));
				s_jobs.Remove(id);
				return l.ToArray();
			}
		}

		/// <summary>A job that has ended can't be cancelled or resumed any more: nothing to do, unknown ids are not found.</summary>
		public void CancelBackgroundJob(int id) { lock (s_jobs) if (!s_jobs.ContainsKey(id)) throw new DMSException(RequestResultType.NotFound, -1, tr._("Background job {0} not found.", id)); }
		public void ResumeBackgroundJob(int id, Dictionary<string, string> args) => CancelBackgroundJob(id);

		/// <summary>The user's dashboard (changes on entries the user gets change notifications of), as the query DashboardViewModel.GetDataSource reads.</summary>
		public QueryableResult<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry> GetDashboard()
		{
			CheckSession();
			// The query reads the store each time it runs, as a query to the server would, so a reload shows new lines.
			return new QueryableResult<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry>(DashboardEntries().AsQueryable()) { Type = QueryableType.OData, DataService = this };
		}

		private IEnumerable<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry> DashboardEntries()
		{
			foreach (var e in Read(d => d.Dashboard.TryGetValue(m_userId, out var l) ? l.Cast<MelnoTec.DMS.ClientPlugin.API.IDashboardEntry>().ToArray() : new MelnoTec.DMS.ClientPlugin.API.IDashboardEntry[0]))
				yield return e;
		}

		public DateTime GetDashboardLastChanged() { CheckSession(); return Read(d => d.DashboardChanged); }

		/// <summary>Puts a change of an entry on the dashboards of the other users who get change notifications of it (or of its folder) and tells their sessions (DashboardChanged).</summary>
		private void UpdateDashboards(DMSItemNotification.NotificationType type, string itemId, string parentId)
		{
			string Text(string by) => type == DMSItemNotification.NotificationType.Modified ? tr._("Changed by {0}", by)
				: type == DMSItemNotification.NotificationType.Added || type == DMSItemNotification.NotificationType.Copied ? tr._("Added by {0}", by) : tr._("Deleted by {0}", by);
			bool Watches(KeyValuePair<string, List<string>> a) => a.Key != m_userId && (a.Value.Contains(itemId) || (parentId != null && a.Value.Contains(parentId)));
			if (m_userId == null || !Read(d => d.FavoriteNotifications.Any(Watches))) return;
			var users = Write(d =>
			{
				string name = d.Nodes.TryGetValue(itemId ?? "", out var n) ? n.Name : itemId;
				var r = d.FavoriteNotifications.Where(Watches).Select(a => a.Key).ToList();
				foreach (var u in r)
				{
					if (!d.Dashboard.TryGetValue(u, out var l)) d.Dashboard[u] = l = new List<StoreDashboardEntry>();
					l.Add(new StoreDashboardEntry
					{
						Id = l.Count == 0 ? 1 : l.Max(a => a.Id) + 1, NotificationId = itemId, Title = name, Description = Text(UserDisplayName), Application = Name, DisplayDate = DateTime.Now, NotifyFrom = DateTime.Today, ShowFrom = DateTime.Today,
						Link = MelnoTec.DMS.ClientPlugin.API.Constants.HTTP_PREFIX + "://" + ConnectionId + "/{{SERVERURI}}/" + MelnoTec.DMS.ClientPlugin.API.Constants.ONLINE_URI + "?" + MelnoTec.DMS.ClientPlugin.API.Constants.PARAM_DOCID + "=" + System.Uri.EscapeDataString(itemId)
					});
					if (l.Count > 100) l.RemoveRange(0, l.Count - 100);
				}
				d.DashboardChanged = DateTime.Now;
				return r;
			});
			var targets = new List<DMSConnection>();
			lock (s_live)
				foreach (var w in s_live)
					if (w.TryGetTarget(out var c) && c.m_store?.StoreFile == m_store.StoreFile && c.m_status == ConnectionStatus.Ready && users.Contains(c.m_userId)) targets.Add(c);
			System.Threading.Tasks.Task.Run(() => { foreach (var c in targets) c.DashboardChanged?.Invoke(c, EventArgs.Empty); });
		}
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
			bool latest = Opt("latest") == "true", fulltext = Opt("fulltext") == "true";
			string dir = Opt("directory_id");
			return Read(d => d.Nodes.Values.Where(n => n.File != null && !n.Deleted && (string.IsNullOrEmpty(dir) || IsRootId(dir) || Ancestors(d, n).Any(a => a.Id == dir)) && Rights(d, n.Id).Contains(Credential.Read))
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
						.Concat(string.Equals(m.KeyName ?? m.Key, "Name", StringComparison.OrdinalIgnoreCase) ? new[] { n.Name } : new string[0])
						.Concat(m.Key != null && s_systemValues.TryGetValue(m.Key, out var sv) ? new[] { sv(n) } : new string[0]).ToList();
					return Words(m.Value).All(w => fd.Any(v => Compare(v, w, m.Op)));
				default:
					return Words(e).Where(w => !string.IsNullOrWhiteSpace(w)).All(Word);
			}
		}

		/// <summary>Values of the system fields (GetFieldData) a file has.</summary>
		private static readonly Dictionary<string, Func<StoreNode, string>> s_systemValues = new Dictionary<string, Func<StoreNode, string>>
		{
			["%1"] = n => n.Name, ["%APPUSER"] = n => n.File.CreatedBy, ["%MODIFICATIONAPPUSER"] = n => n.File.ModifiedBy,
			["%APPDATE"] = n => n.File.Created.ToString("s"), ["%MODIFICATIONAPPDATE"] = n => n.File.Modified?.ToString("s")
		};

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

		private SmtpConnectionConfiguration Profile(StoreData d, string name)
			=> d.Mail.SmtpConnectionConfigurations?.FirstOrDefault(a => a.Name == name) ?? throw new DMSException(RequestResultType.NotFound, -1, tr._("Mail profile '{0}' not found.", name));

		/// <summary>A new self-signed certificate for the profile's OAuth client credentials: the certificate (PEM) goes to the profile, certificate and key (PKCS#12) stay in the store.</summary>
		public void GenerateNewMailCertificate(string profileName)
		{
			CheckAdmin();
			Write(d =>
			{
				var p = Profile(d, profileName);
				using (var rsa = System.Security.Cryptography.RSA.Create(2048))
				{
					var req = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=" + (Name ?? "DMS") + " " + profileName, rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
					req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature, false));
					using (var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2)))
					{
						p.OAuth = p.OAuth ?? new SmtpOAuthConfiguration();
						p.OAuth.ClientCredentials = p.OAuth.ClientCredentials ?? new SmtpOAuthClientCredentialsConfiguration();
						p.OAuth.ClientCredentials.CertificatePem = "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";
						d.Mail.AdditionalData["certificate:" + profileName] = Convert.ToBase64String(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12));
					}
				}
				MailConfiguration = d.Mail;
			}, "GenerateNewMailCertificate " + profileName);
			MailConfigurationChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Sends a test mail through the SMTP server of the mail profile. As ServerMailSettingsItem.SendTestMail calls it: from = the sender address it asks for,
		/// to = the recipient address(es); an SMTP error is reported as DMSException (its text in SubMessage).</summary>
		public void SendSystemMail(string from, string[] cc, string[] bcc, string to, string profile, string language)
		{
			CheckSession();
			var p = Read(d => Profile(d, profile));
			if (string.IsNullOrEmpty(p.Server?.Url)) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("The mail profile '{0}' has no SMTP server.", profile));
			string host = p.Server.Url.Contains("://") ? new System.Uri(p.Server.Url).Host : p.Server.Url;
			try
			{
				using (var m = new System.Net.Mail.MailMessage())
				using (var c = new System.Net.Mail.SmtpClient(host, p.Server.Port > 0 ? p.Server.Port : 25) { EnableSsl = p.Server.UseSsl })
				{
					m.From = new System.Net.Mail.MailAddress(string.IsNullOrWhiteSpace(from) ? p.User?.SenderAddress : from, p.User?.SenderDisplayName);
					m.To.Add((to ?? "").Replace(';', ','));
					foreach (var a in cc ?? new string[0]) m.CC.Add(a);
					foreach (var a in bcc ?? new string[0]) m.Bcc.Add(a);
					m.Subject = tr._("Test mail from '{0}'", Name);
					m.Body = tr._("This is a test mail of the mail profile '{0}'.", string.IsNullOrEmpty(p.DisplayName) ? p.Name : p.DisplayName);
					if (!string.IsNullOrEmpty(p.User?.UserName)) c.Credentials = new System.Net.NetworkCredential(p.User.UserName, p.User.Password);
					c.Send(m);
				}
			}
			catch (Exception ex) when (ex is System.Net.Mail.SmtpException || ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
			{
				throw new DMSException(RequestResultType.Error, -1, tr._("The mail could not be sent."), this, ex.InnerException == null ? ex.Message : ex.Message + " " + ex.GetBaseException().Message);
			}
		}
		#endregion
	}
}
