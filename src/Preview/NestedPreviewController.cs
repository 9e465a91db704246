/*
 * A preview controller for nested use that adds a HideFallbackBorder flag, stored through the base
 * class's GetValue and SetValue under a fixed key.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Preview
{
	internal class NestedPreviewController : PreviewController, INestedPreviewController
	{
		public NestedPreviewController(IParentWindow pwin)
			: base(pwin)
		{
		}
		public bool HideFallbackBorder
		{
			get { return GetValue<bool>("NestedPreviewController_HideFallbackBorder"); }
			set { SetValue(value, "NestedPreviewController_HideFallbackBorder"); }
		}
	}
}
