/*
 * Fixes the item type of FilteredItemCollection to BaseItem, passing source, filter and dispose
 * flag through unchanged.
 */
using TorroNix.SystemItems;
using System;

namespace TorroNix.Collections;

internal class FilteredBaseItemCollection : FilteredItemCollection<BaseItem>, IBaseItemCollection
{
    public FilteredBaseItemCollection(IBaseItemCollection source, Func<BaseItem, bool> filter, bool disposeSource) : base(source, filter, disposeSource) { }
}
