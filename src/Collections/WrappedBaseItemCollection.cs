/*
 * Specializes WrappedItemCollection for BaseItem lists, with an optional release action run on
 * disposal, so it can serve as an IBaseItemCollection.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TorroNix.Collections
{
    internal class WrappedBaseItemCollection : WrappedItemCollection<SystemItems.BaseItem>, IBaseItemCollection
    {
        public WrappedBaseItemCollection(IList<SystemItems.BaseItem> source, Action releaseFunc = null) : base(source, releaseFunc)
        {

        }
    }
}
