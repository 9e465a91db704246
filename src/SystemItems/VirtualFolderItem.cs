/*
 * Abstract base item that passes its connection and id straight to BaseItem.
 */
namespace TorroNix.SystemItems
{
    internal abstract class VirtualFolderItem : BaseItem
    {
        public VirtualFolderItem(SystemConnection conn, string id) : base(conn, id)
        {
        }
    }
}
