/*
 * Presents a filtered view of an IItemCollection through the FilteredCollection base, and adds
 * disposal that releases the view and can also dispose the source it was built on.
 */
using TorroNix.SystemItems;
using System;

namespace TorroNix.Collections
{
    internal class FilteredItemCollection<T> : FilteredCollection<T> , IItemCollection<T>
    {
        private IItemCollection<T> _parent;
        private bool _disposeParent;
        private bool _disposed = false;

        public FilteredItemCollection(IItemCollection<T> source, Func<T, bool> filter, bool disposeSource)
            : base(source, filter)
        {
            _parent = source;
            _disposeParent = disposeSource;
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    this.Release();
                    // The source is disposed only when the creator passed disposeSource true;
                    // otherwise only the reference is dropped and the source stays usable
                    // elsewhere.
                    if (_disposeParent)
                    {
                        _parent?.Dispose();
                    }
                    _parent = null;
                }
                this._disposed = true;
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
