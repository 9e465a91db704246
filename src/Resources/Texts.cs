// TorroNix.Resources: the text and window-id resource classes the code reads (Texts, WindowID).
namespace TorroNix.Resources
{
	using MelnoTec.Common;

	/// <summary>Short display text pieces joined into item names.</summary>
	internal static class Texts
	{
		/// <summary>Opens the user part of a server item name: "Server (as user)".</summary>
		public static string ServerItem_As => " (" + tr._("as") + " ";

		public static string ServerItem_RBrace => ")";

		public static string FA_LRound => " (";

		public static string FA_RRound => ")";
	}

	/// <summary>Ids of the program's own window types (AppWindow id, restore id of favourites).</summary>
	internal static class WindowID
	{
		public const string FileView = "FileView";
	}
}
