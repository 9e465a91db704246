/*
 * Keeps a read-only, transformed copy of an observable source that is changed only on the
 * dispatcher of the thread that built it. Source change events are queued to that dispatcher,
 * where single-item adds, removes, moves and in-place replaces are mirrored and a reset rebuilds
 * the copy from a snapshot. Changes to the copy are forwarded to subscribers with the proxy as
 * sender, and Dispose stops tracking the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace TorroNix.Collections;

public class DispatcherProxyCollection<T, Source> : INotifyCollectionChanged, IList, IReadOnlyList<T>, IDisposable
{
    ObservableCollection<T> m_localCopy;
    ObservableCollection<Source>? m_wrappedCollection;
    readonly Func<Source, T> m_transform;
    /// <summary>
    /// Captured at construction, so the proxy must be created on the thread whose dispatcher should
    /// own the copy.
    /// </summary>
    readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
    readonly List<NotifyCollectionChangedEventHandler> subscribers = new();
    readonly object subscribersLock = new();

    public DispatcherProxyCollection(ObservableCollection<Source> wrappedCollection, Func<Source, T> transform)
    {
        m_wrappedCollection = wrappedCollection;
        m_transform = transform;
        m_wrappedCollection.CollectionChanged += OnWrappedCollectionChanged;
        m_localCopy = new ObservableCollection<T>(m_wrappedCollection.Select(m_transform));
        m_localCopy.CollectionChanged += (a, b) =>
        {
            lock (subscribersLock)
            {
                // Handlers run from an array copy taken under the lock, with the proxy itself
                // passed as sender instead of the inner copy.
                foreach (var i in subscribers.ToArray()) i(this, b);
            }
        };
    }

    /// <summary>
    /// Only unsubscribes; the copy keeps its last contents and updates already queued still run. A
    /// second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (m_wrappedCollection == null) return;
        m_wrappedCollection.CollectionChanged -= OnWrappedCollectionChanged;
        m_wrappedCollection = null;
    }

    void OnWrappedCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Source[]? forReset = null;
        // Actions after Move in the enum mean Reset; the source is snapshotted now, on the raising
        // thread, because later changes may land before the queued work runs.
        if (e.Action > NotifyCollectionChangedAction.Move) forReset = m_wrappedCollection?.ToArray();
        // BeginInvoke queues without waiting, so the raising thread is not blocked by the
        // dispatcher.
        m_dispatcher.BeginInvoke(() => PerformCollectionChange(sender, e, forReset));
    }

    protected virtual void PerformCollectionChange(object? sender, NotifyCollectionChangedEventArgs e, IEnumerable<Source>? forReset)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                if (e.NewItems != null && e.NewItems.Count == 1)
                {
                    // Queued updates run in order, so the copy has the layout the event's index
                    // refers to.
                    m_localCopy.Insert(e.NewStartingIndex, m_transform((Source)e.NewItems[0]!));
                    return;
                }
                break;
            case NotifyCollectionChangedAction.Move:
                if (e.NewItems != null && e.NewItems.Count == 1 && e.OldItems != null && e.OldItems.Count == 1)
                {
                    m_localCopy.Move(e.OldStartingIndex, e.NewStartingIndex);
                    return;
                }
                break;
            case NotifyCollectionChangedAction.Remove:
                if (e.OldItems != null && e.OldItems.Count == 1)
                {
                    m_localCopy.RemoveAt(e.OldStartingIndex);
                    return;
                }
                break;
            case NotifyCollectionChangedAction.Replace:
                // A replace is done in place only when one item swaps at the same index.
                if (e.NewItems != null && e.NewItems.Count == 1 && e.OldItems != null && e.OldItems.Count == 1 && e.OldStartingIndex == e.NewStartingIndex)
                {
                    m_localCopy[e.OldStartingIndex] = m_transform((Source)e.NewItems[0]!);
                    return;
                }
                break;
        }

        // Reset case + fallback
        m_localCopy.Clear();
        foreach (Source item in forReset!)
        {
            m_localCopy.Add(m_transform(item));
        }
    }

    /// <summary>
    /// All mutating list members throw: the copy changes only through the source.
    /// </summary>
    public int Add(object? value) => throw new InvalidOperationException();
    public void Clear() => throw new InvalidOperationException();
    public void Insert(int index, object? value) => throw new InvalidOperationException();
    public void Remove(object? value) => throw new InvalidOperationException();
    public void RemoveAt(int index) => throw new InvalidOperationException();
    public T this[int index] => m_localCopy[index];
    object? IList.this[int index] { get => m_localCopy[index]; set => throw new InvalidOperationException(); }
    public bool Contains(T value) => m_localCopy.Contains(value);
    bool IList.Contains(object? value) => ((IList)m_localCopy).Contains(value);
    public int IndexOf(T value) => m_localCopy.IndexOf(value);
    int IList.IndexOf(object? value) => ((IList)m_localCopy).IndexOf(value);
    public int Count => m_localCopy.Count;
    public IEnumerator<T> GetEnumerator() => m_localCopy.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)m_localCopy).GetEnumerator();
    public bool IsFixedSize => false;
    public bool IsReadOnly => true;
    public void CopyTo(Array array, int index) => ((ICollection)m_localCopy).CopyTo(array, index);
    public void CopyTo(T[] array, int index) => m_localCopy.CopyTo(array, index);
    public bool IsSynchronized => false;
    public object SyncRoot => m_localCopy;

    /// <summary>
    /// Subscribers are kept in a list so the forwarding handler can snapshot them; removing an
    /// unknown handler does nothing.
    /// </summary>
    event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
    {
        add
        {
            lock (subscribersLock)
            {
                subscribers.Add(value);
            }
        }

        remove
        {
            lock (subscribersLock)
            {
                if (subscribers.Contains(value)) { subscribers.Remove(value); }
            }
        }
    }
}
