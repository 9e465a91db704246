/*
 * A live filtered view of BaseItem sources that keeps items matching any of the given types, or
 * every item when the type array is null; disposing queues the stored sort-order callback on the
 * thread pool and unhooks from the source.
 */
using TorroNix.SystemItems;
using System;
using System.Linq;
using System.Threading;

namespace TorroNix.Collections;

internal class ChildItemCollection : FilteredCollection<BaseItem>, IBaseItemCollection
{
    Action? StoreSortOrder;

    public ChildItemCollection(System.Collections.Generic.IEnumerable<BaseItem> source, Type[]? types, Action? storeSortOrder) : base(source, a => IsChildItemType(types, a)) => StoreSortOrder = storeSortOrder;

    static bool IsChildItemType(Type[]? filter, BaseItem item) => filter == null || filter.Any(a => a.IsInstanceOfType(item));

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) DisposeUnmanagedResources();
    }

    public void Dispose() => Dispose(true);

    void DisposeUnmanagedResources()
    {
        if (StoreSortOrder != null)
        {
            // Clearing the field before queuing means a second Dispose finds it null and does not
            // queue the callback again.
            Action ss = StoreSortOrder;
            StoreSortOrder = null;
            ThreadPool.QueueUserWorkItem(_ => ss());
        }
        Release();
    }
}
