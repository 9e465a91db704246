/*
 * An observable list of BaseItem whose constructors seed it from an existing list or sequence;
 * disposing only sets a private flag once, leaving the items and any event subscribers untouched.
 */
using TorroNix.SystemItems;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorroNix.Collections;

internal class BaseItemCollection : ObservableCollection<BaseItem>, IBaseItemCollection
{
    bool disposed;

    public BaseItemCollection() : base() { }
    public BaseItemCollection(List<BaseItem> list) : base(list) { }
    public BaseItemCollection(IEnumerable<BaseItem> collection) : base(collection) { }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed) disposed = true;
    }

    public void Dispose() => Dispose(true);
}
