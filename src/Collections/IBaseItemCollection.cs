// Item list of BaseItems returned by GetChildItems/GetChildren; the caller disposes it.
using TorroNix.SystemItems;

namespace TorroNix.Collections
{
    internal interface IBaseItemCollection : IItemCollection<BaseItem>
    {
    }
}
