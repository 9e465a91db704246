/*
 * Keeps a read-only, transformed mirror of an ObservableCollection<Source>. Each source item is
 * passed through the transform into a local ObservableCollection<T>, and source change events are
 * replayed onto that list under a lock registered with WPF for cross-thread binding. Changes to
 * the local list are then raised again to this object's own CollectionChanged subscribers, with
 * this as the sender. The indexer, Count, enumeration and lookups read the local list, and every
 * mutating IList member throws. Dispose stops following the source but leaves the last mirrored
 * items readable.
 */
using TorroNix.SystemItems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;

namespace TorroNix.Collections
{
    public class ProxyCollection<T, Source> : INotifyCollectionChanged, IList, ICollection, IEnumerable, IReadOnlyList<T>, IReadOnlyCollection<T>, IEnumerable<T>, IDisposable
    {
        private bool _disposed = false;
        private object _accessLock = new object();
        /// <summary>
        /// Handlers added through CollectionChanged, guarded by _accessLock; a handler added twice
        /// is called twice, and each remove drops one occurrence.
        /// </summary>
        private List<NotifyCollectionChangedEventHandler> _subscribers = new List<NotifyCollectionChangedEventHandler>();
        private ObservableCollection<T> _localItemList;
        private ObservableCollection<Source> _wrappedItems;
        private Func<Source, T> _transform;
        /// <summary>
        /// Registered with WPF in the constructor and held by PerformCollectionChange, so bindings
        /// reading this collection and the replay of source changes go through the same lock.
        /// </summary>
        private object _collectionChangeLock = new object();

        public ProxyCollection(ObservableCollection<Source> wrappedCollection, Func<Source, T> transform)
        {
            _wrappedItems = wrappedCollection;
            _transform = transform;
            _wrappedItems.CollectionChanged += PerformCollectionChange;

            // The local list is filled before its own handler is attached, so the initial items
            // raise no events to subscribers.
            _localItemList = new ObservableCollection<T>(_wrappedItems.Select(_transform));
            _localItemList.CollectionChanged += (s, e) =>
            {
                lock(_accessLock)
                {
                    // Handlers run under _accessLock over an array copy, so a handler may
                    // unsubscribe itself during the loop without breaking the enumeration.
                    foreach (var handler in this._subscribers.ToArray())
                    {
                        handler(this, e);
                    }
                }
            };

            BindingOperations.EnableCollectionSynchronization(this, _collectionChangeLock);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (_wrappedItems == null)
                        return;
                    // Once detached, the source no longer calls PerformCollectionChange, and the
                    // local list keeps its last contents.
                    this._wrappedItems.CollectionChanged -= new NotifyCollectionChangedEventHandler(this.PerformCollectionChange);
                    _wrappedItems = null;
                }
                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void PerformCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This is the same lock WPF takes when it reads this collection, so a binding does not
            // read the local list while a change is being replayed.
            lock (_collectionChangeLock)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Only single-item changes are applied in place; the local list matches
                        // the source index for index, so source indices address it directly.
                        if (e.NewItems != null && e.NewItems.Count == 1)
                        {
                            _localItemList.Insert(e.NewStartingIndex, _transform((Source)e.NewItems[0]));
                            return;
                        }

                        break;
                    case NotifyCollectionChangedAction.Remove:
                        if (e.OldItems != null && e.OldItems.Count == 1)
                        {
                            _localItemList.RemoveAt(e.OldStartingIndex);
                            return;
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        // A replace is applied in place only when it swaps one item at one index,
                        // and the transform is run again only for the new item.
                        if (e.NewItems != null && e.NewItems.Count == 1
                            && e.OldItems != null && e.OldItems.Count == 1
                            && e.OldStartingIndex == e.NewStartingIndex)
                        {
                            _localItemList[e.OldStartingIndex] = _transform((Source)e.NewItems[0]);
                            return;
                        }
                        break;
                    case NotifyCollectionChangedAction.Move:
                        if (e.NewItems != null && e.NewItems.Count == 1
                            && e.OldItems != null && e.OldItems.Count == 1)
                        {
                            _localItemList.Move(e.OldStartingIndex, e.NewStartingIndex);
                            return;
                        }
                        break;
                }
                // Reset, multi-item changes and any other case fall through to here. The list is
                // cleared, raising one Reset, and rebuilt by running the transform again on every
                // source item, raising one Add each; for example, a source of 3 items after a
                // Reset yields 1 Reset and 3 Add events.
                _localItemList.Clear();
                // ToArray takes a snapshot of the source before the loop.
                foreach (var x in _wrappedItems.ToArray())
                {
                    _localItemList.Add(_transform(x));
                }
            }
        }

        /******************************************************************/
        /*     Method & Properties for IReadOnlyList<T> Interface         */
        /******************************************************************/

        public T this[int index] => _localItemList[index];

        public int Count => _localItemList.Count;

        public IEnumerator<T> GetEnumerator()
        {
            return _localItemList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => _localItemList.GetEnumerator();


        /******************************************************************/
        /*     Method & Properties for IList Interface         */
        /******************************************************************/
        public int Add(object value)
        {
            throw new InvalidOperationException();
        }

        public void Clear()
        {
            throw new InvalidOperationException();
        }

        public bool Contains(T value)
        {
            return this._localItemList.Contains(value);
        }

        bool IList.Contains(object value)
        {
            return ((IList)(_localItemList)).Contains(value);
        }

        public int IndexOf(T value)
        {
            return _localItemList.IndexOf(value);
        }

        int IList.IndexOf(object value)
        {
            return ((IList)(_localItemList)).IndexOf(value);
        }


        object IList.this[int index]
        {
            get => _localItemList[index];
            set => throw new InvalidOperationException();
        }

        public void Insert(int index, object value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// False because the count changes whenever the source changes, even though callers cannot
        /// change it.
        /// </summary>
        public bool IsFixedSize => false;

        /// <summary>
        /// True because every mutating member (Add, Clear, Insert, Remove, RemoveAt and the indexer
        /// setter) throws InvalidOperationException.
        /// </summary>
        public bool IsReadOnly => true;

        public void Remove(object value)
        {
            throw new InvalidOperationException();
        }

        public void RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection)_localItemList).CopyTo(array, index);
        }

        public void CopyTo(T[] array, int index)
        {
            this._localItemList.CopyTo(array, index);
        }

        public bool IsSynchronized => false;

        public object SyncRoot => _localItemList;

        public event NotifyCollectionChangedEventHandler CollectionChanged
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
    }
}
