namespace TorroNix
{
	using System;
	using System.Linq;

	using MelnoTec.DMS.Connection.Types;

	/// <summary>
	/// Builds string keys that identify group data, for a single item or for a whole array.
	/// </summary>
	internal static class GroupDataExt
	{
		public static string GetKey(this GroupData gd)
		{
			if (gd == null)
			{
				return string.Empty;
			}
			return gd.SubfileId + gd.SubfileVersion + "_" + ((int)gd.Flags).ToString();
		}

		public static string GetKey(this GroupData[] gd)
		{
			if (gd == null || gd.Length == 0)
			{
				return string.Empty;
			}
			// The element keys are sorted, so two arrays holding the same items in a different
			// order produce the same key.
			return string.Join(";", gd.Select((a) => a.GetKey()).OrderBy((a) => a).ToArray());
		}
	}
}
