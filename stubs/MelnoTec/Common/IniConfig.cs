// Stand-in for MelnoTec.Common.IniConfig and IniSettingsProvider (maker's ini file reader/writer and the settings provider built on it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelnoTec.Common
{
	/// <summary>An ini file: [section] lines with key=value entries; lines starting with ; or # are comments.</summary>
	public class IniConfig
	{
		public IniConfig(string filename)
		{
			Filename = filename;
			Load();
		}

		public string Filename { get; set; }

		public SectionCollection Sections { get; } = new SectionCollection();

		/// <summary>(Re)reads the file; a missing or unreadable file gives an empty configuration.</summary>
		public void Load()
		{
			string[] lines;
			try { lock (Sync) lines = ReadLines(); }
			catch (IOException ex) { Logging.WriteException(ex); lines = new string[0]; }
			catch (UnauthorizedAccessException ex) { Logging.WriteException(ex); lines = new string[0]; }
			Parse(lines);
		}

		private string[] ReadLines() => string.IsNullOrEmpty(Filename) || !File.Exists(Filename) ? new string[0] : File.ReadAllLines(Filename, Encoding.UTF8);

		private void Parse(string[] lines)
		{
			Sections.Clear();
			ConfigSection cur = null;
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == ';' || line[0] == '#')
					continue;
				if (line[0] == '[' && line.EndsWith("]"))
				{
					cur = Sections[line.Substring(1, line.Length - 2).Trim()];
					continue;
				}
				int eq = line.IndexOf('=');
				if (cur == null)
					cur = Sections[string.Empty];
				string key = (eq < 0 ? line : line.Substring(0, eq)).Trim();
				cur[key].Value = eq < 0 ? string.Empty : Unescape(line.Substring(eq + 1).Trim());
			}
			m_read = Entries();
		}

		/// <summary>The entries as read last, keyed "section\nkey", so that Save can tell what this copy changed since.</summary>
		private Dictionary<string, string> m_read;

		private Dictionary<string, string> Entries() => Sections.SelectMany(s => s.Select(v => new KeyValuePair<string, string>(s.Name + "\n" + v.Name, v.Value))).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

		/// <summary>One lock per file (full path), held by Load over reading and by Save over re-read, merge and write.</summary>
		private static readonly Dictionary<string, object> s_locks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		private object Sync
		{
			get
			{
				string key = string.IsNullOrEmpty(Filename) ? string.Empty : Path.GetFullPath(Filename);
				lock (s_locks)
				{
					if (!s_locks.TryGetValue(key, out var sync)) s_locks[key] = sync = new object();
					return sync;
				}
			}
		}

		/// <summary>Writes the file (creating its folder) as it is now on disk with what this copy added, changed or removed since it was read, so that what another copy wrote meanwhile is kept; afterwards this copy holds the written content (after a failed write its changes are still changes for the next save). A file that can't be re-read fails the save (this copy unchanged).</summary>
		public void Save()
		{
			lock (Sync) Merge();
		}

		private void Merge()
		{
			Dictionary<string, string> read = m_read, mine = Entries();
			Parse(ReadLines());
			foreach (var k in read.Keys.Where(k => !mine.ContainsKey(k)).Select(k => k.Split('\n')))
			{
				Sections[k[0]].Remove(k[1]);
				if (Sections[k[0]].Count == 0)
					Sections.Remove(k[0]);
			}
			foreach (var p in mine.Where(p => !read.TryGetValue(p.Key, out var old) || old != p.Value))
				Sections[p.Key.Split('\n')[0]][p.Key.Split('\n')[1]].Value = p.Value;
			var sb = new StringBuilder();
			foreach (var s in Sections)
			{
				if (s.Name.Length > 0 || sb.Length > 0)
					sb.Append('[').Append(s.Name).Append(']').AppendLine();
				foreach (var v in s)
					sb.Append(v.Name).Append('=').Append(Escape(v.Value)).AppendLine();
				sb.AppendLine();
			}
			string dir = Path.GetDirectoryName(Path.GetFullPath(Filename));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Filename, sb.ToString(), Encoding.UTF8);
			m_read = Entries();
		}

		private static string Escape(string v) => (v ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

		private static string Unescape(string v)
		{
			if (v.IndexOf('\\') < 0) return v;
			var sb = new StringBuilder(v.Length);
			for (int i = 0; i < v.Length; i++)
			{
				char c = v[i];
				if (c == '\\' && i + 1 < v.Length)
				{
					char n = v[++i];
					sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
				}
				else sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>The sections of the file in file order; the indexer creates a missing section.</summary>
		public class SectionCollection : IEnumerable<ConfigSection>
		{
			private readonly List<ConfigSection> m_list = new List<ConfigSection>();

			public int Count => m_list.Count;

			public bool HasSection(string name) => Find(name) != null;

			private ConfigSection Find(string name) => m_list.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

			public ConfigSection this[string name]
			{
				get
				{
					var s = Find(name);
					if (s == null)
						m_list.Add(s = new ConfigSection(name));
					return s;
				}
			}

			public void Add(string name, ConfigSection section)
			{
				Remove(name);
				m_list.Add(section);
			}

			public bool Remove(string name)
			{
				var s = Find(name);
				return s != null && m_list.Remove(s);
			}

			public void Clear() => m_list.Clear();

			public IEnumerator<ConfigSection> GetEnumerator() => m_list.ToList().GetEnumerator();
			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		/// <summary>One [section]; the indexer creates a missing value.</summary>
		public class ConfigSection : IEnumerable<ConfigValue>
		{
			private readonly List<ConfigValue> m_values = new List<ConfigValue>();

			public ConfigSection(string name) { Name = name ?? string.Empty; }

			public string Name { get; }

			public int Count => m_values.Count;

			private ConfigValue Find(string name) => m_values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

			public bool HasValue(string name) => Find(name) != null;

			public ConfigValue this[string name]
			{
				get
				{
					var v = Find(name);
					if (v == null)
						m_values.Add(v = new ConfigValue(name));
					return v;
				}
			}

			public void Add(string name, ConfigValue value)
			{
				Remove(name);
				m_values.Add(value);
			}

			public bool Remove(string name)
			{
				var v = Find(name);
				return v != null && m_values.Remove(v);
			}

			public IEnumerator<ConfigValue> GetEnumerator() => m_values.ToList().GetEnumerator();
			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		/// <summary>One key=value entry.</summary>
		public class ConfigValue
		{
			public ConfigValue(string name) { Name = name ?? string.Empty; Value = string.Empty; }
			public ConfigValue(string name, string value) { Name = name ?? string.Empty; Value = value ?? string.Empty; }

			public string Name { get; }
			public string Value { get; set; }

			/// <summary>The value converted to T (invariant culture; default(T) when empty).</summary>
			public T GetValue<T>()
			{
				if (string.IsNullOrEmpty(Value)) return default(T);
				var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (t == typeof(bool)) return (T)(object)Value.ToBool();
				return (T)TypeDescriptor.GetConverter(t).ConvertFromInvariantString(Value);
			}

			public void SetValue<T>(T value) => Value = value == null ? string.Empty : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);

			public override string ToString() => Value;
		}
	}

	/// <summary>Settings provider keeping application settings in an ini file (section = settings class).</summary>
	public class IniSettingsProvider : SettingsProvider
	{
		private string m_appName;

		public override string ApplicationName
		{
			get => m_appName ?? UtilityFunctions.ApplicationProduct;
			set => m_appName = value;
		}

		public override void Initialize(string name, NameValueCollection config) => base.Initialize(string.IsNullOrEmpty(name) ? GetType().Name : name, config);

		/// <summary>Full name of the settings file.</summary>
		public virtual string GetSettingsPath(bool user, bool roaming)
		{
			var folder = user ? (roaming ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData) : Environment.SpecialFolder.CommonApplicationData;
			return Path.Combine(Environment.GetFolderPath(folder), UtilityFunctions.ApplicationCompany, ApplicationName, "User.settings.ini");
		}

		private static string Section(SettingsContext context) => context?["GroupName"] as string ?? "Settings";

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
		{
			var ini = new IniConfig(GetSettingsPath(true, true));
			var sec = ini.Sections.HasSection(Section(context)) ? ini.Sections[Section(context)] : null;
			var result = new SettingsPropertyValueCollection();
			foreach (SettingsProperty p in collection)
			{
				var v = new SettingsPropertyValue(p) { IsDirty = false };
				if (sec != null && sec.HasValue(p.Name))
				{
					v.SerializedValue = sec[p.Name].Value;
					v.Deserialized = false;
				}
				result.Add(v);
			}
			return result;
		}

		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
		{
			var ini = new IniConfig(GetSettingsPath(true, true));
			var sec = ini.Sections[Section(context)];
			foreach (SettingsPropertyValue v in collection)
				sec[v.Name].Value = v.SerializedValue as string ?? System.Convert.ToString(v.SerializedValue, CultureInfo.InvariantCulture) ?? string.Empty;
			ini.Save();
		}
	}
}
