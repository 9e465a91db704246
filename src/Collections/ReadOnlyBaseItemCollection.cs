/*
 * Fixed snapshot of BaseItem values, copied into a list at construction. Its CollectionChanged
 * accepts and ignores handlers because the contents never change, and Dispose only marks the
 * collection as disposed.
 */
using TorroNix.SystemItems;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace TorroNix.Collections
{
    internal class ReadOnlyBaseItemCollection : ReadOnlyCollection<BaseItem>, IBaseItemCollection
    {
        private bool _disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }

        public void Dispose() => this.Dispose(true);
        /// <summary>
        /// Both accessors discard the handler, so nothing is ever raised.
        /// </summary>
        public new event NotifyCollectionChangedEventHandler CollectionChanged { add { } remove { } }

        public ReadOnlyBaseItemCollection(IEnumerable<BaseItem> src) : base(src.ToList()) { }
    }
}
