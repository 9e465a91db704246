// Stand-in for smaller MelnoTec.Common helpers (command line, ShellNew entries, file type names, hashing, weak events, reflection member fetch, mail client detection, PEM keys) and constant tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.Common
{
	/// <summary>Parameters of the program's command line: -name, /name, a bare name of letters (as the program's own "setup"), -name=value, /name:value or -name value (names ignore case).</summary>
	public class CommandLine : Singleton<CommandLine>
	{
		private readonly Dictionary<string, string> m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> m_order = new List<string>();

		public CommandLine() : this(Environment.GetCommandLineArgs().Skip(1).ToArray()) { }

		public CommandLine(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				if (a.Length < 2 || (a[0] != '-' && a[0] != '/' && !a.All(char.IsLetter))) continue;
				string name = a.TrimStart('-', '/');
				string value = null;
				int sep = name.IndexOfAny(new[] { '=', ':' });
				if (sep > 0) { value = name.Substring(sep + 1); name = name.Substring(0, sep); }
				else if (i + 1 < args.Length && args[i + 1].Length > 0 && args[i + 1][0] != '-' && args[i + 1][0] != '/') value = args[++i];
				if (!m_params.ContainsKey(name)) m_order.Add(name);
				m_params[name] = value;
			}
		}

		public bool ParamSpecified(string name) => m_params.ContainsKey(name);
		public bool ValueSpecified(string name) => m_params.TryGetValue(name, out var v) && v != null;
		public string this[string name] => m_params.TryGetValue(name, out var v) ? v : null;
		/// <summary>Names of the given parameters in command line order.</summary>
		public string[] GetParameter() => m_order.ToArray();
	}

	/// <summary>The "New" document types of Windows (HKEY_CLASSES_ROOT\.ext[\progid]\ShellNew).</summary>
	public class ShellNewEntries : Singleton<ShellNewEntries>
	{
		public class Entry
		{
			public string Extension { get; set; }
			public string Name { get; set; }
			internal string TemplateFile { get; set; }
			internal byte[] Data { get; set; }

			/// <summary>Writes a new document of this type to <paramref name="path"/> (empty, template copy or stored data).</summary>
			public bool CreateFile(string path)
			{
				if (TemplateFile != null)
				{
					string src = Path.IsPathRooted(TemplateFile) ? TemplateFile : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Templates), TemplateFile);
					if (!File.Exists(src)) src = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ShellNew", TemplateFile);
					if (!File.Exists(src)) return false;
					File.Copy(src, path, true);
				}
				else
					File.WriteAllBytes(path, Data ?? new byte[0]);
				return true;
			}
		}

		public List<Entry> Entries { get; } = new List<Entry>();

		public ShellNewEntries()
		{
			try
			{
				using (var root = Registry.ClassesRoot)
					foreach (string ext in root.GetSubKeyNames().Where(n => n.StartsWith(".")))
						using (var key = root.OpenSubKey(ext))
						{
							string progId = key?.GetValue(null) as string;
							var sn = key?.OpenSubKey("ShellNew") ?? (progId == null ? null : key.OpenSubKey(progId + "\\ShellNew"));
							if (sn == null) continue;
							using (sn)
							{
								if (sn.GetValue("NullFile") == null && sn.GetValue("FileName") == null && sn.GetValue("Data") == null) continue;
								var data = sn.GetValue("Data");
								Entries.Add(new Entry
								{
									Extension = ext,
									Name = FileTypeNames.GetNameForExtension(ext),
									TemplateFile = sn.GetValue("FileName") as string,
									Data = data as byte[] ?? (data is string s ? System.Text.Encoding.Default.GetBytes(s) : null),
								});
							}
						}
			}
			catch (Exception ex) { Logging.WriteException(ex); }
		}
	}

	/// <summary>Names of file types as Windows shows them (from HKEY_CLASSES_ROOT).</summary>
	public static class FileTypeNames
	{
		private static readonly Dictionary<string, string> s_cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public static string GetExtensionTypeName(string fileName) => GetNameForExtension(Path.GetExtension(fileName ?? string.Empty));

		public static string GetNameForExtension(string ext)
		{
			ext = ext ?? string.Empty;
			if (ext.Length > 0 && ext[0] != '.') ext = "." + ext;
			lock (s_cache)
			{
				if (s_cache.TryGetValue(ext, out var n)) return n;
				string name = null;
				try
				{
					using (var key = Registry.ClassesRoot.OpenSubKey(ext))
						if (key?.GetValue(null) is string progId)
							using (var pk = Registry.ClassesRoot.OpenSubKey(progId))
								name = pk?.GetValue(null) as string;
				}
				catch (Exception) { }
				if (string.IsNullOrEmpty(name))
					name = ext.Length > 1 ? tr._("{0} File", ext.Substring(1).ToUpperInvariant()) : tr._("File");
				return s_cache[ext] = name;
			}
		}
	}

	public static class EMailClientDetection
	{
		/// <summary>True if the default mail program (HKCU, else HKLM \Software\Clients\Mail) is Microsoft Outlook.</summary>
		public static bool IsOutlookDefaultMailClient()
		{
			try
			{
				foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
					using (var key = hive.OpenSubKey(@"Software\Clients\Mail"))
						if (key?.GetValue(null) is string name && name.Length > 0)
							return name.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			catch (Exception ex) { Logging.WriteException(ex); }
			return false;
		}
	}

	public enum HashType { MD5, SHA1, SHA256, SHA512 }

	public static class Hash
	{
		public static byte[] CalculateHash(HashType type, Stream stream, int bufferSize)
		{
			using (HashAlgorithm h = type == HashType.MD5 ? MD5.Create() : type == HashType.SHA1 ? SHA1.Create() : type == HashType.SHA512 ? (HashAlgorithm)SHA512.Create() : SHA256.Create())
			{
				var buf = new byte[Math.Max(4096, bufferSize)];
				int n;
				while ((n = stream.Read(buf, 0, buf.Length)) > 0) h.TransformBlock(buf, 0, n, null, 0);
				h.TransformFinalBlock(buf, 0, 0);
				return h.Hash;
			}
		}
	}

	/// <summary>Event handlers that don't keep their target alive.</summary>
	public static class EventHandlerExt
	{
		private sealed class Weak
		{
			private readonly WeakReference m_target;
			private readonly MethodInfo m_method;
			internal Action<Delegate> Unregister;
			internal Delegate Proxy;

			internal Weak(Delegate handler) { m_target = new WeakReference(handler.Target); m_method = handler.Method; }

			public void Invoke(object sender, EventArgs e)
			{
				object target = m_target.Target;
				if (target == null) { Unregister?.Invoke(Proxy); return; }
				m_method.Invoke(target, new[] { sender, e });
			}
		}

		private static readonly ConditionalWeakTable<object, Dictionary<MethodInfo, Weak>> s_table = new ConditionalWeakTable<object, Dictionary<MethodInfo, Weak>>();

		/// <summary>A handler calling <paramref name="handler"/> while its target lives (then it removes itself with <paramref name="unregister"/>); the same handler always gives the same (equal) wrapper.</summary>
		public static T MakeWeak<T>(this T handler, Action<T> unregister) where T : Delegate
		{
			Delegate d = handler;
			if (d.Target == null) return handler;
			var map = s_table.GetOrCreateValue(d.Target);
			lock (map)
			{
				if (!map.TryGetValue(d.Method, out var w))
				{
					w = new Weak(d);
					w.Proxy = Delegate.CreateDelegate(typeof(T), w, typeof(Weak).GetMethod(nameof(Weak.Invoke)));
					w.Unregister = p => unregister((T)(object)p);
					map[d.Method] = w;
				}
				return (T)w.Proxy;
			}
		}

		public static void Raise(this EventHandler handler, object sender) => handler?.Invoke(sender, EventArgs.Empty);
		public static void Raise(this EventHandler handler, object sender, EventArgs e) => handler?.Invoke(sender, e ?? EventArgs.Empty);
		public static void Raise<T>(this EventHandler<T> handler, object sender, T e) => handler?.Invoke(sender, e);
	}

	/// <summary>Reads properties by name (cached reflection).</summary>
	public class MemberFetch
	{
		private readonly Dictionary<(Type, string), PropertyInfo> m_cache = new Dictionary<(Type, string), PropertyInfo>();

		public object GetValue(object obj, string property)
		{
			if (obj == null) return null;
			PropertyInfo p;
			lock (m_cache)
			{
				var key = (obj.GetType(), property);
				if (!m_cache.TryGetValue(key, out p))
					m_cache[key] = p = obj.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			}
			return p?.GetValue(obj);
		}
	}

	public enum IconSize { Small, LargeIcon }

	/// <summary>RSA keys in PEM text (PKCS#1 "RSA PUBLIC/PRIVATE KEY" or X.509 "PUBLIC KEY").</summary>
	public static class PEMEncodedKey
	{
		public static RSAParameters ParseRSAKey(string pem, bool publicOnly)
		{
			string b64 = string.Concat((pem ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
			byte[] der = System.Convert.FromBase64String(b64);
			int pos = 0;
			ReadHeader(der, ref pos, 0x30);
			bool isPrivate = pem.Contains("PRIVATE KEY");
			if (!isPrivate && der[pos] == 0x30)
			{
				// X.509 SubjectPublicKeyInfo: AlgorithmIdentifier, then BIT STRING with the PKCS#1 key
				pos += ReadHeader(der, ref pos, 0x30);
				ReadHeader(der, ref pos, 0x03);
				pos++;
				ReadHeader(der, ref pos, 0x30);
			}
			var r = new RSAParameters();
			if (isPrivate) ReadInt(der, ref pos);
			r.Modulus = ReadInt(der, ref pos);
			r.Exponent = ReadInt(der, ref pos);
			if (isPrivate && !publicOnly)
			{
				r.D = ReadInt(der, ref pos); r.P = ReadInt(der, ref pos); r.Q = ReadInt(der, ref pos);
				r.DP = ReadInt(der, ref pos); r.DQ = ReadInt(der, ref pos); r.InverseQ = ReadInt(der, ref pos);
			}
			return r;
		}

		private static int ReadHeader(byte[] d, ref int pos, byte tag)
		{
			if (d[pos++] != tag) throw new CryptographicException("Invalid key format.");
			int len = d[pos++];
			if (len > 0x80)
			{
				int n = len & 0x7f;
				len = 0;
				for (int i = 0; i < n; i++) len = (len << 8) | d[pos++];
			}
			return len;
		}

		private static byte[] ReadInt(byte[] d, ref int pos)
		{
			int len = ReadHeader(d, ref pos, 0x02);
			int start = pos;
			pos += len;
			while (len > 1 && d[start] == 0) { start++; len--; }
			return d.Skip(start).Take(len).ToArray();
		}
	}

	/// <summary>Shows an image for a text (dictionary lookup) in bindings.</summary>
	public class ImageDictConverter : IValueConverter
	{
		public IDictionary<string, ImageSource> Images { get; set; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> value != null && Images != null && Images.TryGetValue(value.ToString(), out var i) ? i : null;
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
	}

	// constant tables of the library
	public static class GlobalIDs
	{
		public const string DMSManagerConfigSection = "DMSManager";
		public const string DMSManagerNotificationPipeID = "DMSMasterService";
		public const string PlugIn_MapiImport = "MapiImport";
	}
	public static class IniConfigGlobalDefs { public const string Config_SaveAsMsg = "SaveAsMsg"; }
	public static class ClientConfig { public const string Key = "ClientConfig"; }
	public static class AppConfig { public const string VALUE = "Value", CONFIGTYPE = "ConfigType"; }
	public static class CommonStrings { public const string Internals_IOListSeparator = ";", Internals_ListSeparator = ", "; }
	public static class ClientStrings { public const string UISTATE_Search = "Search"; }
	public static class RegistryKeys
	{
		public const string TEMP_FILE_NAME_MAIL_ATTACHMENT_HTML_INVITE = "Invitation_";
		/// <summary>Parent id under which an upload becomes a new version (server convention).</summary>
		public const string VERSIONS_DEST_FOLDER_ID = "versions";
	}
	public static class ConfigConstants { public const string EmlEditor = ".eml", MsgEditor = ".msg"; }
	public static class CKPermission { public const string CkService_GetFavorites = "CkService_GetFavorites", CkService_SetFavorites = "CkService_SetFavorites"; }
	public static class DmsResources
	{
		public const string OutlookAction_Quickaccess = "Quick access: {0}";
		public const string Template_ChooseAction = "Choose action";
		public const string ConfigPasswordPolicies = "Password policies";
	}
	public static class LinkKeys { public const string ActionLinkKey = "ActionLink"; }
	public static class ActionLinkKeys { public const string CreateFolderACT = "CreateFolder"; }
	public static class DocumentActions { public static readonly KeyValuePair<string, string> SavePathCache = new KeyValuePair<string, string>("SavePathCache", null); }
	public enum HomeViewType { HomeView, IndexView, AnnotationView }
	public enum HomeViewTab { HomeViewTab, FileViewTab, IndexViewTab, AnnotationViewTab }
	public static class ConnectionItem { public const string SERVER_ID = "server"; }
	public static class FileClipData { public const string kFileSubfileIdent = "subfile"; }
	public static class FieldDataFlags { public const int None = 0; }
	public static class MetaDataViewModel { public const string serverDateFormat = "yyyy-MM-dd HH:mm:ss", serverCalendarDateFormat = "yyyy-MM-dd"; }
	public static class FileSystemLockFlag { public const LockFlags ModifyMetadata = (LockFlags)256; }
	public static class FileSystemLockFlags { public const LockFlags IsLinked = (LockFlags)512; }
	public static class DMSFileFolderLockFlags { public const LockFlags WebAppOpenedByLocal = (LockFlags)1024; }
	public static class FileLockFlags { public const LockFlags MayDelocked = (LockFlags)2048; }
	public static class LockInformation { public static class LockFlags { public const MelnoTec.DMS.Connection.Types.LockFlags LockedVersionable = MelnoTec.DMS.Connection.Types.LockFlags.LockedVersionable; } }
}

namespace MelnoTec.Common
{
	/// <summary>Message texts of the configuration dialog, by section and number.</summary>
	public static class DmsManagerConfigDialog
	{
		public enum Section { ConfigItem }

		private static readonly Dictionary<(Section, int), string> s_msgs = new Dictionary<(Section, int), string>
		{
			[(Section.ConfigItem, 1)] = "The configuration item '{0}' could not be locked: {1}",
			[(Section.ConfigItem, 2)] = "The action failed: {0}",
			[(Section.ConfigItem, 3)] = "The configuration item '{0}' is being edited by someone else: {1}",
			[(Section.ConfigItem, 4)] = "The lock of the configuration item '{0}' could not be released: {1}",
		};

		public static string GetMsg(Section section, int number, params object[] args)
			=> tr._(s_msgs.TryGetValue((section, number), out var m) ? m : "Error {0}: {1}", args.Length > 0 ? args : new object[] { number, string.Empty });
	}

	/// <summary>Folder filename-regex access in static form.</summary>
	public static class FolderInfoExtension
	{
		public static string GetFilenameRegex(FolderInfo folder) => folder?.GetFilenameRegex();
		public static void SetFilenameRegex(FolderInfo folder, string regex) => folder?.SetFilenameRegex(regex);
	}
}
