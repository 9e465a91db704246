// Stand-in for the hidden-string tables at, al, WD, ID, Strings.AutoLoc_da (the code hides these strings): decodes nothing, hands the key back as text.
using System.Globalization;

public static class at
{
	public static string Get(string key) => key;
}

namespace MelnoTec.Common
{
	public static class al
	{
		public static string atn(int key) => key.ToString(CultureInfo.InvariantCulture);
	}
}

namespace MelnoTec.Common.Strings
{
	public static class AutoLoc_da
	{
		public static string _(string key) => key;
	}
}

namespace MelnoTec
{
	public static class ID
	{
		public static string Get(int key) => key.ToString(CultureInfo.InvariantCulture);
	}

	public static class WD
	{
		public static readonly Table Resources = new Table();

		public sealed class Table
		{
			public string Get(int key) => key.ToString(CultureInfo.InvariantCulture);
		}
	}
}
