/*
 * Exposes an IList<T> as an IItemCollection without copying it: the indexer, Count and enumeration
 * read the list directly. When the list raises CollectionChanged, the event is forwarded to this
 * object's own subscribers with this as the sender. Dispose detaches from the list, drops it and
 * runs the optional release action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;


namespace TorroNix.Collections
{
    internal class WrappedItemCollection<T> : IItemCollection<T>
    {
        private bool _disposed = false;
        private Action _releaseFunc;
        private IList<T> _source;
        /// <summary>
        /// Handlers added through the explicit CollectionChanged; a handler added twice is called
        /// twice, and each remove drops one occurrence.
        /// </summary>
        private List<NotifyCollectionChangedEventHandler> _subscribers = new List<NotifyCollectionChangedEventHandler>();
        private object _accessLock = new object();

        public WrappedItemCollection(IList<T> source, Action releaseFunc)
        {
            _releaseFunc = releaseFunc;
            _source = source;
            // A plain list raises nothing, so subscribers of this wrapper then never hear of
            // changes.
            if (source is INotifyCollectionChanged incc)
                incc.CollectionChanged += ForwardCollectionChanged;
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (_source is INotifyCollectionChanged incc)
                        incc.CollectionChanged -= ForwardCollectionChanged;
                    _source = null;
                    // The action is cleared before it runs, so it executes at most once even if it
                    // triggers another Dispose; a null action is skipped.
                    var action = _releaseFunc;
                    _releaseFunc = null;
                    action?.Invoke();
                }
                this._disposed = true;
            }
        }

        public void Dispose() => this.Dispose(true);
        public T this[int index] => _source[index];
        public int Count => _source.Count;

        public IEnumerator<T> GetEnumerator()
        {
            return _source.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => _source.GetEnumerator();
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
        {
            add
            {
                lock (_accessLock)
                {
                    _subscribers.Add(value);
                }
            }

            remove
            {
                lock (_accessLock)
                {
                    if (_subscribers.Contains(value))
                    {
                        _subscribers.Remove(value);
                    }
                }
            }
        }

        private void ForwardCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (_accessLock)
            {
                // Handlers run inside the lock over a copy of the list, so a handler may subscribe
                // or unsubscribe during the loop.
                foreach (var handler in this._subscribers.ToList())
                {
                    handler(this, e);
                }
            }
        }
    }
}
