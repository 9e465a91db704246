// TorroNix.Helper: the application's central static helpers (policy ini, paths, permissions, file states, resources, warnings).
namespace TorroNix
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading.Tasks;
	using MelnoTec.Common;
	using MelnoTec.DMS.ClientPlugin.API;
	using MelnoTec.DMS.Connection.Types;
	using MelnoTec.SME.GUI.Progress;
	using TorroNix.SystemItems;

	internal static partial class Helper
	{
		/// <summary>
		/// Cached policy entries; null means not loaded yet, and SetPolicy(null) from the file
		/// watcher clears the cache so the next Policy read loads the file again.
		/// </summary>
		private static Dictionary<string, string> m_policy;
		/// <summary>
		/// Kept in a static field so the watcher stays referenced and keeps raising events for the
		/// whole run.
		/// </summary>
		private static FileSystemWatcher m_policyWatcher;
		/// <summary>
		/// Null until HasWebView first runs; after that the cached answer is returned, so a runtime
		/// installed later is seen only after a restart.
		/// </summary>
		private static bool? m_hasWebView;
		/// <summary>
		/// Null until the NewPACAllowed setter runs; the setter takes a bool, so once set, the
		/// property never goes back to reading the policy.
		/// </summary>
		private static bool? m_newPACAllowed;

		/// <summary>Raised when the policy file or the local configuration changed.</summary>
		public static event EventHandler ConfigChanged;

		/// <summary>Machine-wide policy file beside the executable (key = value lines, sections ignored).</summary>
		public static string PolicyFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetShortAssemblyName() + ".ini");

		internal static Dictionary<string, string> Policy
		{
			get
			{
				// A missing file gives an empty case-insensitive dictionary; a read error is
				// thrown to the caller and the cache stays null, so the next access tries again.
				if (m_policy == null)
					m_policy = File.Exists(PolicyFile) ? ParseIni(File.ReadAllLines(PolicyFile)) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				return m_policy;
			}
		}

		/// <summary>
		/// Keys compare case-insensitively, and a later duplicate replaces an earlier one; each
		/// line is split at its first '=', so " Key = a=b " gives key "Key" and value "a=b".
		/// </summary>
		internal static Dictionary<string, string> ParseIni(IEnumerable<string> lines)
		{
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string raw in lines)
			{
				string l = raw.Trim();
				int eq = l.IndexOf('=');
				// Skips blank lines, comment lines starting with ';' or '#', section headers, and
				// lines with no '=' or with '=' as the first character, which would have an empty
				// key.
				if (l.Length == 0 || l[0] == ';' || l[0] == '#' || l[0] == '[' || eq <= 0)
					continue;
				d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
			}
			return d;
		}

		/// <summary>
		/// Replaces the cache and raises ConfigChanged with a null sender; passing null makes the
		/// next Policy read load the file again.
		/// </summary>
		internal static void SetPolicy(Dictionary<string, string> policy)
		{
			m_policy = policy;
			ConfigChanged?.Invoke(null, EventArgs.Empty);
		}

		/// <summary>
		/// Blank values count as absent, and environment variables are expanded, so "%APPDATA%\Out"
		/// becomes the user's roaming folder plus "Out".
		/// </summary>
		private static string PolicyString(string key) => Policy.TryGetValue(key, out string v) && !string.IsNullOrWhiteSpace(v) ? Environment.ExpandEnvironmentVariables(v) : null;

		private static bool PolicyBool(string key, bool def)
		{
			string v = PolicyString(key);
			if (v == null)
				return def;
			// Only "1", "true" and "yes" (in any case) give true; any other present value, such as
			// "on", gives false, and the default applies only when the key is absent or blank.
			return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
		}

		public static string AppId => PolicyString("AppId") ?? GetShortAssemblyName();

		/// <summary>
		/// Falls back to AppId, and through it to the assembly name.
		/// </summary>
		public static string UpdateId => PolicyString("UpdateId") ?? AppId;

		public static string GlobalCheckoutPath => PolicyString("CheckoutPath");

		public static string UserIniName => PolicyString("UserIniName");

		public static string MenuBackground => PolicyString("MenuBackground");

		public static bool CustomServersAllowed => PolicyBool("CustomServers", true);

		public static bool CustomCloudAllowed => PolicyBool("CustomCloud", true);

		public static bool PACAllowed => PolicyBool("PAC", true);

		/// <summary>Creating new PAC files; a connection may switch it on at run time.</summary>
		public static bool NewPACAllowed
		{
			// A value given through the setter wins; otherwise both PAC and NewPAC must allow it,
			// so PAC = 0 in the policy turns NewPAC off too.
			get => m_newPACAllowed ?? (PACAllowed && PolicyBool("NewPAC", true));
			set => m_newPACAllowed = value;
		}

		public static bool UpdateCheckDisabled => PolicyBool("DisableUpdateCheck", false);

		public static bool SoftwareRendering => PolicyBool("SoftwareRendering", false);

		public static bool DisableRegCheck => PolicyBool("DisableRegCheck", false);

		/// <summary>
		/// A missing or non-numeric value gives 0.
		/// </summary>
		public static int EulaAccepted => int.TryParse(PolicyString("EulaAccepted"), out int v) ? v : 0;

		/// <summary>Highest major version updates may go to (user setting AllowedUpdate, overridden by policy).</summary>
		public static int? AllowedUpdate => int.TryParse(PolicyString("AllowedUpdate") ?? Properties.Settings.Default.AllowedUpdate, out int v) ? v : (int?)null;

		/// <summary>Sign-in redirect URIs per cloud client id (policy keys "Redirect.&lt;clientId&gt;").</summary>
		public static Dictionary<string, string> RedirectorDict => Policy.Where(a => a.Key.StartsWith("Redirect.", StringComparison.OrdinalIgnoreCase)).ToDictionary(a => a.Key.Substring(9), a => a.Value);

		public static bool DnDActive { get; set; }

		/// <summary>
		/// Roaming application data below the company folder and the assembly name;
		/// LegacyConfigPath is the same path below local application data.
		/// </summary>
		public static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UtilityFunctions.ApplicationCompany, GetShortAssemblyName());

		private static string LegacyConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UtilityFunctions.ApplicationCompany, GetShortAssemblyName());

		public static string LogPath => Path.Combine(ConfigPath, "Logs");

		/// <summary>
		/// The policy file, the config folder, the log file name and the AppId fallback all derive
		/// from this name, so renaming the assembly changes all of them.
		/// </summary>
		public static string GetShortAssemblyName() => typeof(Helper).Assembly.GetName().Name;

		/// <summary>True when the installed .NET Framework is older than 4.8, which plug-ins need.</summary>
		public static bool InvalidFrameworkVersionForPlugins
		{
			get
			{
				try
				{
					// A missing key or a Release value that is not an int gives false, as does any
					// exception, so only a readable number below the threshold reports an old
					// framework.
					using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
						return key?.GetValue("Release") is int release && release < 528040;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		public static void InitLog()
		{
			// The folder is created first so the listener can create its file there; AutoFlush
			// makes every Trace write reach the file at once.
			Directory.CreateDirectory(LogPath);
			var listener = new System.Diagnostics.TextWriterTraceListener(Path.Combine(LogPath, GetShortAssemblyName() + ".log"));
			System.Diagnostics.Trace.Listeners.Add(listener);
			System.Diagnostics.Trace.Listeners.Add(new DatevTraceListener());
			System.Diagnostics.Trace.AutoFlush = true;
		}

		/// <summary>Moves configuration and log files of the old local (non-roaming) folder to ConfigPath.</summary>
		public static void CheckAndMoveConfigAndLog()
		{
			// ConfigPath is created in every case; the move is skipped when no legacy folder
			// exists or both paths name the same folder.
			Directory.CreateDirectory(ConfigPath);
			if (!Directory.Exists(LegacyConfigPath) || string.Equals(LegacyConfigPath, ConfigPath, StringComparison.OrdinalIgnoreCase))
				return;
			foreach (string file in Directory.GetFiles(LegacyConfigPath, "*", SearchOption.AllDirectories))
			{
				// Keeps each file's place relative to the legacy folder, so <legacy>\Logs\a.log
				// goes to <ConfigPath>\Logs\a.log.
				string target = Path.Combine(ConfigPath, file.Substring(LegacyConfigPath.Length).TrimStart(Path.DirectorySeparatorChar));
				try
				{
					// A file already at the target wins, and the legacy copy then stays where it
					// is; the legacy folder itself is never removed.
					if (File.Exists(target))
						continue;
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Move(file, target);
				}
				catch (Exception ex)
				{
					// A failed move is logged, and the loop goes on with the next file.
					Logging.WriteException(ex);
				}
			}
		}

		public static void InitEvents()
		{
			TaskScheduler.UnobservedTaskException += (s, e) => Logging.WriteException(e.Exception);
			// A saved local configuration raises ConfigChanged just as a policy change does.
			ConfigManager.Instance.ConfigurationSaved += (s, e) => ConfigChanged?.Invoke(null, EventArgs.Empty);
			if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory))
				return;
			// Watches only the policy file's name beside the executable; a change, creation or
			// deletion drops the cache through SetPolicy(null), which also raises ConfigChanged.
			m_policyWatcher = new FileSystemWatcher(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(PolicyFile));
			FileSystemEventHandler reload = (s, e) => SetPolicy(null);
			m_policyWatcher.Changed += reload;
			m_policyWatcher.Created += reload;
			m_policyWatcher.Deleted += reload;
			// Watcher events arrive on thread-pool threads, so ConfigChanged handlers may run off
			// the UI thread.
			m_policyWatcher.EnableRaisingEvents = true;
		}

		/// <summary>Whether the WebView2 runtime is installed (checked once).</summary>
		public static bool HasWebView()
		{
			if (!m_hasWebView.HasValue)
			{
				try
				{
					// A null or empty version string counts as not installed; an exception is
					// logged as a warning and cached as false as well.
					m_hasWebView = !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString());
				}
				catch (Exception ex)
				{
					Logging.WriteWarn("WebView2 runtime not available: " + ex.Message);
					m_hasWebView = false;
				}
			}
			return m_hasWebView.Value;
		}

		public static bool EnsureHasWebView(IParentWindow pwin)
		{
			if (HasWebView())
				return true;
			// Shows the error itself, so callers only need to stop when false comes back.
			Message.ErrorBox(pwin, tr._("The Microsoft Edge WebView2 runtime is not installed. Please install it to use this function."));
			return false;
		}

		/// <summary>Languages handed to server connections: the client's UI language and the configured application language.</summary>
		public sealed class ClientLanguageSettings
		{
			public string ClientLanguage { get; set; }

			public string ApplicationLanguage { get; set; }
		}

		/// <summary>
		/// ApplicationLanguage is null when the Languages setting has no value.
		/// </summary>
		public static ClientLanguageSettings GetLanguageSettings() => new ClientLanguageSettings
		{
			ClientLanguage = TranslationManager.CurrentCulture.Name,
			ApplicationLanguage = ConfigManager.Instance.General.Languages.Value?.ApplicationLanguage,
		};

		public static bool HasPermission(ConnectionConfiguration config, string permission)
		{
			// A null config, a null permission list or an empty name gives false; otherwise the
			// name must be found by Contains in the list.
			return config?.Permissions != null && !string.IsNullOrEmpty(permission) && config.Permissions.Contains(permission);
		}

		public static bool AllEqual<T, V>(this IEnumerable<T> items, Func<T, V> selector)
		{
			// An empty sequence also counts as all equal; Distinct uses the default equality of V.
			return items.Select(selector).Distinct().Count() <= 1;
		}

		public static V AllOrDefault<T, V>(this IEnumerable<T> items, V defaultValue, Func<T, V> selector)
		{
			// Take(2) stops after the second distinct value, so 3,3,3 gives 3, while 3,4 or an
			// empty sequence gives defaultValue.
			var values = items.Select(selector).Distinct().Take(2).ToArray();
			return values.Length == 1 ? values[0] : defaultValue;
		}

		public static string PathCombine(string path1, string path2)
		{
			if (string.IsNullOrEmpty(path1))
				return path2 ?? string.Empty;
			if (string.IsNullOrEmpty(path2))
				return path1;
			// Separators at the join are trimmed and one DirectorySeparatorChar is put in, so "a\"
			// and "/b" give "a\b"; separators inside the parts stay as they are.
			return path1.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + path2.TrimStart('\\', '/');
		}

		public static string PathFileCombine(string path, string file) => PathCombine(path, file);

		/// <summary>Shows paths below well-known folders relative to their display name, e.g. "Desktop\a.txt".</summary>
		public static string DetectSpecialPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			// Desktop and Documents come before the user folder, so a path below the desktop shows
			// as "Desktop\a.txt" even when it also lies below the user folder.
			var folders = new[]
			{
				Tuple.Create(Environment.SpecialFolder.DesktopDirectory, tr._("Desktop")),
				Tuple.Create(Environment.SpecialFolder.MyDocuments, tr._("Documents")),
				Tuple.Create(Environment.SpecialFolder.UserProfile, tr._("User folder")),
			};
			foreach (var f in folders)
			{
				string dir = Environment.GetFolderPath(f.Item1);
				if (string.IsNullOrEmpty(dir))
					continue;
				if (path.Equals(dir, StringComparison.OrdinalIgnoreCase))
					return f.Item2;
				// The separator after dir keeps a sibling such as "C:\Users\x2" from matching
				// "C:\Users\x", and the rest of the path keeps its leading separator.
				if (path.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					return f.Item2 + path.Substring(dir.TrimEnd(Path.DirectorySeparatorChar).Length);
			}
			return path;
		}

		public static bool ValidFieldName(string name)
		{
			// Rejects blank names, names over 255 characters after trimming, names starting with
			// '%' as the system fields in s_nameFields do, and control characters anywhere.
			return !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 255 && !name.Trim().StartsWith("%") && !name.Any(char.IsControl);
		}

		/// <summary>Files matching a "prefer open" pattern (extension or wildcard) are opened instead of checked out.</summary>
		public static bool PreferOpen(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return false;
			var patterns = ConfigManager.Instance.General.PreferOpen.Value;
			return patterns != null && patterns.Any(p => MatchesPattern(fileName, p));
		}

		internal static bool MatchesPattern(string fileName, string pattern)
		{
			if (string.IsNullOrWhiteSpace(pattern))
				return false;
			pattern = pattern.Trim();
			// A bare extension without wildcards is matched against the end of the whole given
			// name, so ".pdf" matches "x\a.PDF".
			if (pattern.StartsWith(".") && pattern.IndexOfAny(new[] { '*', '?' }) < 0)
				return fileName.EndsWith(pattern, StringComparison.OrdinalIgnoreCase);
			// Otherwise '*' and '?' become ".*" and ".", the rest is escaped, and the anchored
			// pattern is matched case-insensitively against the file name alone, so "*.do?"
			// matches "c:\x\a.doc".
			string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			return System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(fileName), regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

		#region warnings the user chose not to see again (setting IgnoredWarnings)

		private static string WarningKey(string warning)
		{
			// Stores the SHA-1 of the warning text as hex without dashes, so keys never contain
			// the ';' separator; a reworded warning gets a new key and shows again.
			using (var sha = SHA1.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(warning ?? string.Empty))).Replace("-", string.Empty);
		}

		/// <summary>
		/// Parsed again on every access, giving a fresh list that callers may change.
		/// </summary>
		private static List<string> IgnoredWarnings => (Properties.Settings.Default.IgnoredWarnings ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

		public static bool IsWarningIgnored(string warning) => IgnoredWarnings.Contains(WarningKey(warning));

		public static void AddWarningToIgnore(string warning)
		{
			var list = IgnoredWarnings;
			string key = WarningKey(warning);
			// An already ignored warning leaves the setting as it is; otherwise the new key is
			// saved at once.
			if (list.Contains(key))
				return;
			list.Add(key);
			Properties.Settings.Default.IgnoredWarnings = string.Join(";", list);
			Properties.Settings.Default.Save();
		}

		public static void ResetWarningsToIgnore()
		{
			Properties.Settings.Default.IgnoredWarnings = string.Empty;
			Properties.Settings.Default.Save();
		}

		public static void ResetRegCheck()
		{
			Properties.Settings.Default.DisableRegCheck = false;
			Properties.Settings.Default.Save();
		}

		#endregion

		#region metadata and file information

		/// <summary>
		/// These names start with '%', which ValidFieldName refuses for user fields.
		/// </summary>
		private static readonly string[] s_nameFields = { "%APPUSER", "%MODIFICATIONAPPUSER", "%OPENFILEAPPUSER", "%RESERVEAPPUSER", "%CHECKOUTAPPUSER" };
		private static readonly string[] s_dateFields = { "%APPDATE", "%MODIFICATIONAPPDATE", "%OPENFILEAPPDATE", "%RESERVEAPPDATE" };

		/// <summary>System fields holding user names (empty without a connection).</summary>
		public static IEnumerable<string> GetNameFields(ConnectionConfiguration config) => config == null ? new string[0] : s_nameFields;

		/// <summary>System fields holding dates (empty without a connection).</summary>
		public static IEnumerable<string> GetDateFields(ConnectionConfiguration config) => config == null ? new string[0] : s_dateFields;

		public static FileState GetFileState(FileDataInfo fi)
		{
			if (fi == null)
				return FileState.Unknown;
			// Archived wins over every other state, and it becomes Expired once ExpirationDate
			// lies before the local time now, so a file archived with an expiry of yesterday gives
			// Expired.
			if (fi.Archived != null)
				return fi.ExpirationDate != null && fi.ExpirationDate < DateTime.Now ? FileState.Expired : FileState.Archived;
			if (fi.OnLastVersion)
				return FileState.OnVersion;
			DateTime? modified = fi.Modified;
			// A Modified value equal to default(DateTime) counts as never modified, so the file
			// reports Created.
			return modified != null && modified != default(DateTime) ? FileState.Modified : FileState.Created;
		}

		public static string GetFileStateString(FileDataInfo fi)
		{
			switch (GetFileState(fi))
			{
				case FileState.Created: return tr._("created");
				case FileState.Modified: return tr._("modified");
				case FileState.OnVersion: return tr._("versioned");
				case FileState.Archived: return tr._("archived");
				case FileState.Expired: return tr._("expired");
				// Unknown, which a null info gives, shows as an empty text.
				default: return string.Empty;
			}
		}

		public static CKVersion GetMaxVersion(FileDataInfo fi) => string.IsNullOrEmpty(fi?.MaxVersion) ? CKVersion.Zero : new CKVersion(fi.MaxVersion);

		public static string GetVersionString(FileDataInfo fi, SystemConnection connection)
		{
			CKVersion v = GetMaxVersion(fi);
			// An empty or missing MaxVersion gives Zero and so an empty text; the second argument
			// comes from the connection configuration, or is 3 without one.
			return v.IsZero ? string.Empty : v.ToString(1, connection?.Configuration?.DisplayedVersionFields ?? 3);
		}

		public static GroupData[] CloneGroupDataArr(GroupData[] data)
		{
			// A null array gives null; every element goes through FileGroupEditModel.Clone.
			return data?.Select(TorroNix.PropertiesManagement.Models.FileGroupEditModel.Clone).ToArray();
		}

		public static string TranslateBoolMetafield(string value)
		{
			if (value == "1" || "true".Equals(value, StringComparison.OrdinalIgnoreCase))
				return tr._("Yes");
			if (value == "0" || "false".Equals(value, StringComparison.OrdinalIgnoreCase))
				return tr._("No");
			// Any other value, null included, comes back unchanged.
			return value;
		}

		public static string GetAsMetafieldDisplayText(string value, MetaField field)
		{
			// The field type's name is compared in lower case; a null field gives null here, so
			// the value comes back unchanged.
			switch (field?.Type.ToString().ToLowerInvariant())
			{
				case "bool":
				case "yesno":
					return TranslateBoolMetafield(value);
				case "date":
					// Dates are read in the invariant culture but shown in the current one; text
					// that does not parse is shown as it is.
					return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.ToShortDateString() : value;
				case "datetime":
					return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt.ToString("g") : value;
				default:
					return value;
			}
		}

		public static string TranslateCredential(object credential) => tr._(credential?.ToString() ?? string.Empty);

		public static CredEditAction[] FolderCredentials(SystemConnection connection) => new[]
		{
			new CredEditAction(Credential.Read, tr._("Read"), tr._("See the folder and its contents")),
			new CredEditAction(Credential.CreateFilesFolders, tr._("Create files and folders")),
			new CredEditAction(Credential.RenameDeleteFilesFolders, tr._("Rename and delete files and folders")),
			new CredEditAction(Credential.CopyFilesFolders, tr._("Copy files and folders")),
			new CredEditAction(Credential.MoveHere, tr._("Move items here")),
			new CredEditAction(Credential.CreateVersions, tr._("Create versions")),
			new CredEditAction(Credential.Archive, tr._("Archive")),
			new CredEditAction(Credential.ChangeAccessRights, tr._("Change access rights")),
			new CredEditAction(Credential.Administrator, tr._("Full control")),
		};

		/// <summary>
		/// Built anew on every access, so each caller gets its own array.
		/// </summary>
		public static CredEditAction[] FileCredentials => new[]
		{
			new CredEditAction(Credential.Read, tr._("Read"), tr._("Open the document")),
			new CredEditAction(Credential.ModifyContent, tr._("Modify content")),
			new CredEditAction(Credential.EditItem, tr._("Edit properties")),
			new CredEditAction(Credential.CreateVersion, tr._("Create version")),
			new CredEditAction(Credential.Delete, tr._("Delete")),
			new CredEditAction(Credential.Archive, tr._("Archive")),
			new CredEditAction(Credential.ChangeAccessRights, tr._("Change access rights")),
			new CredEditAction(Credential.Administrator, tr._("Full control")),
		};

		#endregion

		#region items

		/// <summary>The folder information of an item (loaded when missing).</summary>
		public static FolderInfo GetFolderInfo(BaseItem item)
		{
			if (item is FolderItem folder)
				return folder.DataInfo ?? folder.UpdateInfoAsync().Result;
			return item?.Connection?.GetFolder(item.Id);
		}

		/// <summary>Loads the item's server data synchronously when it is not there yet.</summary>
		public static void EnsureHasData(BaseItem item)
		{
			// Other item kinds, and items whose data is already there, are left alone.
			if (item is FileItem file && !file.HasInfo)
				file.UpdateInfo(false);
			else if (item is FolderItem folder && folder.DataInfo == null)
				folder.UpdateInfo(false);
		}

		/// <summary>Gives a new folder the stored view state (columns, search) of its parent.</summary>
		public static void CopyUIState(BaseItem parent, string newId)
		{
			// Needs the connection's server user id, since the stored view state is kept per
			// server user.
			if (string.IsNullOrEmpty(parent?.Connection?.ServerUserId) || string.IsNullOrEmpty(newId))
				return;
			UIStateHelper.GetState(parent.Connection.ServerUserId).CopyUIState(parent.Id, newId);
		}

		/// <summary>Progress display of the explorer window that belongs to the parent window.</summary>
		public static IExtProgressStatus GetProgress(IParentWindow pwin)
		{
			if (pwin == null)
				return null;
			// Matches the window by reference or by Id, and gives null when no explorer window
			// matches.
			return WindowManager.Instance.GetDMSWindows().FirstOrDefault(m => m.Window == pwin || m.Window?.Id == pwin.Id)?.Progress;
		}

		#endregion

		#region resources

		/// <summary>
		/// This assembly is searched first, then the entry assembly; a null entry assembly is
		/// dropped, and Distinct keeps only one when both are the same.
		/// </summary>
		private static IEnumerable<Assembly> ResourceAssemblies => new[] { typeof(Helper).Assembly, Assembly.GetEntryAssembly() }.Where(a => a != null).Distinct();

		/// <summary>
		/// Finds an embedded resource: the exact name, else one ending in ".name", else "name" plus an extension; with sub (e.g. a culture)
		/// a resource below "name.sub" (dashes of folder names become underscores in resource names).
		/// </summary>
		public static Stream GetResourceFileAsStream(string name, string sub = null)
		{
			foreach (Assembly asm in ResourceAssemblies)
			{
				string[] names = asm.GetManifestResourceNames();
				string found;
				if (sub != null)
				{
					string p1 = name + "." + sub, p2 = name + "." + sub.Replace('-', '_');
					// With sub, the shortest name wins among an exact "name.sub" and names below
					// "name.sub." or its underscore form, so "Help" with "de-DE" matches
					// "Help.de_DE.index.html".
					found = names.OrderBy(n => n.Length).FirstOrDefault(n => n.Equals(p1, StringComparison.OrdinalIgnoreCase) || n.StartsWith(p1 + ".", StringComparison.OrdinalIgnoreCase) || n.StartsWith(p2 + ".", StringComparison.OrdinalIgnoreCase));
				}
				else
				{
					// Without sub, an exact case-sensitive match comes first, then the shortest
					// name ending in ".name", then the shortest with "name." at the start or
					// ".name." followed by one last segment, so "License" finds
					// "TorroNix.Resources.License.txt".
					found = names.FirstOrDefault(n => n == name) ?? names.OrderBy(n => n.Length).FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
						?? names.OrderBy(n => n.Length).FirstOrDefault(n => n.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) || n.IndexOf("." + name + ".", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf('.', n.IndexOf("." + name + ".", StringComparison.OrdinalIgnoreCase) + name.Length + 2) < 0);
				}
				if (found != null)
					return asm.GetManifestResourceStream(found);
			}
			return null;
		}

		public static byte[] GetResourceFileAsByteArray(string name, string sub = null)
		{
			using (Stream s = GetResourceFileAsStream(name, sub))
			{
				// Unlike GetResourceFileAsIcon, which gives null, a missing resource throws here.
				if (s == null)
					throw new FileNotFoundException(tr._("Resource {0} not found", name), name);
				using (var ms = new MemoryStream())
				{
					s.CopyTo(ms);
					return ms.ToArray();
				}
			}
		}

		/// <summary>Text of a resource; a missing one gives an empty text or, without emptyIfMissing, an exception.</summary>
		public static string GetContentOfResourceFile(string name, bool emptyIfMissing)
		{
			using (Stream s = GetResourceFileAsStream(name))
			{
				if (s == null)
				{
					if (emptyIfMissing)
						return string.Empty;
					throw new FileNotFoundException(tr._("Resource {0} not found", name), name);
				}
				// Read as UTF-8 unless a byte order mark names another encoding.
				using (var r = new StreamReader(s, Encoding.UTF8, true))
					return r.ReadToEnd();
			}
		}

		public static System.Drawing.Icon GetResourceFileAsIcon(string name, string sub = null)
		{
			using (Stream s = GetResourceFileAsStream(name, sub))
				return s == null ? null : new System.Drawing.Icon(s);
		}

		#endregion

		#region windows (Win32)

		[DllImport("user32.dll")]
		private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

		/// <summary>
		/// GetWindow with this command steps to the window above in the z-order.
		/// </summary>
		private const uint GW_HWNDPREV = 3;

		/// <summary>Z-order of each window: the number of windows above it (0 = topmost).</summary>
		public static int[] GetZOrder(IntPtr[] handles)
		{
			var z = new int[handles.Length];
			for (int i = 0; i < handles.Length; i++)
			{
				int n = 0;
				// Counts the steps up to the top, the window itself included, so a window right
				// below the topmost needs 2 steps and gets 1; the 100000 cap makes the loop end.
				for (IntPtr h = handles[i]; h != IntPtr.Zero && n < 100000; h = GetWindow(h, GW_HWNDPREV))
					n++;
				// A zero handle gets int.MaxValue and so ranks below every real window.
				z[i] = handles[i] == IntPtr.Zero ? int.MaxValue : n - 1;
			}
			return z;
		}

		/// <summary>True when the foreground window belongs to this process.</summary>
		public static bool ApplicationIsActivated()
		{
			IntPtr fg = GetForegroundWindow();
			if (fg == IntPtr.Zero)
				return false;
			// Compares the process that owns the foreground window with this process; no
			// foreground window gives false.
			GetWindowThreadProcessId(fg, out int pid);
			return pid == System.Diagnostics.Process.GetCurrentProcess().Id;
		}

		/// <summary>
		/// Wraps a raw handle for WinForms calls that take an IWin32Window owner; it does not own
		/// or close the handle.
		/// </summary>
		private sealed class Win32Window : System.Windows.Forms.IWin32Window
		{
			public Win32Window(IntPtr handle) { Handle = handle; }

			public IntPtr Handle { get; }
		}

		public static System.Windows.Forms.IWin32Window ToWindow(IntPtr handle) => new Win32Window(handle);

		#endregion
	}
}
