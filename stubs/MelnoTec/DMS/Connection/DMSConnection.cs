// Stand-in for MelnoTec.DMS.Connection.DMSConnection (DMS server client): every call works on a local store (LocalStore), no network.
// Text recognition (OcrFile) and scan import (ScanImport, Namespaces.cs) are plain stand-ins that refuse: no recognition engine or scan-batch reader can be had; an unknown entry answers NotFound as in every other call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.Connection
{
	public enum GetFilesFlag { None = 0 }

	public partial class DMSConnection : IDisposable
	{
		public const string ADMIN = "ADMIN", ARCHIVE_LOCK = "ARCHIVE_LOCK", AUTO_LOGIN_DISABLED = "AUTO_LOGIN_DISABLED", CURRENT_LANGUAGE_UPDATE = "CURRENT_LANGUAGE_UPDATE",
			DASHBOARD = "DASHBOARD", DESTROY_ACTION = "DESTROY_ACTION", DEVICE_MANAGEMENT = "DEVICE_MANAGEMENT", EXTENDED_FOLDER_CONFIG = "EXTENDED_FOLDER_CONFIG",
			EXTERNAL_AUTHENTICATION = "EXTERNAL_AUTHENTICATION", FAVORITES = "FAVORITES", FAVORITES_STRUCTURE = "FAVORITES_STRUCTURE", FAVORITE_CHANGE_NOTIFICATIONS = "FAVORITE_CHANGE_NOTIFICATIONS",
			GIVE_USER_TWO_FACTOR_AUTH = "GIVE_USER_TWO_FACTOR_AUTH", GIVE_USER_TWO_FACTOR_AUTH_ONCE = "GIVE_USER_TWO_FACTOR_AUTH_ONCE", INITIALREQUEST = "INITIALREQUEST",
			LEGACY_IMPORT_LOCK = "LEGACY_IMPORT_LOCK", LICENSE_DATE = "LICENSE_DATE", LOAD_USER_MGMT = "LOAD_USER_MGMT", MAX_STRING_SEPERATOR = "/", MMKOELN = "MMKOELN",
			NEW_LINK_STYLE = "NEW_LINK_STYLE", NO_CUSTOM_CREDENTIAL_TYPE = "NO_CUSTOM_CREDENTIAL_TYPE", NO_ELASTICSEARCH_SORTING = "NO_ELASTICSEARCH_SORTING",
			NO_MAILFIELDLIST_V1 = "NO_MAILFIELDLIST_V1", NO_MAILFIELDLIST_V2 = "NO_MAILFIELDLIST_V2", NO_META_DATA_TYPE_DATETIME = "NO_META_DATA_TYPE_DATETIME",
			NO_META_DATA_TYPE_YESNO = "NO_META_DATA_TYPE_YESNO", NO_OAUTH_EMAIL = "NO_OAUTH_EMAIL", NO_PUSH_SETTINGS = "NO_PUSH_SETTINGS",
			NO_QUERY_SELECTED_CONFIGPARTS = "NO_QUERY_SELECTED_CONFIGPARTS", NO_SMIME = "NO_SMIME", NO_SUBFILES = "NO_SUBFILES", NO_TRANSLATION = "NO_TRANSLATION",
			NO_VIRTUAL_GROUPS = "NO_VIRTUAL_GROUPS", OPEN_FAVORITES_FOLDER = "OPEN_FAVORITES_FOLDER", OTHER_USER_LOCK = "OTHER_USER_LOCK",
			PERMISSIONNAME_FAVORITE_GET_FAVORITES = "favorite.getFavorites", PERMISSIONNAME_FAVORITE_SET_FAVORITES = "favorite.setFavorites", RECENT_EDITS = "RECENT_EDITS",
			SCAN_IMPORT = "SCAN_IMPORT", SUPPORTS_LINKS = "SUPPORTS_LINKS", SYNCED_PDF_PREVIEWS = "SYNCED_PDF_PREVIEWS", TWO_FACTOR_AUTH = "TWO_FACTOR_AUTH",
			TWO_FACTOR_TOKEN_RESET = "TWO_FACTOR_TOKEN_RESET", USER_AUTH_PW_CHANGE = "USER_AUTH_PW_CHANGE", USER_MANAGEMENT = "USER_MANAGEMENT", PARAM_DETAIL = "detail";
		private const string AdminGroup = "Administrators";

		private static string s_dataRoot;
		/// <summary>Folder holding one sub-folder per server address. Set it (tests) or the environment variable TORRONIX_DMS_DATA; default %APPDATA%\TorroNix\DMS.</summary>
		public static string DataRoot
		{
			get
			{
				string e = Environment.GetEnvironmentVariable("TORRONIX_DMS_DATA");
				return s_dataRoot ?? (!string.IsNullOrEmpty(e) ? e : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorroNix", "DMS"));
			}
			set => s_dataRoot = value;
		}

		public static void InitializeAPI(string applicationName) { }

		/// <summary>Default values of the folder's fields for a new entry; values handed in win.</summary>
		public static FieldData[] GetDefaultMetadata(FolderInfo folder, string name, Dictionary<string, string> prefill = null)
		{
			var r = new List<FieldData>();
			foreach (var f in folder?.Fields ?? new FolderField[0])
			{
				string v = prefill != null && prefill.TryGetValue(f.FieldId, out var p) ? p : f.DefaultValue;
				if (!string.IsNullOrEmpty(v)) r.Add(new FieldData { FieldId = f.FieldId, Data = v });
			}
			if (prefill != null)
				foreach (var kv in prefill) if (!r.Any(a => a.FieldId == kv.Key)) r.Add(new FieldData { FieldId = kv.Key, Data = kv.Value });
			return r.ToArray();
		}

		private static readonly List<WeakReference<DMSConnection>> s_live = new List<WeakReference<DMSConnection>>();
		internal LocalStore m_store;
		private string m_userId;
		private bool m_admin;
		private ConnectionStatus m_status = ConnectionStatus.NotReady;

		protected DMSConnection(string name, string uri)
		{
			Name = name;
			Uri = uri;
			ConnectionId = uri == null ? Guid.NewGuid().ToString() : "c" + ((uint)StableHash(uri)).ToString("x8");
			lock (s_live) s_live.Add(new WeakReference<DMSConnection>(this));
		}

		private static int StableHash(string s) { unchecked { int h = 17; foreach (char c in s) h = h * 31 + c; return h; } }

		public string Name { get; set; }
		public string Uri { get; protected set; }
		public string ConnectionId { get; protected set; }
		public string UserName { get; protected set; }
		public string ServerUserId => m_userId;
		public string UserDisplayName { get; protected set; }
		public ConnectionStatus Status => m_status;
		public ConnectionConfiguration Configuration { get; private set; }
		public MailConnectionConfiguration MailConfiguration { get; private set; }
		public PluginConfiguration[] PluginConfig { get; private set; } = new PluginConfiguration[0];
		public string WarnTextDiskQuota => string.Empty;
		internal virtual bool NeedsCredentials => true;
		internal bool IsEmptyStore => m_store != null && !Read(d => d.Users.Count > 0);

		public event EventHandler ConnectionStatusChanged;
		public event EventHandler NewSession;
		public event EventHandler PerformReconnect;
		public event EventHandler<SessionLostEventArgs> SessionLost;
		public event EventHandler<DMSItemNotificationEventArgs> ItemNotifications;
		public event EventHandler<DMSDiskQuotaNotificationArgs> DiskQuotaInformation;
		public event EventHandler<DMSStringEventArgs> DMSInformation;
		public event EventHandler ServerConfigurationChanged;
		public event EventHandler MailConfigurationChanged;
		public event EventHandler<TwoFactorEventArgs> TwoFactorAuthRequired;
		public event EventHandler DashboardChanged;
		public event EventHandler PushChanged;

		#region store access
		private protected T Read<T>(Func<StoreData, T> f) { lock (m_store.Sync) return f(m_store.Load()); }

		private protected T Write<T>(Func<StoreData, T> f, string journal = null)
		{
			lock (m_store.Sync)
			{
				var d = m_store.Load();
				var r = f(d);
				if (journal != null) OnJournal(d, journal);
				m_store.Save(d);
				return r;
			}
		}

		private protected void Write(Action<StoreData> f, string journal = null) => Write<object>(d => { f(d); return null; }, journal);
		private protected virtual void OnJournal(StoreData d, string entry) { }

		private void CheckSession() { if (m_status != ConnectionStatus.Ready) throw new DMSSessionLostException(tr._("Not logged in.")); }

		private string NewId(StoreData d) => (d.NextId++).ToString();

		private static bool IsRootId(string id) => string.IsNullOrEmpty(id) || id == LocalStore.RootId || id == FileSystemEntry.Static_Root || id == "-c" || id == "PAC";

		private static StoreNode Node(StoreData d, string id, bool throwIfMissing = true)
		{
			if (IsRootId(id)) id = LocalStore.RootId;
			if (id != null && d.Nodes.TryGetValue(id, out var n) && !n.Deleted) return n;
			if (throwIfMissing) throw new DMSException(RequestResultType.NotFound, -1, tr._("Entry '{0}' not found.", id));
			return null;
		}

		private static IEnumerable<StoreNode> Children(StoreData d, string id) => d.Nodes.Values.Where(n => n.Parent == id && !n.Deleted);

		private void CheckName(StoreData d, string parent, string name, string except = null)
		{
			if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("Invalid name '{0}'.", name));
			if (Children(d, parent).Any(n => n.Id != except && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
				throw new DMSException(RequestResultType.Conflict, -1, tr._("An entry named '{0}' already exists.", name));
		}

		private void CheckNotLockedByOther(StoreData d, string id)
		{
			if (d.Locks.TryGetValue(id, out var l) && l.User != m_userId && (l.Expires == null || l.Expires > DateTime.Now))
				throw new DMSException(RequestResultType.Locked, -1, tr._("'{0}' is locked by '{1}'.", Node(d, id, false)?.Name ?? id, UserDisplay(d, l.User)));
		}

		private static string UserDisplay(StoreData d, string userId)
		{
			var u = d.Users.FirstOrDefault(a => a.User.Id == userId)?.User;
			return u == null ? (d.PacUsers.FirstOrDefault(a => a.Value == userId).Key ?? userId) : string.IsNullOrEmpty(u.DisplayName) ? u.Name : u.DisplayName;
		}

		private static Credential[] AllCredentials => (Credential[])Enum.GetValues(typeof(Credential));

		/// <summary>Tells the live sessions on this store (with ownUser only the sessions of this user) of a change; more = further keys of the notification.</summary>
		private void Notify(DMSItemNotification.NotificationType type, string itemId, string parentId, Dictionary<string, string> more = null, bool ownUser = false)
		{
			var data = new Dictionary<string, string> { ["ItemId"] = itemId, ["ParentId"] = parentId };
			foreach (var kv in more ?? data.Take(0)) data[kv.Key] = kv.Value;
			var args = new DMSItemNotificationEventArgs(new[] { new DMSItemNotification(type, data) });
			List<DMSConnection> targets = new List<DMSConnection>();
			lock (s_live)
			{
				s_live.RemoveAll(w => !w.TryGetTarget(out _));
				foreach (var w in s_live)
					if (w.TryGetTarget(out var c) && c.m_store != null && c.m_store.StoreFile == m_store.StoreFile && c.m_status == ConnectionStatus.Ready && (!ownUser || c.m_userId == m_userId)) targets.Add(c);
			}
			Task.Run(() => { foreach (var c in targets) c.ItemNotifications?.Invoke(c, args); });
			if (type == DMSItemNotification.NotificationType.Modified || type == DMSItemNotification.NotificationType.Added || type == DMSItemNotification.NotificationType.Copied
				|| type == DMSItemNotification.NotificationType.Deleted || type == DMSItemNotification.NotificationType.Destroyed) UpdateDashboards(type, itemId, parentId);
		}
		#endregion

		#region entries
		private LockInfo LockOf(StoreData d, string id)
		{
			if (!d.Locks.TryGetValue(id, out var l) || (l.Expires != null && l.Expires <= DateTime.Now)) return null;
			bool own = l.User == m_userId;
			return new LockInfo
			{
				LockId = !own ? OTHER_USER_LOCK : l.Permanent && l.MachineId != null ? l.MachineId : l.GroupId, LockGroup = l.GroupId, LockedBy = UserDisplay(d, l.User), Expires = l.Expires, LockTimestamp = l.Since,
				Flags = LockFlags.Lock | LockFlags.Exists | (own ? LockFlags.OwnLock | LockFlags.FULLNAME | LockFlags.Local | LockFlags.ModifyMetadata | LockFlags.LockedVersionable : 0) | (own || m_admin ? LockFlags.MayDelocked : 0)
					| (own && d.Nodes.TryGetValue(id, out var n) && n.LinkTo != null ? LockFlags.IsLinked : 0) | (l.Permanent ? LockFlags.Permanent | LockFlags.Persistent | LockFlags.CheckedOut : 0)
			};
		}

		private static List<StoreNode> Ancestors(StoreData d, StoreNode n)
		{
			var r = new List<StoreNode>();
			for (var p = n.Parent; p != null && d.Nodes.TryGetValue(p, out var pn) && pn.Id != LocalStore.RootId && r.Count < 1000; p = pn.Parent) r.Insert(0, pn);
			return r;
		}

		private FileSystemEntry Entry(StoreData d, StoreNode n)
		{
			var ch = Children(d, n.Id).ToList();
			return new FileSystemEntry
			{
				Id = n.Id, Name = n.Name, Parent = n.Parent, LinkTo = n.LinkTo, Timestamp = n.Timestamp, Lock = LockOf(d, n.Id),
				Type = n.Type | (n.Type == FileSystemEntryType.File && d.Nodes.Values.Any(a => a.LinkTo == n.Id && !a.Deleted) ? FileSystemEntryType.LinkTarget : 0),
				NumContainers = (uint)ch.Count(c => c.Type == FileSystemEntryType.Folder || c.Type == FileSystemEntryType.FolderLink || c.Type == FileSystemEntryType.FieldGroup),
				NumChildren = n.Type == FileSystemEntryType.File ? (uint)n.Versions.Count : (uint)ch.Count(c => c.Type == FileSystemEntryType.File || c.Type == FileSystemEntryType.FileLink || c.Type == FileSystemEntryType.Field)
			};
		}

		private FileDataInfo FileInfo(StoreData d, StoreNode n)
		{
			var f = n.File;
			var anc = Ancestors(d, n);
			f.Id = n.Id; f.Name = n.Name;
			f.Path = string.Concat(anc.Select(a => MAX_STRING_SEPERATOR + a.Name));
			f.GuidPath = string.Join("\\", anc.Select(a => a.Id));
			f.Lock = LockOf(d, n.Id);
			f.Credentials = Rights(d, n.Id);
			var last = n.Versions.LastOrDefault();
			f.MaxVersion = last?.Version ?? string.Empty;
			f.OnLastVersion = last != null && last.Hash == f.Hash;
			return f;
		}

		private FolderInfo FolderInfoOf(StoreData d, StoreNode n)
		{
			var f = n.Folder;
			var anc = Ancestors(d, n);
			f.Id = n.Id; f.Name = n.Name;
			f.Path = n.Id == LocalStore.RootId ? "" : string.Concat(anc.Select(a => MAX_STRING_SEPERATOR + a.Name));
			f.GuidPath = string.Join("\\", anc.Select(a => a.Id));
			f.Lock = LockOf(d, n.Id);
			f.Credentials = Rights(d, n.Id);
			var ch = Children(d, n.Id).ToList();
			f.NumFolders = ch.Count(c => c.Type == FileSystemEntryType.Folder);
			f.NumFiles = ch.Count(c => c.Type == FileSystemEntryType.File);
			return f;
		}

		public FileSystemEntry[] GetEntries(params string[] ids) { CheckSession(); return Read(d => ids.Select(i => Node(d, i, false)).Where(n => n != null).Select(n => Entry(d, n)).ToArray()); }

		public EntriesResult GetChildEntries(string parent, FileSystemEntryType types)
		{
			CheckSession();
			return Read(d =>
			{
				var p = Node(d, parent, false);
				if ((types & (FileSystemEntryType.Field | FileSystemEntryType.FieldGroup)) != 0 && (types & (FileSystemEntryType.File | FileSystemEntryType.Folder)) == 0 && (p == null || p.Type != FileSystemEntryType.FieldGroup)) p = d.Nodes[LocalStore.FieldRoot];
				if (p == null) throw new DMSException(RequestResultType.NotFound, -1, tr._("Entry '{0}' not found.", parent));
				return new EntriesResult { Credentials = Rights(d, p.Id), Entries = Children(d, p.Id).Where(n => (n.Type & types) != 0 && (d.HideInaccessible.TryGetValue(p.Id, out var hide) && !hide || Rights(d, n.Id).Contains(Credential.Read))).OrderBy(n => n.Name).Select(n => Entry(d, n)).ToArray() };
			});
		}

		public FileDataInfo[] GetFiles(string[] ids, GetFilesFlag flags)
		{
			CheckSession();
			return Read(d => ids.Select(i => Node(d, i, false)).Where(n => n?.File != null).Select(n => FileInfo(d, n)).ToArray());
		}

		public FolderInfo[] GetFolders(string[] ids)
		{
			CheckSession();
			return Read(d => ids.Select(i => Node(d, i, false)).Where(n => n?.Folder != null).Select(n => FolderInfoOf(d, n)).ToArray());
		}

		public FolderInfo GetFolder(string id) => GetFolders(new[] { id }).FirstOrDefault();

		public FolderInfo[] GetFoldersWithField(string field)
		{
			CheckSession();
			return Read(d => d.Nodes.Values.Where(n => !n.Deleted && n.Folder != null && n.Folder.Fields.Any(f => f.FieldId == field)).Select(n => FolderInfoOf(d, n)).ToArray());
		}

		public string CreateFolder(string parent, FolderInfo info, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			string id = Write(d =>
			{
				var p = Node(d, parent);
				Demand(d, p.Id, Credential.CreateFilesFolders);
				CheckName(d, p.Id, info.Name);
				var n = new StoreNode { Id = NewId(d), Parent = p.Id, Name = info.Name, Type = FileSystemEntryType.Folder, Timestamp = DateTime.Now, Folder = info };
				info.Modified = info.Created = DateTime.Now; info.CreatedBy = info.ModifiedBy = UserDisplayName;
				info.Fields = info.Fields ?? p.Folder?.Fields?.ToArray() ?? new FolderField[0];
				foreach (var f in info.Fields) f.FolderId = n.Id;
				d.Nodes[n.Id] = n;
				return n.Id;
			}, "CreateFolder " + info.Name);
			Notify(DMSItemNotification.NotificationType.Added, id, parent);
			return id;
		}

		public void ModifyFolder(FolderInfo info, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, info.Id);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.EditItem);
				if (n.Id != LocalStore.RootId && !string.IsNullOrEmpty(info.Name) && info.Name != n.Name) { CheckName(d, n.Parent, info.Name, n.Id); n.Name = info.Name; }
				info.Name = n.Name; info.Modified = DateTime.Now; info.ModifiedBy = UserDisplayName;
				info.Created = n.Folder.Created; info.CreatedBy = n.Folder.CreatedBy;
				n.Folder = info; n.Timestamp = DateTime.Now;
			}, "ModifyFolder " + info.Id);
			Notify(DMSItemNotification.NotificationType.Modified, info.Id, null);
		}

		public string CreateFile(IProgressStatus progress, string parent, string name, Stream src, FieldData[] metadata, FileSystemEditOptions opt = FileSystemEditOptions.None, FileImportDates importDates = null)
		{
			CheckSession();
			var content = Buffered(src);
			string id = Write(d =>
			{
				var p = Node(d, parent);
				if (p.Folder == null) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("'{0}' is not a folder.", p.Name));
				Demand(d, p.Id, Credential.CreateFilesFolders);
				CheckName(d, p.Id, name);
				var now = DateTime.Now;
				var n = new StoreNode { Id = NewId(d), Parent = p.Id, Name = name, Type = FileSystemEntryType.File, Timestamp = now };
				n.File = new FileDataInfo
				{
					Created = importDates?.Created ?? now, Modified = importDates?.Modified ?? now, Imported = importDates?.Imported ?? now, Archived = importDates?.Archived,
					CreatedBy = string.IsNullOrEmpty(importDates?.CreatedBy) ? UserDisplayName : importDates.CreatedBy, ModifiedBy = string.IsNullOrEmpty(importDates?.ModifiedBy) ? UserDisplayName : importDates.ModifiedBy, ImportedBy = UserDisplayName, GroupData = new GroupData[0], AttachmentData = new GroupData[0],
					FieldData = (metadata ?? new FieldData[0]).Select(a => new FieldData { FieldId = a.FieldId, Data = a.Data, FileId = n.Id, Flags = a.Flags }).ToArray()
				};
				StoreContent(n, content);
				d.Nodes[n.Id] = n;
				AddRecent(d, n.Id);
				return n.Id;
			}, "CreateFile " + name);
			Notify(DMSItemNotification.NotificationType.Added, id, parent);
			return id;
		}

		/// <summary>The upload read into memory before the store lock is taken (its source may be an extraction that needs that lock).</summary>
		private static MemoryStream Buffered(Stream src) { var m = new MemoryStream(); src?.CopyTo(m); m.Position = 0; return m; }

		private void StoreContent(StoreNode n, Stream src)
		{
			string path = m_store.ContentPath(n.Id, LocalStore.WorkVersion);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var fs = File.Create(path)) src?.CopyTo(fs);
			using (var fs = File.OpenRead(path)) { n.File.Size = fs.Length; n.File.Hash = LocalStore.HashStream(fs); }
		}

		private void AddRecent(StoreData d, string id)
		{
			if (m_userId == null) return;
			if (!d.RecentEdits.TryGetValue(m_userId, out var l)) d.RecentEdits[m_userId] = l = new List<string>();
			l.Remove(id); l.Insert(0, id);
			if (l.Count > 50) l.RemoveRange(50, l.Count - 50);
		}

		public void UpdateFile(IProgressStatus progress, string fileId, Stream stream, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			var content = Buffered(stream);
			string parent = Write(d =>
			{
				var n = Node(d, fileId);
				if (n.File == null) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("'{0}' is not a file.", n.Name));
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.ModifyContent);
				StoreContent(n, content);
				n.File.Modified = n.Timestamp = DateTime.Now; n.File.ModifiedBy = UserDisplayName;
				AddRecent(d, n.Id);
				return n.Parent;
			}, "UpdateFile " + fileId);
			Notify(DMSItemNotification.NotificationType.Modified, fileId, parent);
		}

		public void ModifyFile(FileDataInfo info, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, info.Id);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.EditItem);
				if (!string.IsNullOrEmpty(info.Name) && info.Name != n.Name) { CheckName(d, n.Parent, info.Name, n.Id); n.Name = info.Name; }
				var f = n.File;
				f.FieldData = info.FieldData ?? f.FieldData; f.GroupData = info.GroupData ?? f.GroupData; f.AttachmentData = info.AttachmentData ?? f.AttachmentData;
				f.ExpirationDate = info.ExpirationDate; f.AdditionalInformation = info.AdditionalInformation ?? f.AdditionalInformation;
				f.Modified = n.Timestamp = DateTime.Now; f.ModifiedBy = UserDisplayName;
				AddRecent(d, n.Id);
			}, "ModifyFile " + info.Id);
			Notify(DMSItemNotification.NotificationType.Modified, info.Id, null);
		}

		/// <summary>Writes the content into stream; a PipeStream is ended also when the extraction fails (with the failure, so that its reader fails too).</summary>
		public void DownloadToStream(IProgressStatus progress, string fileId, string version, Stream stream, byte[] hash, bool reloadHash)
		{
			try { Extract(fileId, version, stream); }
			catch (Exception ex) when (stream is PipeStream pipe) { pipe.Close(ex); throw; }
			finally { if (stream is PipeStream) stream.Close(); }
		}

		private void Extract(string fileId, string version, Stream stream)
		{
			CheckSession();
			string path = Read(d =>
			{
				var n = Node(d, fileId);
				if (n.LinkTo != null) n = Node(d, n.LinkTo);
				Demand(d, n.Id, Credential.Read);
				bool work = string.IsNullOrEmpty(version) || version == LocalStore.WorkVersion || (n.Versions.LastOrDefault()?.Version == version && n.Versions.Last().Hash == n.File.Hash);
				if (!work && !n.Versions.Any(v => v.Version == version)) throw new DMSException(RequestResultType.NotFound, -1, tr._("Version {0} of '{1}' not found.", version, n.Name));
				return m_store.ContentPath(n.Id, work ? LocalStore.WorkVersion : version);
			});
			if (!File.Exists(path)) throw new DMSException(RequestResultType.NotFound, -1, tr._("Content of '{0}' not found.", fileId));
			using (var fs = File.OpenRead(path)) fs.CopyTo(stream);
		}

		/// <summary>A file id gives all its versions; a version id "fileId version" (the client's form) gives that one version.</summary>
		public VersionInfo[] GetVersions(string[] fileIds, bool withMetadata)
		{
			CheckSession();
			return Read(d => fileIds.Select(VersionIdParts).Select(p => (n: Node(d, p[0], false), ver: p.Length > 1 ? p[1] : null)).Where(a => a.n?.File != null)
				.SelectMany(a => a.n.Versions.Where(v => a.ver == null || v.Version == a.ver).Select(v => { v.Id = a.n.Id; if (!withMetadata) v.FieldData = null; return v; })).ToArray());
		}

		private static string[] VersionIdParts(string id) => id.Split(new[] { ' ' }, 2);

		public Task<VersionInfo[]> GetVersionsAsync(string[] fileIds, bool withMetadata) => Task.Run(() => GetVersions(fileIds, withMetadata));

		public VersionInfo GetVersion(string fileId, string version, bool withMetadata) => GetVersions(new[] { fileId }, withMetadata).FirstOrDefault(v => v.Version == version);

		public void CreateVersion(VersionInfo info, bool keepDate = false, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, info.Id);
				if (n.File == null) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("'{0}' is not a file.", n.Name));
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.CreateVersion);
				if (string.IsNullOrEmpty(info.Version) || n.Versions.Any(v => v.Version == info.Version))
					throw new DMSException(RequestResultType.Conflict, -1, tr._("Version {0} of '{1}' already exists.", info.Version, n.Name));
				string src = m_store.ContentPath(n.Id, LocalStore.WorkVersion);
				if (File.Exists(src)) File.Copy(src, m_store.ContentPath(n.Id, info.Version), true);
				var v = new VersionInfo
				{
					Id = n.Id, Version = info.Version, Created = DateTime.Now, CreatedBy = UserDisplayName, Imported = n.File.Imported, ImportedBy = n.File.ImportedBy,
					FieldData = info.FieldData ?? n.File.FieldData, GroupData = info.GroupData ?? n.File.GroupData, AttachmentData = info.AttachmentData ?? n.File.AttachmentData,
					Size = n.File.Size, Hash = n.File.Hash
				};
				n.Versions.Add(v);
				n.File.FieldData = v.FieldData; n.File.GroupData = v.GroupData;
				if (!keepDate) { n.File.Modified = DateTime.Now; n.File.ModifiedBy = UserDisplayName; }
				n.Timestamp = DateTime.Now;
				AddRecent(d, n.Id);
			}, "CreateVersion " + info.Id + " " + info.Version);
			Notify(DMSItemNotification.NotificationType.Modified, info.Id, null);
		}

		public void RevertToVersion(string file, string version, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, file);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.ModifyContent);
				var v = n.Versions.FirstOrDefault(a => a.Version == version) ?? throw new DMSException(RequestResultType.NotFound, -1, tr._("Version {0} of '{1}' not found.", version, n.Name));
				using (var fs = File.OpenRead(m_store.ContentPath(n.Id, version))) StoreContent(n, fs);
				n.File.FieldData = v.FieldData; n.File.GroupData = v.GroupData;
				n.File.Modified = n.Timestamp = DateTime.Now; n.File.ModifiedBy = UserDisplayName;
			}, "RevertToVersion " + file + " " + version);
			Notify(DMSItemNotification.NotificationType.Modified, file, null);
		}

		public void ArchiveFile(string id, DateTime expirationDate, bool keepDate = false, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, id);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.Archive);
				n.File.Archived = DateTime.Now; n.File.ArchivedBy = UserDisplayName; n.File.ExpirationDate = expirationDate;
				if (!keepDate) n.File.Modified = DateTime.Now;
			}, "ArchiveFile " + id);
			Notify(DMSItemNotification.NotificationType.Modified, id, null);
		}

		/// <summary>Text recognition stand-in: refuses (no recognition engine); an unknown entry is not found.</summary>
		public void OcrFile(string id)
		{
			CheckSession();
			Read(d => Node(d, id));
			throw new DMSException(RequestResultType.OcrNotPossible, -1, tr._("No text recognition is available."));
		}

		public void RenameEntry(string id, string newName)
		{
			CheckSession();
			string parent = Write(d =>
			{
				var n = Node(d, id);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.RENAME);
				CheckName(d, n.Parent, newName, n.Id);
				n.Name = newName; n.Timestamp = DateTime.Now;
				if (n.Field != null) n.Field.Name = newName;
				return n.Parent;
			}, "RenameEntry " + id + " " + newName);
			Notify(DMSItemNotification.NotificationType.Modified, id, parent);
		}

		public void MoveEntry(string src, string newName, string dst, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			string old = Write(d =>
			{
				var n = Node(d, src);
				var p = Node(d, dst);
				CheckNotLockedByOther(d, n.Id);
				Demand(d, n.Id, Credential.Delete);
				Demand(d, p.Id, Credential.MoveHere);
				for (var a = p; a != null; a = a.Parent == null ? null : Node(d, a.Parent, false))
					if (a.Id == n.Id) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("A folder can't be moved into itself."));
				string name = string.IsNullOrEmpty(newName) ? n.Name : newName;
				CheckName(d, p.Id, name, n.Id);
				string o = n.Parent;
				n.Parent = p.Id; n.Name = name; n.Timestamp = DateTime.Now;
				return o;
			}, "MoveEntry " + src + " " + dst);
			Notify(DMSItemNotification.NotificationType.Deleted, src, old);
			Notify(DMSItemNotification.NotificationType.Added, src, dst);
		}

		public int CopyEntries(IProgressStatus progress, string[] ids, string destination, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			CheckSession();
			var added = new List<string>();
			int count = Write(d =>
			{
				var p = Node(d, destination);
				Demand(d, p.Id, Credential.CreateFilesFolders);
				int c = 0;
				foreach (var id in ids)
				{
					var v = VersionIdParts(id);
					var n = Node(d, v[0]);
					if (v.Length > 1) { added.Add(CopyVersion(d, n, v[1], p.Id)); c++; continue; }
					CheckName(d, p.Id, n.Name); added.Add(CopyNode(d, n, p.Id, ref c));
				}
				return c;
			}, "CopyEntries " + string.Join(",", ids) + " " + destination);
			foreach (var a in added) Notify(DMSItemNotification.NotificationType.Copied, a, destination);
			return count;
		}

		private string CopyNode(StoreData d, StoreNode n, string parent, ref int count)
		{
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(n);
			var c = Newtonsoft.Json.JsonConvert.DeserializeObject<StoreNode>(json);
			c.Id = NewId(d); c.Parent = parent; c.Timestamp = DateTime.Now;
			if (c.File != null)
			{
				string from = Path.Combine(m_store.ContentDir, n.Id), to = Path.Combine(m_store.ContentDir, c.Id);
				Directory.CreateDirectory(to);
				if (Directory.Exists(from)) foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
				foreach (var fd in c.File.FieldData ?? new FieldData[0]) fd.FileId = c.Id;
			}
			d.Nodes[c.Id] = c;
			count++;
			foreach (var ch in Children(d, n.Id).ToList()) CopyNode(d, ch, c.Id, ref count);
			return c.Id;
		}

		/// <summary>A version id's copy: a new file "name-V&lt;version&gt;.ext" (as the client names a version's file) with that version's content and metadata and no versions.</summary>
		private string CopyVersion(StoreData d, StoreNode n, string version, string parent)
		{
			var c = Newtonsoft.Json.JsonConvert.DeserializeObject<StoreNode>(Newtonsoft.Json.JsonConvert.SerializeObject(n));
			var v = c.Versions.FirstOrDefault(a => a.Version == version) ?? throw new DMSException(RequestResultType.NotFound, -1, tr._("Version {0} of '{1}' not found.", version, n.Name));
			c.Id = NewId(d); c.Parent = parent; c.Timestamp = DateTime.Now; c.Versions = new List<VersionInfo>();
			c.Name = Path.GetFileNameWithoutExtension(n.Name) + "-V" + new CKVersion(version).ToString(1, d.Parameters.DisplayedVersionFields) + Path.GetExtension(n.Name);
			CheckName(d, parent, c.Name);
			c.File.FieldData = v.FieldData ?? new FieldData[0]; c.File.GroupData = v.GroupData;
			foreach (var fd in c.File.FieldData) fd.FileId = c.Id;
			using (var fs = File.OpenRead(m_store.ContentPath(n.Id, version))) StoreContent(c, fs);
			d.Nodes[c.Id] = c;
			return c.Id;
		}

		public string CreateLink(string parent, string source, string name)
		{
			CheckSession();
			string id = Write(d =>
			{
				var p = Node(d, parent);
				var s = Node(d, source);
				Demand(d, p.Id, Credential.CreateFilesFolders);
				name = string.IsNullOrEmpty(name) ? s.Name : name;
				CheckName(d, p.Id, name);
				var n = new StoreNode { Id = NewId(d), Parent = p.Id, Name = name, LinkTo = s.Id, Timestamp = DateTime.Now, Type = s.Folder != null ? FileSystemEntryType.FolderLink : FileSystemEntryType.FileLink };
				d.Nodes[n.Id] = n;
				return n.Id;
			}, "CreateLink " + source + " " + parent);
			Notify(DMSItemNotification.NotificationType.Added, id, parent);
			return id;
		}

		private int Remove(string[] ids, bool destroy, string action)
		{
			CheckSession();
			var removed = new List<Tuple<string, string>>();
			int count = Write(d =>
			{
				int c = 0;
				foreach (var id in ids)
				{
					if (!d.Nodes.TryGetValue(id ?? "", out var n) || IsRootId(id) || id == LocalStore.FieldRoot || (n.Deleted && !destroy)) continue;
					CheckNotLockedByOther(d, id);
					if (n.Field == null && n.Type != FileSystemEntryType.FieldGroup) Demand(d, id, Credential.Delete);
					var all = new List<StoreNode> { n };
					for (int i = 0; i < all.Count; i++) all.AddRange(d.Nodes.Values.Where(a => a.Parent == all[i].Id));
					foreach (var a in all)
					{
						if (destroy) { d.Nodes.Remove(a.Id); d.Locks.Remove(a.Id); string dir = Path.Combine(m_store.ContentDir, a.Id); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
						else a.Deleted = true;
						c++;
					}
					if (all.Any(a => a.Field != null))
						foreach (var f in d.Nodes.Values.Where(a => a.Folder?.Fields != null)) f.Folder.Fields = f.Folder.Fields.Where(x => !all.Any(a => a.Id == x.FieldId)).ToArray();
					removed.Add(Tuple.Create(id, n.Parent));
				}
				return c;
			}, action + " " + string.Join(",", ids));
			foreach (var r in removed) Notify(destroy ? DMSItemNotification.NotificationType.Destroyed : DMSItemNotification.NotificationType.Deleted, r.Item1, r.Item2);
			return FinishedJob(count);
		}

		public int DeleteEntries(string[] ids) => Remove(ids, false, "DeleteEntries");
		public int DestroyEntries(string[] ids, bool ignoreDependencies = false, string comment = null) => Remove(ids, true, "DestroyEntries");
		public void RemoveFile(string id, bool force) => Remove(new[] { id }, false, "RemoveFile");
		public void RemoveFolder(string id) => Remove(new[] { id }, false, "RemoveFolder");
		public void RemoveField(string id) => Remove(new[] { id }, true, "RemoveField");
		public void RemoveFieldGroup(string id) => Remove(new[] { id }, true, "RemoveFieldGroup");

		/// <summary>Imports a data export (RepositoryExport: store entry and contents in a zip) below parent: folders, files with their versions and metadata; gives the job id.</summary>
		public int DMSXImport(string parent, Stream stream, string password)
		{
			int count = 0;
			using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, true))
			{
				StoreData src;
				using (var r = new StreamReader((zip.GetEntry(LocalStore.ZipStoreEntry) ?? throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("This is no data export."))).Open())) src = LocalStore.Parse(r.ReadToEnd());
				if (src.PacPasswordHash != null && LocalStore.HashPassword(password, src.PacPasswordSalt) != src.PacPasswordHash) throw new DMSException(RequestResultType.NotAllowed, -1, tr._("Wrong password for the data export."));
				ImportChildren(src, zip, LocalStore.RootId, parent, ref count);
			}
			return FinishedJob(count);
		}

		private void ImportChildren(StoreData src, System.IO.Compression.ZipArchive zip, string from, string to, ref int count)
		{
			foreach (var n in src.Nodes.Values.Where(a => a.Parent == from && !a.Deleted && a.Id != LocalStore.RootId).OrderBy(a => a.Name).ToList())
			{
				Stream Content(string v) => zip.GetEntry("content/" + n.Id + "/" + v + ".bin")?.Open() ?? new MemoryStream();
				if (n.Folder != null) { n.Folder.Name = n.Name; ImportChildren(src, zip, n.Id, CreateFolder(to, n.Folder), ref count); continue; }
				if (n.File == null) continue;
				string id = null;
				foreach (var v in n.Versions)
				{
					using (var s = Content(v.Version))
						if (id == null) id = CreateFile(null, to, n.Name, s, v.FieldData, FileSystemEditOptions.None, FileImportDates.Create(n.File.Created, n.File.CreatedBy, v.Created, v.CreatedBy));
						else UpdateFile(null, id, s);
					CreateVersion(new VersionInfo { Id = id, Version = v.Version, FieldData = v.FieldData, GroupData = v.GroupData, AttachmentData = v.AttachmentData }, true);
				}
				using (var s = Content(LocalStore.WorkVersion))
					if (id == null) id = CreateFile(null, to, n.Name, s, n.File.FieldData, FileSystemEditOptions.None, FileImportDates.Create(n.File.Created, n.File.CreatedBy, n.File.Modified, n.File.ModifiedBy));
					else if (n.File.Hash != n.Versions.Last().Hash) UpdateFile(null, id, s);
				ModifyFile(new FileDataInfo { Id = id, FieldData = n.File.FieldData, GroupData = n.File.GroupData, AttachmentData = n.File.AttachmentData, ExpirationDate = n.File.ExpirationDate, AdditionalInformation = n.File.AdditionalInformation });
				count++;
			}
		}
		#endregion

		#region fields
		/// <summary>System fields the search offers (SearchViewModel): id, type; their values come from the file (SystemValue).</summary>
		private static readonly Dictionary<string, string> s_systemFields = new Dictionary<string, string>
		{
			["%1"] = MetaField.Values.Text, ["%STATE"] = MetaField.Values.Text, ["%APPUSER"] = MetaField.Values.Text, ["%MODIFICATIONAPPUSER"] = MetaField.Values.Text,
			["%OPENFILEAPPUSER"] = MetaField.Values.Text, ["%RESERVEAPPUSER"] = MetaField.Values.Text, ["%CHECKOUTAPPUSER"] = MetaField.Values.Text,
			["%APPDATE"] = MetaField.Values.Date, ["%MODIFICATIONAPPDATE"] = MetaField.Values.Date, ["%OPENFILEAPPDATE"] = MetaField.Values.Date, ["%RESERVEAPPDATE"] = MetaField.Values.Date
		};

		public MetaField[] GetFieldData(string[] ids)
		{
			CheckSession();
			return Read(d => ids.Select(i => Node(d, i, false)?.Field is MetaField f ? Named(f, Node(d, i)) : i != null && s_systemFields.TryGetValue(i, out var t) ? new MetaField { Id = i, Name = i, Type = t, ReadOnly = true } : null)
				.Where(f => f != null).ToArray());
		}

		private static MetaField Named(MetaField f, StoreNode n) { f.Id = n.Id; f.Name = n.Name; return f; }

		public string CreateField(string parentId, MetaField field)
		{
			CheckAdmin();
			string parent = null;
			string id = Write(d =>
			{
				var p = Node(d, parentId, false);
				if (p == null || p.Type != FileSystemEntryType.FieldGroup) p = d.Nodes[LocalStore.FieldRoot];
				CheckName(d, p.Id, field.Name);
				parent = p.Id;
				var n = new StoreNode { Id = NewId(d), Parent = p.Id, Name = field.Name, Type = FileSystemEntryType.Field, Timestamp = DateTime.Now, Field = field };
				field.Id = n.Id;
				d.Nodes[n.Id] = n;
				return n.Id;
			}, "CreateField " + field.Name);
			Notify(DMSItemNotification.NotificationType.Added, id, parent);
			return id;
		}

		public string CreateFieldGroup(string parentId, string name)
		{
			CheckAdmin();
			string parent = null;
			string id = Write(d =>
			{
				var p = Node(d, parentId, false);
				if (p == null || p.Type != FileSystemEntryType.FieldGroup) p = d.Nodes[LocalStore.FieldRoot];
				CheckName(d, p.Id, name);
				parent = p.Id;
				var n = new StoreNode { Id = NewId(d), Parent = p.Id, Name = name, Type = FileSystemEntryType.FieldGroup, Timestamp = DateTime.Now };
				d.Nodes[n.Id] = n;
				return n.Id;
			}, "CreateFieldGroup " + name);
			Notify(DMSItemNotification.NotificationType.Added, id, parent);
			return id;
		}

		public void UpdateFieldData(MetaField data)
		{
			CheckSession();
			Write(d =>
			{
				var n = Node(d, data.Id);
				if (n.Field == null) throw new DMSException(RequestResultType.InvalidParameter, -1, tr._("'{0}' is not a field.", n.Name));
				if (!string.IsNullOrEmpty(data.Name) && data.Name != n.Name) { CheckName(d, n.Parent, data.Name, n.Id); n.Name = data.Name; }
				n.Field = data; n.Timestamp = DateTime.Now;
			}, "UpdateFieldData " + data.Id);
			Notify(DMSItemNotification.NotificationType.Modified, data.Id, null);
		}
		#endregion
	}
}
