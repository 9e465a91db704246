/*
 * Exposes the file grid view through a DevExpress service. Each member forwards to the FSFileView
 * the service is attached to. When no such view is attached, calls do nothing and GetSelectedItem
 * returns false. BeginDataUpdate and EndDataUpdate wrap the grid's batch update and go in pairs.
 */
using TorroNix.FileView.Views;
using TorroNix.SystemItems;
using DevExpress.Mvvm.UI;

namespace TorroNix.FileView
{
    class FileViewService : ServiceBase, IFileViewService
    {
        public FileViewService()
        {
        }

        public FSFileView View
        {
            get
            {                
                return AssociatedObject as FSFileView;
            }
        }

        public void ClearSelection()
        {
            View?.ClearSelection();
        }

        public bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out System.Collections.Generic.List<BaseItem> files)
        {
            // The out values are set to null first so they are defined even when no view is
            // attached and the forwarded call is skipped.
            folder = null;
            files = null;
            return View?.GetSelectedItem(sender, ignoreNoFocus, out folder, out files) ?? false;
        }

        public void RenameSelectedElement(BaseItem item)
        {
            View?.RenameSelectedElement(item);
        }

        public void BeginDataUpdate()
        {
            View?.grid.BeginDataUpdate();
        }

        public void EndDataUpdate()
        {
            View?.grid.EndDataUpdate();
        }
    }
}
