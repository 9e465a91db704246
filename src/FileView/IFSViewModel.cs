// View model of a file or folder view: the item source for its grid/tree (IFSModel) and the view its actions work on (IFileSystemView).
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.FileView.Models;

namespace TorroNix.FileView
{
    internal interface IFSViewModel : IFSModel, IFileSystemView
    {
        new IParentWindow Window { get; }
    }
}
