// Stand-in for the DMS server's storage: one JSON file plus a content folder per server address (or per PAC file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MelnoTec.DMS.Connection.Types;
using Newtonsoft.Json;

namespace MelnoTec.DMS.Connection
{
	/// <summary>
	/// Keeps a whole DMS data set (nodes, users, locks, settings and dashboard lines) in one
	/// StoreData object saved as indented JSON, with file contents kept beside it as
	/// content/&lt;id&gt;/&lt;version&gt;.bin. Load reads the store file, or the store.json entry
	/// of a zip that it recognizes by the leading "PK" bytes, and then adds the root folder and
	/// field-group nodes if they are missing. Save writes a .tmp file and moves it over the old
	/// file. Every LocalStore for the same full path shares one Sync object from a static table, so
	/// callers can lock across instances, but Load and Save do not take that lock themselves. Salts
	/// are 16 random bytes, passwords are hashed with PBKDF2 (10000 iterations, 32 bytes), and
	/// content hashes are lowercase hex SHA-256.
	/// </summary>
	internal class StoreNode
	{
		public string Id, Parent, Name, LinkTo;
		public FileSystemEntryType Type;
		public DateTime Timestamp;
		public FolderInfo Folder;
		public FileDataInfo File;
		public List<VersionInfo> Versions = new List<VersionInfo>();
		public MetaField Field;
		public bool Deleted;
	}

	internal class StoreUser
	{
		public UserManagementUser User;
		public string Salt, Hash;
		public DateTime PasswordChanged;
		public int FailedAttempts;
		public List<string> OldHashes = new List<string>();
		public string TotpSecret, TotpPending;
	}

	/// <summary>A dashboard line of one user: a change on an entry the user asked to be notified of.</summary>
	internal class StoreDashboardEntry : MelnoTec.DMS.ClientPlugin.API.IDashboardEntry, MelnoTec.DMS.ClientPlugin.API.IDashboardEntryData, MelnoTec.DMS.ClientPlugin.API.IDashboardEntryAction
	{
		public long Id { get; set; }
		public string NotificationId { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string Application { get; set; }
		public int ApplicationSortOrder { get; set; }
		public int TitleSortOrder { get; set; }
		public DateTime? DisplayDate { get; set; }
		public DateTime? NotifyFrom { get; set; }
		public DateTime ShowFrom { get; set; }
		public string Link { get; set; }
		[JsonIgnore] public MelnoTec.DMS.ClientPlugin.API.IDashboardEntryData Data => this;
		[JsonIgnore] public MelnoTec.DMS.ClientPlugin.API.IDashboardEntryAction MainAction => this;
		[JsonIgnore] public IEnumerable<MelnoTec.DMS.ClientPlugin.API.IDashboardEntryAction> AdditionalActions => new MelnoTec.DMS.ClientPlugin.API.IDashboardEntryAction[0];
		[JsonIgnore] public string Name => Title;
		[JsonIgnore] public string Icon => null;
	}

	internal class StoreLock { public string GroupId, User, MachineId; public bool Permanent; public DateTime Since; public DateTime? Expires; }

	internal class StoreData
	{
		public long NextId = 1;
		public Dictionary<string, StoreNode> Nodes = new Dictionary<string, StoreNode>();
		public List<StoreUser> Users = new List<StoreUser>();
		public List<UserManagementGroup> Groups = new List<UserManagementGroup>();
		public List<UserManagementPasswordPolicy> Policies = new List<UserManagementPasswordPolicy>();
		public Dictionary<string, StoreLock> Locks = new Dictionary<string, StoreLock>();
		public List<QueryEntry> Queries = new List<QueryEntry>();
		public Dictionary<string, List<string>> Favorites = new Dictionary<string, List<string>>();
		public Dictionary<string, List<string>> FavoriteNotifications = new Dictionary<string, List<string>>();
		public Dictionary<string, List<string>> RecentEdits = new Dictionary<string, List<string>>();
		public Dictionary<string, string> ConfigStrings = new Dictionary<string, string>();
		public List<ConfigurationPart> ConfigParts = new List<ConfigurationPart>();
		public MailConnectionConfiguration Mail = new MailConnectionConfiguration();
		public DmsParameters Parameters = new DmsParameters { DefaultVersionIncrement = new MelnoTec.Common.CKVersion(0, 1, 0, 0), DisplayedVersionFields = 2, Timespans = new ArchiveTimespan[0] };
		public Dictionary<string, CredRule[]> Rules = new Dictionary<string, CredRule[]>();
		public Dictionary<string, bool> StopInheritance = new Dictionary<string, bool>();
		public Dictionary<string, bool> HideInaccessible = new Dictionary<string, bool>();
		public List<SavedLogin> SavedLogins = new List<SavedLogin>();
		public List<ImpersonalisationToken> Tokens = new List<ImpersonalisationToken>();
		public Dictionary<string, string> UserLanguage = new Dictionary<string, string>();
		public Dictionary<string, string> PacUsers = new Dictionary<string, string>();
		public List<string> Journal = new List<string>();
		public Dictionary<string, List<StoreDashboardEntry>> Dashboard = new Dictionary<string, List<StoreDashboardEntry>>();
		public DateTime DashboardChanged;
		public string PacPasswordSalt, PacPasswordHash;
	}

