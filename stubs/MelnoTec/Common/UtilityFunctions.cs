// Stand-in for MelnoTec.Common.UtilityFunctions, LocalizedStrings, CommonConstants (maker's general helper functions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MelnoTec.Common
{
	public static class UtilityFunctions
	{
		private static readonly Assembly s_app = typeof(UtilityFunctions).Assembly;

		private static T Attr<T>() where T : Attribute => s_app.GetCustomAttribute<T>();

		public static string ApplicationVersion => Attr<AssemblyFileVersionAttribute>()?.Version ?? s_app.GetName().Version.ToString();
		public static string ApplicationCompany => NonEmpty(Attr<AssemblyCompanyAttribute>()?.Company, "MelnoTec");
		public static string ApplicationProduct => NonEmpty(Attr<AssemblyProductAttribute>()?.Product, s_app.GetName().Name);
		public static string ApplicationCopyright => Attr<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

		private static string NonEmpty(string s, string def) => string.IsNullOrWhiteSpace(s) ? def : s;

		/// <summary>Joins a folder and a file name (the name's leading separators are ignored).</summary>
		public static string PathFileCombine(string path, string file)
		{
			if (string.IsNullOrEmpty(path)) return file ?? string.Empty;
			if (string.IsNullOrEmpty(file)) return path;
			return path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + file.TrimStart('\\', '/');
		}

		public static string PathCombine(string path1, string path2) => PathFileCombine(path1, path2);

		/// <summary>Equality of two strings where null and empty count as equal.</summary>
		public static bool NullEmptyEquals(string a, string b) => string.IsNullOrEmpty(a) ? string.IsNullOrEmpty(b) : a == b;

		/// <summary>Null and empty sequences are equal; otherwise the elements must be equal in order.</summary>
		public static bool NullEmptyEquals<T>(IEnumerable<T> a, IEnumerable<T> b) => (a == null || !a.Any()) ? (b == null || !b.Any()) : b != null && a.SequenceEqual(b);

		public static bool ToBool(this string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return false;
			value = value.Trim();
			if (bool.TryParse(value, out bool b)) return b;
			if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l != 0;
			return new[] { "yes", "y", "on", "ja", "j" }.Contains(value.ToLowerInvariant());
		}

		private static readonly char[] s_invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();
		private static readonly string[] s_reserved = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9", "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };

		/// <summary>True if the name can be used as a Windows file or folder name.</summary>
		public static bool ValidFileSystemName(string name)
		{
			if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(s_invalid) >= 0 || name.EndsWith(".") || name.EndsWith(" "))
				return false;
			return !s_reserved.Contains(Path.GetFileNameWithoutExtension(name).ToUpperInvariant());
		}

		/// <summary>Replaces what a Windows file name can't hold by '_'.</summary>
		public static string CreateValidFileSystemName(string name)
		{
			if (string.IsNullOrEmpty(name)) return "_";
			var sb = new StringBuilder(name.Length);
			foreach (char c in name) sb.Append(Array.IndexOf(s_invalid, c) >= 0 ? '_' : c);
			string r = sb.ToString().TrimEnd('.', ' ');
			if (r.Length == 0) r = "_";
			if (s_reserved.Contains(Path.GetFileNameWithoutExtension(r).ToUpperInvariant())) r = "_" + r;
			return r;
		}

		/// <summary>File name made from user text (server name, hash ...).</summary>
		public static string SaveUserFilename(string name) => CreateValidFileSystemName(name);

		public static string FormatSize(ulong size)
		{
			string[] units = { "Bytes", "KB", "MB", "GB", "TB", "PB" };
			if (size < 1024) return size.ToString(CultureInfo.CurrentCulture) + " " + units[0];
			double v = size;
			int u = 0;
			while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
			return v.ToString(v < 10 ? "0.##" : v < 100 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + units[u];
		}

		public static string ToHexString(byte[] data)
		{
			if (data == null) return string.Empty;
			var sb = new StringBuilder(data.Length * 2);
			foreach (byte b in data) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		public static byte[] FromHexString(this string hex)
		{
			if (string.IsNullOrEmpty(hex)) return new byte[0];
			if (hex.Length % 2 != 0) throw new FormatException("Invalid hex string length.");
			var r = new byte[hex.Length / 2];
			for (int i = 0; i < r.Length; i++)
				r[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return r;
		}

		public static string Base64ToUrlBase64(string b64) => b64?.TrimEnd('=').Replace('+', '-').Replace('/', '_');

		public static string UrlBase64ToBase64(string s)
		{
			if (s == null) return null;
			s = s.Replace('-', '+').Replace('_', '/');
			return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
		}

		/// <summary>Shortens a path to at most maxLength chars by replacing its middle folders with "...".</summary>
		public static string TruncatePath(string path, int maxLength)
		{
			if (path == null || path.Length <= maxLength) return path;
			const string dots = "...";
			int sep = path.LastIndexOfAny(new[] { '\\', '/' });
			string tail = sep >= 0 ? path.Substring(sep) : path;
			int head = maxLength - dots.Length - tail.Length;
			if (head <= 0)
				return dots + path.Substring(path.Length - Math.Max(0, maxLength - dots.Length));
			return path.Substring(0, head) + dots + tail;
		}
	}

	public static class LocalizedStrings
	{
		public static string InvalidParameters => tr._("Invalid parameters");
		public static string InvalidLoginParameters => tr._("Invalid login parameters");
	}

	public static class CommonConstants
	{
		/// <summary>Id of the server's temporary upload folder.</summary>
		public const string TempUploadDir = "tmpupload";
		public const string FileSysErrorExtension = ".fserr";
	}
}
