// Stand-in for MelnoTec.DMS.Client.HomeView (the maker's home view resources): icon names in the program's icon notation.
namespace MelnoTec.DMS.Client.HomeView
{
	public static class DmsImage
	{
		public const string Icon_16x16_home = "fas-home";
	}
}
