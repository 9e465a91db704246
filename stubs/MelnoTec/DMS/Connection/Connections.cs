// Stand-in for the DMS connection kinds (ServerConnection, CloudConnection, PACConnection, DummyConnection) on the local store; a cloud account logs in as a server does, on its own store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using Newtonsoft.Json;

namespace MelnoTec.DMS.Connection
{
	/// <summary>On-premise server: its data lives in DataRoot/&lt;address&gt;.</summary>
	public class ServerConnection : DMSConnection
	{
		public ServerConnection() : this(null, null) { }
		public ServerConnection(string name, string uri, string AppId = null, object redirector = null, object proxy = null, object culture = null) : base(name, uri)
		{
			LanguageSettings = culture;
			m_store = LocalStore.ForServer(uri);
		}

		public object LanguageSettings { get; set; }
		public string ClientName => (this as CloudConnection)?.ClientId;
		public string ConnectionUri => Uri;
		public bool LocalLogin { get; set; }
		public string ServerVersion => "local store";
		public string ClientConfiguration => Configuration?.Configuration != null && Configuration.Configuration.TryGetValue("ClientConfiguration", out var c) ? c : null;

		public void SetUri(string uri)
		{
			if (Status == ConnectionStatus.Ready) Disconnect(false);
			Uri = uri;
			m_store = LocalStore.ForServer(uri);
		}
	}

	/// <summary>Cloud connection: its sign-in service (OIDC) can't be had; it logs in with client id, user and password as a server connection does, on its own store at cloud://&lt;clientId&gt;.</summary>
	public class CloudConnection : ServerConnection
	{
		public CloudConnection() : this(null, null, null) { }
		public CloudConnection(string name, string clientId, string AppId, object redirector = null, object proxy = null, object culture = null) : base(name, "cloud://" + clientId, AppId, redirector, proxy, culture)
		{
			ClientId = clientId;
		}

		public string ClientId { get; }
	}

	/// <summary>Connection standing for no server (used by items without one); every call fails as not logged in.</summary>
	public class DummyConnection : DMSConnection
	{
		public DummyConnection() : base(null, null) { }
		public override void Login(IProgressStatus progress, string userName = null, string password = null, string secondFactor = null, string primaryPassword = null, string loginParameters = null)
			=> throw new DMSLoginException(LoginResultType.ModuleNotSupported, tr._("No server."));
	}

	/// <summary>Local PAC file: the same store format in the file itself, contents in the folder "&lt;file&gt;.content" beside it; changes are journaled.</summary>
	public class PACConnection : DMSConnection
	{
		private MelnoTec.DMS.PAC.PACFile m_pacFile;

		public PACConnection(string AppId) : base(tr._("New PAC"), null)
		{
			string dir = Path.Combine(Path.GetTempPath(), "TorroNixPAC", Guid.NewGuid().ToString("N"));
			m_store = new LocalStore(Path.Combine(dir, "new.pac"), Path.Combine(dir, "new.pac.content"));
			Filename = string.Empty;
			// a new PAC has no password yet: it is open from the start
			UserName = UserDisplayName = Environment.UserName;
			SetUser(PacUserId(), true);
			StartSession();
		}

		public PACConnection(string filename, string name, string AppId) : base(name, new System.Uri(Path.GetFullPath(filename)).AbsoluteUri)
		{
			Filename = Path.GetFullPath(filename);
			m_store = new LocalStore(Filename, Filename + ".content");
		}

		public string Filename { get; private set; }
		public bool ReadOnly => File.Exists(Filename) && new FileInfo(Filename).IsReadOnly;
		public bool HasJournalEntries => Read(d => d.Journal.Count > 0);
		public int NumEntries => Read(d => d.Nodes.Values.Count(n => !n.Deleted && (n.File != null || n.Folder != null)) - 1);
		internal override bool NeedsCredentials => Read(d => d.PacPasswordHash != null);

		/// <summary>The PAC file object (MelnoTec.DMS.PAC.PACFile, built with this connection).</summary>
		public MelnoTec.DMS.PAC.PACFile PacFile => m_pacFile ??= new MelnoTec.DMS.PAC.PACFile(this);

