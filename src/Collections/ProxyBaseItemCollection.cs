/*
 * Specializes ProxyCollection to produce BaseItem values from any observable source type, so the
 * mirror can serve as an IBaseItemCollection.
 */
using TorroNix.SystemItems;
using System;
using System.Collections.ObjectModel;

namespace TorroNix.Collections
{
    internal class ProxyBaseItemCollection<Source> : ProxyCollection<BaseItem, Source>, IBaseItemCollection 
    {
        public ProxyBaseItemCollection(ObservableCollection<Source> wrappedCollection, Func<Source, BaseItem> transform) : base(wrappedCollection, transform)
        {
        }
    }
}
