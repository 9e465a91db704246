// Read-only, observable and disposable item list shared by the own collection classes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace TorroNix.Collections
{
    internal interface IItemCollection<T> : IReadOnlyList<T>, INotifyCollectionChanged, IDisposable
    {
    }
}