		/// <summary>Settings of the PAC (archive time spans, version increment, displayed fields).</summary>
		public DmsParameters PacParameters { get => Read(d => d.Parameters); set => Write(d => { d.Parameters = value; }, "ModifyConfiguration"); }
		public string PacDescription { get => Read(d => d.ConfigStrings.TryGetValue("Description", out var v) ? v : null); set => Write(d => { d.ConfigStrings["Description"] = value; }, "ModifyConfiguration"); }
		public string PacProject { get => Read(d => d.ConfigStrings.TryGetValue("Project", out var v) ? v : null); set => Write(d => { d.ConfigStrings["Project"] = value; }, "ModifyConfiguration"); }
		/// <summary>The id of the Windows user in this PAC: a GUID kept in the PAC (one per login), so unique across stores and usable in a file name; a read-only PAC without one gets a new one per session.</summary>
		private string PacUserId() => Read(d => d.PacUsers.TryGetValue(Environment.UserName, out var v) ? v : null)
			?? (ReadOnly ? Guid.NewGuid().ToString() : Write(d => d.PacUsers.TryGetValue(Environment.UserName, out var v) ? v : d.PacUsers[Environment.UserName] = Guid.NewGuid().ToString()));
		public string PacId => Read(d => d.ConfigStrings.TryGetValue("Id", out var v) ? v : null) ?? Write(d => d.ConfigStrings["Id"] = Guid.NewGuid().ToString());

		public void ChangePacPassword(string oldPassword, string newPassword)
		{
			Write(d =>
			{
				if (d.PacPasswordHash != null && LocalStore.HashPassword(oldPassword, d.PacPasswordSalt) != d.PacPasswordHash) throw new DMSException(RequestResultType.NotAllowed, -1, tr._("The old password is wrong."));
				d.PacPasswordSalt = string.IsNullOrEmpty(newPassword) ? null : LocalStore.NewSalt();
				d.PacPasswordHash = string.IsNullOrEmpty(newPassword) ? null : LocalStore.HashPassword(newPassword, d.PacPasswordSalt);
			}, "ChangePassword");
		}

		/// <summary>Writes the PAC (store and contents) to another file and goes on working on it.</summary>
		public void SaveTo(IProgressStatus progress, string filename)
		{
			filename = Path.GetFullPath(filename);
			lock (m_store.Sync)
			{
				var d = m_store.Load();
				var target = new LocalStore(filename, filename + ".content");
				if (Directory.Exists(m_store.ContentDir))
					foreach (var f in Directory.GetFiles(m_store.ContentDir, "*", SearchOption.AllDirectories))
					{
						string to = Path.Combine(target.ContentDir, f.Substring(m_store.ContentDir.Length).TrimStart(Path.DirectorySeparatorChar));
						Directory.CreateDirectory(Path.GetDirectoryName(to));
						File.Copy(f, to, true);
					}
				target.Save(d);
				m_store = target;
			}
			Filename = filename;
			Name = Path.GetFileNameWithoutExtension(filename);
			Uri = new System.Uri(filename).AbsoluteUri;
		}

		public override void Login(IProgressStatus progress, string userName = null, string password = null, string secondFactor = null, string primaryPassword = null, string loginParameters = null)
		{
			var d = m_store.Load();
			if (d.PacPasswordHash != null && LocalStore.HashPassword(primaryPassword, d.PacPasswordSalt) != d.PacPasswordHash)
				throw new DMSLoginException(LoginResultType.WrongPassword, tr._("Wrong password for '{0}'.", Name));
			if (loginParameters == LoginParameter.TestLogin) return;
			UserName = UserDisplayName = Environment.UserName;
			SetUser(PacUserId(), true);
			StartSession();
		}

		protected override IEnumerable<string> Permissions(bool admin) => base.Permissions(admin).Concat(new[] { ConnectionConfiguration.JOURNAL, CKPermission.CkService_GetFavorites, CKPermission.CkService_SetFavorites });

		private protected override void OnJournal(StoreData d, string entry)
		{
			string line = DateTime.UtcNow.ToString("o") + "\t" + UserName + "\t" + entry.Replace('\t', ' ').Replace('\n', ' ');
			string prev = d.Journal.Count == 0 ? "" : d.Journal[d.Journal.Count - 1].Split('\t')[0];
			d.Journal.Add(ChainHash(prev, line) + "\t" + line);
		}

		private static string ChainHash(string prev, string line)
		{
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(prev + "\n" + line))).Replace("-", "");
		}

		public void SaveJournalTo(string filename) => File.WriteAllLines(filename, Read(d => d.Journal));

		/// <summary>Checks the hash chain of a journal (a file written by SaveJournalTo, or a PAC file).</summary>
		public static bool VerifyJournal(string filename)
		{
			try
			{
				string text = File.ReadAllText(filename);
				List<string> lines;
				try { lines = JsonConvert.DeserializeObject<StoreData>(text).Journal; }
				catch (JsonException) { lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList(); }
				string prev = "";
				foreach (var l in lines)
				{
					int i = l.IndexOf('\t');
					if (i < 0 || l.Substring(0, i) != ChainHash(prev, l.Substring(i + 1))) return false;
					prev = l.Substring(0, i);
				}
				return true;
			}
			catch (Exception) { return false; }
		}
	}
}
