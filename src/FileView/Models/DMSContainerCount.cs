// Special values of an item's container count (BaseItem.NumContainers).
namespace TorroNix.FileView.Models
{
    internal enum DMSContainerCount : uint
    {
        None = 0
    }
}
