/*
 * Adapts a parent window to the drag-and-drop view interface by only exposing the window;
 * selection and focus requests do nothing.
 */
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
	internal class ParentWindowDragDropView : IFileSystemDragDropView
	{
		public ParentWindowDragDropView(IParentWindow parent)
		{
			Window = parent;
		}
		public IParentWindow Window { get; }

		public void ClearSelection()
		{
			
		}

		public void Focus()
		{
			
		}

		public void SelectItem(BaseItem item)
		{
			
		}
	}
}
