/*
 * Exposes the folder view through a DevExpress service by forwarding each call to the attached
 * FSFolderView. When no view is attached, calls do nothing and the bool methods return false. Its
 * view property is private, and it offers TrySelectItem where the file view service offers grid
 * update batching.
 */
using TorroNix.FileView.Views;
using TorroNix.SystemItems;
using DevExpress.Mvvm.UI;

namespace TorroNix.FileView
{
    class FolderViewService : ServiceBase, IFolderViewService
    {
        public FolderViewService()
        {
        }

        FSFolderView View
        {
            get
            {                
                return AssociatedObject as FSFolderView;
            }
        }

        public void ClearSelection()
        {
            View?.ClearSelection();
        }

        public bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out System.Collections.Generic.List<BaseItem> files)
        {
            folder = null;
            files = null;
            return View?.GetSelectedItem(sender, ignoreNoFocus, out folder, out files) ?? false;
        }

        public void RenameSelectedElement(BaseItem item)
        {
            View?.RenameSelectedElement(item);
        }

        public bool TrySelectItem(BaseItem item)
        {
            return View?.TrySelectItem(item) ?? false;
        }
    }
}
