/*
 * DevExpress MVVM service that lets view models drive the associated FSView by forwarding each
 * call to it. When the service is not attached to an FSView, the actions do nothing, TryGotoFolder
 * returns false and GotoPath returns a completed task holding a null item.
 */
using System.Threading.Tasks;
using TorroNix.FileView.Views;
using DevExpress.Mvvm.UI;
using TorroNix.SystemItems;

namespace TorroNix.FileView
{
    internal class FileSystemViewService : ServiceBase, IFileSystemViewService
    {
        public FileSystemViewService()
        {
        }

        /// <summary>
        /// Null before the service is attached, and also when it is attached to anything other than
        /// an FSView.
        /// </summary>
        private FSView View => AssociatedObject as FSView;

        public void Reload()
        {
            View?.Reload();
        }

        public void LoadFailed(BaseItem item)
        {
            View?.LoadFailed(item);
        }

        public void ExpandNode(BaseItem item)
        {
            View?.ExpandNode(item);
        }

        public bool TryGotoFolder(BaseItem item)
        {
            return View?.TryGotoFolder(item) ?? false;
        }

        public Task<BaseItem> GotoPath(GotoPath p)
        {
            return View?.GotoPath(p) ?? Task.FromResult((BaseItem)null);
        }
    }
}
