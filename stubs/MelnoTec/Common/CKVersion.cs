// Stand-in for MelnoTec.Common.CKVersion (maker's four-part document version number): parsing, comparison, formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelnoTec.Common
{
	public class CKVersion : IComparable<CKVersion>, IComparable, IEquatable<CKVersion>
	{
		/// <summary>Field indexes for <see cref="ToString(int,int)"/>.</summary>
		public static class Level
		{
			public const int Major = 0, Minor = 1, Patch = 2, Build = 3;
		}

		public uint Major { get; set; }
		public uint Minor { get; set; }
		public uint Patch { get; set; }
		public uint Build { get; set; }

		public static CKVersion Zero => new CKVersion();

		public CKVersion() { }

		public CKVersion(uint major, uint minor, uint patch, uint build) { Major = major; Minor = minor; Patch = patch; Build = build; }

		public CKVersion(CKVersion other) : this(other?.Major ?? 0, other?.Minor ?? 0, other?.Patch ?? 0, other?.Build ?? 0) { }

		/// <summary>Parses "1", "1.2", "1.2.3" or "1.2.3.4" (missing or unreadable parts count as 0).</summary>
		public CKVersion(string version)
		{
			if (string.IsNullOrWhiteSpace(version))
				return;
			var parts = version.Trim().Split('.');
			uint[] v = new uint[4];
			for (int i = 0; i < parts.Length && i < 4; i++)
				uint.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]);
			Major = v[0]; Minor = v[1]; Patch = v[2]; Build = v[3];
		}

		public bool IsZero => Major == 0 && Minor == 0 && Patch == 0 && Build == 0;

		/// <summary>True if this version is higher than <paramref name="other"/>.</summary>
		public bool IsHigher(CKVersion other) => CompareTo(other) > 0;

		private uint[] Fields => new[] { Major, Minor, Patch, Build };

		public int CompareTo(CKVersion other)
		{
			if (other is null) return 1;
			uint[] a = Fields, b = other.Fields;
			for (int i = 0; i < 4; i++)
				if (a[i] != b[i]) return a[i].CompareTo(b[i]);
			return 0;
		}

		public int CompareTo(object obj) => obj is CKVersion v ? CompareTo(v) : obj is string s ? CompareTo(new CKVersion(s)) : 1;
		public bool Equals(CKVersion other) => !(other is null) && CompareTo(other) == 0;
		public override bool Equals(object obj) => Equals(obj as CKVersion);
		public override int GetHashCode() => (int)(Major * 1000003 ^ Minor * 10007 ^ Patch * 101 ^ Build);

		public static bool operator ==(CKVersion a, CKVersion b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(CKVersion a, CKVersion b) => !(a == b);
		public static bool operator <(CKVersion a, CKVersion b) => Comparer<CKVersion>.Default.Compare(a, b) < 0;
		public static bool operator >(CKVersion a, CKVersion b) => Comparer<CKVersion>.Default.Compare(a, b) > 0;
		public static bool operator <=(CKVersion a, CKVersion b) => !(a > b);
		public static bool operator >=(CKVersion a, CKVersion b) => !(a < b);

		public override string ToString() => ToString(4);

		/// <summary>The first <paramref name="fields"/> parts (1..4).</summary>
		public string ToString(int fields) => ToString(Math.Max(1, Math.Min(4, fields)) - 1, fields);

		/// <summary>At most <paramref name="what"/> parts; trailing zero parts are left out down to the part <paramref name="channel"/> (see <see cref="Level"/>).</summary>
		public string ToString(int channel, int what)
		{
			int minLevel = channel, maxFields = what;
			uint[] f = Fields;
			int n = Math.Max(1, Math.Min(4, maxFields));
			int min = Math.Max(1, Math.Min(n, minLevel + 1));
			while (n > min && f[n - 1] == 0) n--;
			var sb = new StringBuilder();
			for (int i = 0; i < n; i++)
			{
				if (i > 0) sb.Append('.');
				sb.Append(f[i].ToString(CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		public static string ToString(string version, int fields) => new CKVersion(version).ToString(fields);
		public static string ToString(string version, int minLevel, int maxFields) => new CKVersion(version).ToString(minLevel, maxFields);

		/// <summary>Orders version strings (or CKVersions) from low to high.</summary>
		public class AscendingComparer : IComparer<string>, IComparer<CKVersion>
		{
			public int Compare(string x, string y) => new CKVersion(x).CompareTo(new CKVersion(y));
			public int Compare(CKVersion x, CKVersion y) => Comparer<CKVersion>.Default.Compare(x, y);
		}
	}
}
