// Stand-in for MelnoTec.DMS.Connection helper types (DMS server client on a local store): exceptions, event args, login helper, exports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.Connection
{
	/// <summary>
	/// Exception and event-argument types carry the outcomes of log-ins, sessions and
	/// notifications. LoginHelper loops between ILoginHandler.GetCredentials and
	/// DMSConnection.Login, and it handles each DMSLoginException in one of three ways: a password
	/// change, a second-factor prompt, or a new request for credentials with ForceAsk set. It
	/// returns false when the handler cancels, when a log-in without credentials fails, or when any
	/// other exception occurs. The export classes walk the tree depth first through GetChildEntries
	/// and stop when the receiver cancels. DirectoryExport writes the working version of each file
	/// into folders, plus either every version or a metadata text file depending on the mode.
	/// RepositoryExport rebuilds a StoreData from the walked entries and zips it, together with the
	/// contents, into a .dmsx file, storing a salted password hash when a password is given.
	/// </summary>
	public class DMSException : Exception
	{
		public DMSException() : this(RequestResultType.Error) { }
		public DMSException(RequestResultType type, int code = -1, string message = null, DMSConnection connection = null, string subMessage = null)
			: base(message ?? type.ToString()) { Type = type; Code = code; SubMessage = subMessage; Connection = connection; }
		public RequestResultType Type { get; }
		public int Code { get; }
		public string SubMessage { get; }
		public DMSConnection Connection { get; }
		public Exception Unwrap() => this;
	}

	public class DMSSessionLostException : DMSException
	{
		public DMSSessionLostException(string message = null) : base(RequestResultType.Error, -1, message ?? "Session lost") { }
	}

	public enum LoginResultType { WrongPassword, PasswordExpired, ChangePasswordError, SecondFactorRequired, InitialSecondFactorRequired, ModuleNotSupported }

	public class DMSLoginException : Exception
	{
		public DMSLoginException(LoginResultType type, string message, SecondFactorInfo info = null) : base(message) { Type = type; SecondFactorInfo = info; }
		public LoginResultType Type { get; }
		public SecondFactorInfo SecondFactorInfo { get; }
	}

	public class SessionLostEventArgs : EventArgs
	{
		public SessionLostEventArgs(bool byDisconnect, string message) { ByDisconnect = byDisconnect; Message = message; }
		public bool ByDisconnect { get; }
		public string Message { get; }
	}

	public class DMSDiskQuotaNotificationArgs : EventArgs
	{
		public long CurrentSize { get; set; }
		public long DiskQuota { get; set; }
	}

	public class DMSStringEventArgs : EventArgs
	{
		public DMSStringEventArgs(string data) { Data = data; }
		public string Data { get; }
	}

	public class TwoFactorEventArgs : EventArgs
	{
		public bool IsInitial { get; set; }
		public bool Cancel { get; set; }
		public string Code { get; set; }
	}

	public class DMSItemNotification
	{
		public enum NotificationType { Added, ADD, Copied, Modified, Change, Update, Updated, Deleted, DELETE, Remove, RemovedItem, Destroyed, ChildAppended, ChildDeleted, ChildEdited, Lock, Locked, LockChanged, PermanentLockAdded, PermanentLockDeleted, PermitsChanged, FavoriteChanged, UserFavoriteAdded, UserFavoriteDeleted, SUBSCRIBINGCHANGED, ENDSUBSCRIBING }
		public DMSItemNotification(NotificationType type, IDictionary<string, string> data)
		{
			Type = type;
			m_data = data != null ? new Dictionary<string, string>(data) : new Dictionary<string, string>();
		}
		private readonly Dictionary<string, string> m_data;
		public NotificationType Type { get; }
		public ICollection<string> Keys => m_data.Keys;
		public string this[string key] => m_data.TryGetValue(key, out var v) ? v : null;
		public string ItemId => this["ItemId"];
		public string ParentId => this["ParentId"];
	}

	public class DMSItemNotificationEventArgs : EventArgs
	{
		public DMSItemNotificationEventArgs(IEnumerable<DMSItemNotification> notifications) { Notifications = notifications?.ToArray() ?? new DMSItemNotification[0]; }
		public DMSItemNotification[] Notifications { get; }
	}

	[Flags] public enum GetCredentialsParams { None = 0, ForceAsk = 1, SaveCredentials = 2, CreateUser = 4, PrimaryPassword = 8 }
	[Flags] public enum GetSecondFactorParams { None = 0, CanTrust = 1 }

	public interface ILoginHandler
	{
		string ProductVersion { get; }
		bool GetCredentials(GetCredentialsParams flags, ref string userName, out string password, out bool save);
		bool GetSecondFactor(GetSecondFactorParams flags, out string otp, out bool save);
		bool InitSecondFactor(GetSecondFactorParams flags, SecondFactorInfo info, out string code);
		bool ChangePassword(bool isFirstTry, string userName, ref string oldPassword, out string newPassword);
		void ChangePasswordSucceeded();
		void ShowChangePasswordError(string message, UserManagementPasswordPolicy policy = null);
		void LoginFailed(bool byAutoConnect, bool supressLoginFailed, string loginFailedMessage);
		void LoginSucceeded();
		T PerformBackgroundAction<T>(string title, bool hasIndicator, Func<IProgressStatus, T> job);
		bool Question(string question);
		bool QuestionCancel(string question, out bool cancel);
		void ShowError(string message);
		void ShowInfo(string message);
	}

	/// <summary>Runs the interactive log-in dialogue of a connection through an ILoginHandler.</summary>
	public class LoginHelper
	{
		private readonly DMSConnection m_conn;
		private readonly ILoginHandler m_handler;
		public LoginHelper(DMSConnection connection, ILoginHandler handler) { m_conn = connection; m_handler = handler; }

		public bool? PerformLogin(bool byAutoConnect, bool saveCredentials) => PerformLogin(ref byAutoConnect, saveCredentials);

		public bool? PerformLogin(ref bool byAutoConnect, bool saveCredentials)
		{
			if (m_handler == null) return false;
			string user = m_conn.UserName, password = null, code = null;
			bool needCredentials = m_conn.NeedsCredentials, forceAsk = false, ask = needCredentials;
			while (true)
			{
				if (ask)
				{
					// SaveCredentials (prompt offering to save) only when new credentials are to be saved: a new user, or a new try after a failed log-in;
					// else the handler may take the stored credentials
					var flags = (forceAsk ? GetCredentialsParams.ForceAsk : 0) | (saveCredentials && (forceAsk || m_conn.IsEmptyStore) ? GetCredentialsParams.SaveCredentials : 0)
						| (m_conn.IsEmptyStore ? GetCredentialsParams.CreateUser : 0) | (m_conn is PACConnection ? GetCredentialsParams.PrimaryPassword : 0);
					if (!m_handler.GetCredentials(flags, ref user, out password, out _)) return false;
				}
				ask = needCredentials;
				try
				{
					if (m_conn is PACConnection) m_conn.Login(null, primaryPassword: password);
					else m_conn.Login(null, user, password, code);
					m_handler.LoginSucceeded();
					return true;
				}
				catch (DMSLoginException ex) when (ex.Type == LoginResultType.PasswordExpired || ex.Type == LoginResultType.ChangePasswordError)
				{
					if (!ServerChangePasswordLoop(user, ref password)) return false;
					ask = false;
				}
				catch (DMSLoginException ex) when (ex.Type == LoginResultType.SecondFactorRequired || ex.Type == LoginResultType.InitialSecondFactorRequired)
				{
					bool ok = ex.Type == LoginResultType.SecondFactorRequired ? m_handler.GetSecondFactor(GetSecondFactorParams.None, out code, out _)
						: m_handler.InitSecondFactor(GetSecondFactorParams.None, ex.SecondFactorInfo, out code);
					if (!ok) return false;
					ask = false;
				}
				catch (DMSLoginException ex)
				{
					m_handler.LoginFailed(byAutoConnect, false, ex.Message);
					byAutoConnect = false;
					if (!needCredentials || ex.Type == LoginResultType.ModuleNotSupported) return false;
					forceAsk = true;
				}
				catch (Exception ex)
				{
					m_handler.LoginFailed(byAutoConnect, false, ex.Message);
					return false;
				}
			}
		}

		private bool ServerChangePasswordLoop(string user, ref string password)
		{
			string old = password;
			for (bool first = true; ; first = false)
			{
				if (!m_handler.ChangePassword(first, user, ref old, out string newPassword)) return false;
				try
				{
					m_conn.ChangePassword(user, old, newPassword, null);
					password = newPassword;
					m_handler.ChangePasswordSucceeded();
					return true;
				}
				catch (DMSException ex) { m_handler.ShowChangePasswordError(ex.Message, m_conn.GetPasswordPolicyOf(user)); }
			}
		}

		public bool? ChangePassword()
		{
			if (m_handler == null) return false;
			string old = null;
			return ServerChangePasswordLoop(m_conn.UserName, ref old);
		}

		public void ServerChangePassword(string userName, string oldPassword, string newPassword, string code)
			=> m_conn.ChangePassword(userName, oldPassword, newPassword, code);
	}

	public class EntryLock : IDisposable
	{
		private Action m_release;
		public EntryLock(Action release) { m_release = release; }
		public void Release() { var r = m_release; m_release = null; r?.Invoke(); }
		public void Dispose() => Release();
	}

	public class ConfigurationPart
	{
		public string GroupId { get; set; }
		public ConfigurationPartConfig[] Configs { get; set; } = new ConfigurationPartConfig[0];
	}

	public class ConfigurationPartConfig
	{
		public string DisplayName { get; set; }
		public string JsonString { get; set; }
		public int Position { get; set; }
		public string[] CredentialIds { get; set; } = new string[0];
	}

	public static class SystemDef { public const string DATEV_FIELD = "SYS_DATEV_EXPORT"; }

	public enum QueryableType { Local, OData }

	public class QueryableResult<T>
	{
		public QueryableResult(IQueryable<T> queryable) { Queryable = queryable; }
		public QueryableType Type { get; set; } = QueryableType.Local;
		public object DataService { get; set; }
		public IQueryable<T> Queryable { get; }
	}

	public static class DMSConnectionFactory
	{
		public static DMSConnection GetConnection(string uri, string name, string appId, object redirector, object proxy, object culture)
			=> uri != null && uri.StartsWith("cloud", StringComparison.OrdinalIgnoreCase) ? new CloudConnection(name, uri, appId, redirector, proxy, culture) : (DMSConnection)new ServerConnection(name, uri, appId, redirector, proxy, culture);
	}

	public interface IProgressReceiver
	{
		bool Cancel { get; }
		IntPtr WindowHandle { get; }
		void SetProgress(double progress);
		void SetMessage(string line1, string line2);
		void ShowProgress();
		void HideProgress();
		void SetJobRunning(bool running);
		void AddMessage(string message);
		void ShowError(string message);
	}

	public interface IExportHandler { }

	public enum DirectoryExportMode { ExportAll, ExportLatest, ExportLatestWithMetaData }

	public abstract class ExportBase
	{
		protected readonly IProgressReceiver m_receiver;
		protected readonly DMSConnection m_connection;
		protected readonly string m_root, m_target;
		protected int m_count;
		protected ExportBase(IProgressReceiver receiver, DMSConnection connection, string root, string target) { m_receiver = receiver; m_connection = connection; m_root = root; m_target = target; }
		public bool Export(IProgressStatus progress)
		{
			try { ExportAll(); return !(m_receiver?.Cancel ?? false); }
			catch (Exception ex) { m_receiver?.ShowError(ex.Message); return false; }
		}
		public virtual string GetSuccessMessage() => tr._("{0} files exported.", m_count);
		protected virtual void ExportAll() => ExportFolder(m_root, m_target);
		protected abstract void ExportFile(FileSystemEntry file, string dir);
		private void ExportFolder(string id, string dir)
		{
			Directory.CreateDirectory(dir);
			foreach (var e in m_connection.GetChildEntries(id, FileSystemEntryType.File | FileSystemEntryType.Folder).Entries)
			{
				if (m_receiver?.Cancel ?? false) return;
				if (e.Type.HasFlag(FileSystemEntryType.Folder)) ExportFolder(e.Id, Path.Combine(dir, e.Name));
				else { m_receiver?.AddMessage(e.Name); ExportFile(e, dir); m_count++; }
			}
		}
		protected void Save(string fileId, string version, string path)
		{
			using (var fs = File.Create(path)) m_connection.DownloadToStream(null, fileId, version, fs, null, false);
		}
	}

	public class DirectoryExport : ExportBase
	{
		private readonly DirectoryExportMode m_mode;
		public DirectoryExport(IProgressReceiver receiver, DMSConnection connection, string root, string target, DirectoryExportMode mode, bool unused)
			: base(receiver, connection, root, target) { m_mode = mode; }
		protected override void ExportFile(FileSystemEntry file, string dir)
		{
			var info = m_connection.GetFiles(new[] { file.Id }, GetFilesFlag.None).FirstOrDefault();
			if (m_mode == DirectoryExportMode.ExportAll)
				foreach (var v in m_connection.GetVersions(new[] { file.Id }, false))
					Save(file.Id, v.Version, Path.Combine(dir, Path.GetFileNameWithoutExtension(file.Name) + "_" + v.Version + Path.GetExtension(file.Name)));
			Save(file.Id, LocalStore.WorkVersion, Path.Combine(dir, file.Name));
			if (m_mode == DirectoryExportMode.ExportLatestWithMetaData && info?.FieldData != null)
				File.WriteAllLines(Path.Combine(dir, file.Name + ".metadata.txt"), info.FieldData.Select(f => f.FieldId + "=" + f.Data));
		}
	}

	/// <summary>Data export: &lt;target&gt;/&lt;name&gt;.dmsx, a zip of the store of the exported part (entry LocalStore.ZipStoreEntry, as a PAC store, so the
	/// import's test log-in opens it) and its contents (content/&lt;id&gt;/&lt;version&gt;.bin), read back by DMSConnection.DMSXImport.</summary>
	public class RepositoryExport : ExportBase
	{
		private readonly bool m_latestOnly;
		private readonly string m_password;
		private System.IO.Compression.ZipArchive m_zip;
		private StoreData m_data;
		public RepositoryExport(IProgressReceiver receiver, DMSConnection connection, string root, string target, string password, bool latestOnly)
			: base(receiver, connection, root, target) { m_latestOnly = latestOnly; m_password = password; }

		protected override void ExportAll()
		{
			string name = m_connection.GetEntries(m_root).FirstOrDefault()?.Name;
			name = string.IsNullOrEmpty(name) ? m_connection.Name ?? "export" : name;
			foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
			Directory.CreateDirectory(m_target);
			m_data = new StoreData();
			if (!string.IsNullOrEmpty(m_password)) { m_data.PacPasswordSalt = LocalStore.NewSalt(); m_data.PacPasswordHash = LocalStore.HashPassword(m_password, m_data.PacPasswordSalt); }
			using (m_zip = System.IO.Compression.ZipFile.Open(Path.Combine(m_target, name + ".dmsx"), System.IO.Compression.ZipArchiveMode.Create))
			{
				Walk(m_root, LocalStore.RootId);
				using (var w = new StreamWriter(m_zip.CreateEntry(LocalStore.ZipStoreEntry).Open())) w.Write(LocalStore.ToJson(m_data));
			}
		}

		private void Walk(string id, string parent)
		{
			foreach (var e in m_connection.GetChildEntries(id, FileSystemEntryType.File | FileSystemEntryType.Folder).Entries)
			{
				if (m_receiver?.Cancel ?? false) return;
				var n = new StoreNode { Id = e.Id, Parent = parent, Name = e.Name, Type = e.Type & (FileSystemEntryType.File | FileSystemEntryType.Folder), Timestamp = e.Timestamp };
				m_data.Nodes[n.Id] = n;
				if (n.Type == FileSystemEntryType.Folder) { n.Folder = m_connection.GetFolder(e.Id); Walk(e.Id, e.Id); }
				else { m_receiver?.AddMessage(e.Name); ExportFile(e, null); m_count++; }
			}
		}

		protected override void ExportFile(FileSystemEntry file, string dir)
		{
			var n = m_data.Nodes[file.Id];
			n.File = m_connection.GetFiles(new[] { file.Id }, GetFilesFlag.None).First();
			n.Versions = m_latestOnly ? new List<VersionInfo>() : m_connection.GetVersions(new[] { file.Id }, true).ToList();
			foreach (var v in n.Versions.Select(a => a.Version).Concat(new[] { LocalStore.WorkVersion }))
				using (var s = m_zip.CreateEntry("content/" + file.Id + "/" + v + ".bin").Open()) m_connection.DownloadToStream(null, file.Id, v, s, null, false);
		}
	}
}