	/// <summary>The data of one DMS server (or PAC file): store file and content folder, loaded and saved as a whole.</summary>
	internal class LocalStore
	{
		public const string WorkVersion = "0.0.0", FieldRoot = "fields", ZipStoreEntry = "store.json";
		private static readonly Dictionary<string, object> s_locks = new Dictionary<string, object>();
		private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore };
		public readonly string StoreFile, ContentDir;
		public readonly object Sync;

		public LocalStore(string storeFile, string contentDir)
		{
			StoreFile = Path.GetFullPath(storeFile);
			ContentDir = contentDir;
			lock (s_locks)
			{
				if (!s_locks.TryGetValue(StoreFile, out Sync)) s_locks[StoreFile] = Sync = new object();
			}
		}

		/// <summary>Folder of a server's data: the data root plus the address made into a folder name.</summary>
		public static LocalStore ForServer(string uri)
		{
			string key = (uri ?? "local").Trim().TrimEnd('/');
			int p = key.IndexOf("://", StringComparison.Ordinal);
			if (p >= 0) key = key.Substring(p + 3);
			foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\' })) key = key.Replace(c, '_');
			string dir = Path.Combine(DMSConnection.DataRoot, key.Length == 0 ? "local" : key);
			return new LocalStore(Path.Combine(dir, "store.json"), Path.Combine(dir, "content"));
		}

		public static string RootId
		{
			get { return PluginConstant("RootId") ?? FileSystemEntry.Static_Root; }
		}

		/// <summary>A string constant of MelnoTec.DMS.ClientPlugin.API.Constants, read by name.</summary>
		public static string PluginConstant(string name)
			=> typeof(LocalStore).Assembly.GetType("MelnoTec.DMS.ClientPlugin.API.Constants")?.GetField(name)?.GetValue(null) as string;

		public bool Exists => File.Exists(StoreFile);

		public StoreData Load()
		{
			StoreData d = null;
			if (File.Exists(StoreFile)) d = Parse(ReadStoreText(StoreFile));
			d = d ?? new StoreData();
			if (!d.Nodes.ContainsKey(RootId))
				d.Nodes[RootId] = new StoreNode { Id = RootId, Name = "", Type = FileSystemEntryType.Folder, Timestamp = DateTime.Now, Folder = new FolderInfo { Id = RootId, Name = "", Path = "", GuidPath = "", Created = DateTime.Now, Modified = DateTime.Now } };
			if (!d.Nodes.ContainsKey(FieldRoot))
				d.Nodes[FieldRoot] = new StoreNode { Id = FieldRoot, Name = "", Type = FileSystemEntryType.FieldGroup, Timestamp = DateTime.Now };
			return d;
		}

		public static StoreData Parse(string json) => JsonConvert.DeserializeObject<StoreData>(json, s_json);
		public static string ToJson(StoreData d) => JsonConvert.SerializeObject(d, Formatting.Indented, s_json);

		/// <summary>The store text of a file: the file itself, or its entry ZipStoreEntry when it is a data export (.dmsx, a zip).</summary>
		private static string ReadStoreText(string file)
		{
			using (var fs = File.OpenRead(file))
			{
				bool zip = fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
				fs.Position = 0;
				if (!zip) using (var r = new StreamReader(fs)) return r.ReadToEnd();
				using (var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
				using (var r = new StreamReader((z.GetEntry(ZipStoreEntry) ?? throw new InvalidDataException(ZipStoreEntry)).Open())) return r.ReadToEnd();
			}
		}

		public void Save(StoreData d)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
			string tmp = StoreFile + ".tmp";
			File.WriteAllText(tmp, ToJson(d));
			if (File.Exists(StoreFile)) File.Delete(StoreFile);
			File.Move(tmp, StoreFile);
		}

		public string ContentPath(string fileId, string version)
			=> Path.Combine(ContentDir, fileId, (string.IsNullOrEmpty(version) ? WorkVersion : version) + ".bin");

		public static string NewSalt()
		{
			var b = new byte[16];
			using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
			return Convert.ToBase64String(b);
		}

		public static string HashPassword(string password, string salt)
		{
			using (var k = new Rfc2898DeriveBytes(password ?? "", Convert.FromBase64String(salt), 10000))
				return Convert.ToBase64String(k.GetBytes(32));
		}

		public static string HashStream(Stream s)
		{
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
		}
	}
}
