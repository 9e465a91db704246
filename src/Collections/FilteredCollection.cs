/*
 * Presents the items of a source sequence that pass a filter, in source order, updated
 * incrementally from the source's change events. An index map holds one entry per source item: its
 * position in the filtered list, or -1 when filtered out. Each source event is translated through
 * the map into an equivalent filtered event, raised only when filtered items changed; resets and
 * replaces that shift position rebuild everything and raise Reset. All updates run under one lock
 * that WPF bindings also use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;

namespace TorroNix.Collections;

internal class FilteredCollection<T> : IEnumerable<T>, IReadOnlyList<T>, INotifyCollectionChanged
{
    readonly List<T> m_filteredCollection;
    readonly IEnumerable<T> m_source;
    readonly Func<T, bool> m_filter;
    readonly object m_collectionLock = new();
    NotifyCollectionChangedEventHandler? m_collectionChanged;

    /// <summary>
    /// Example: source [a, b, c, d] with b filtered out gives map [0, -1, 1, 2] and filtered list
    /// [a, c, d].
    /// </summary>
    public List<int> m_indexMap = new();

    public FilteredCollection(IEnumerable<T> source, Func<T, bool> filter)
    {
        m_source = source;
        m_filter = filter;
        // Subscription happens before the first build; Release undoes it.
        if (m_source is INotifyCollectionChanged source_INCC) source_INCC.CollectionChanged += PerformCollectionChange;
        m_filteredCollection = new List<T>();
        Init();
        // Registers the same lock PerformCollectionChange holds, so WPF bindings reading from
        // other threads synchronize with updates.
        BindingOperations.EnableCollectionSynchronization(this, m_collectionLock);
    }

    protected void Release()
    {
        if (m_source is INotifyCollectionChanged source_INCC) source_INCC.CollectionChanged -= PerformCollectionChange;
    }

    public T this[int index] => m_filteredCollection[index];

    public int Count => m_filteredCollection.Count;

    public event NotifyCollectionChangedEventHandler? CollectionChanged
    {
        add => m_collectionChanged = (NotifyCollectionChangedEventHandler?)System.Delegate.Combine(m_collectionChanged, value);
        remove => m_collectionChanged = (NotifyCollectionChangedEventHandler?)System.Delegate.Remove(m_collectionChanged, value);
    }

    public IEnumerator<T> GetEnumerator() => m_filteredCollection.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => m_filteredCollection.GetEnumerator();

    protected virtual void PerformCollectionChange(object? sender, NotifyCollectionChangedEventArgs e)
    {
        lock (m_collectionLock)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems == null) return;
                    var ochas_add = PreformItemsAdded(e);
                    if (ochas_add.index >= 0) m_collectionChanged?.Invoke(this,
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        ochas_add.items, ochas_add.index));
                    return;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems == null) return;
                    var ochas_remove = PreformItemsRemoved(e);
                    if (ochas_remove.index >= 0) m_collectionChanged?.Invoke(this,
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                        ochas_remove.items, ochas_remove.index));
                    return;
                case NotifyCollectionChangedAction.Move:
                    if (e.NewItems == null) return;
                    var ochas_remove2 = PreformItemsRemoved(e);
                    var ochas_add2 = PreformItemsAdded(e);
                    if (ochas_add2.index >= 0) m_collectionChanged?.Invoke(this,
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move,
                        ochas_add2.items, ochas_add2.index, ochas_remove2.index));
                    return;
                case NotifyCollectionChangedAction.Replace:
                    if (e.NewItems == null) return;
                    var ochas_remove3 = PreformItemsRemoved(e);
                    var ochas_add3 = PreformItemsAdded(e);
                    // Only the side that touched filtered items is reported, so a replace can
                    // surface as a plain Remove or Add.
                    if (ochas_remove3.index >= 0 && ochas_add3.index < 0)
                    {
                        m_collectionChanged?.Invoke(this,
                            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                            ochas_remove3.items, ochas_remove3.index));
                    }
                    else if (ochas_remove3.index < 0 && ochas_add3.index >= 0)
                    {
                        m_collectionChanged?.Invoke(this,
                            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                            ochas_add3.items, ochas_add3.index));
                    }
                    else if (ochas_remove3.index >= 0 && ochas_add3.index >= 0)
                    {
                        // If the new item lands at a different filtered index, the switch exits
                        // and the list is rebuilt with a Reset instead.
                        if (ochas_remove3.index != ochas_add3.index) break;
                        m_collectionChanged?.Invoke(this,
                            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                            ochas_add3.items, ochas_remove3.items, ochas_add3.index));
                    }
                    return;
                default:
                    break;
            }

            // Reached for Reset, any unhandled action, and replaces whose filtered index changed.
            Init();
            m_collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    void Init()
    {
        // A rebuild takes a snapshot of the source and recomputes the whole map and filtered list.
        T[] source = m_source.ToArray();
        m_filteredCollection.Clear();
        m_indexMap = new List<int>(source.Length);

        for (int i = 0; i < source.Length; ++i)
        {
            if (m_filter(source[i]))
            {
                m_indexMap.Add(m_filteredCollection.Count);
                m_filteredCollection.Add(source[i]);
            }
            else
            {
                m_indexMap.Add(-1);
            }
        }
    }

    (int index, List<T> items) PreformItemsAdded(NotifyCollectionChangedEventArgs args)
    {
        // Find end of the last item in the filtered list before insertion
        int index = 0;
        // An insert at or past the map's end is an append, so kept items go to the end of the
        // filtered list.
        if (args.NewStartingIndex >= m_indexMap.Count)
        {
            index = m_filteredCollection.Count;
        }
        else if (m_indexMap[args.NewStartingIndex] >= 0)
        {
            index = m_indexMap[args.NewStartingIndex];
        }
        else
        {
            // Scans back to the nearest kept item and inserts just after it; with none found the
            // index stays 0. E.g. map [0, -1, 1, 2] and an insert at 1 finds map[0] = 0, giving
            // index 1.
            for (int i = args.NewStartingIndex - 1; i >= 0; --i)
            {
                if (m_indexMap[i] >= 0)
                {
                    index = m_indexMap[i] + 1;
                    break;
                }
            }
        }

        // Make a list of all new items that appear in the filtered list
        var items = new List<T>();
        for (int i = 0; i < args.NewItems!.Count; ++i)
        {
            T newItem = (T)args.NewItems[i]!;

            if (m_filter(newItem))
            {
                // Kept new items get consecutive filtered indexes starting at index.
                m_indexMap.Insert(args.NewStartingIndex + i, index + items.Count);
                items.Add(newItem);
            }
            else
            {
                m_indexMap.Insert(args.NewStartingIndex + i, -1);
            }
        }

        // Shift indices of the filtered items after the added range
        if (items.Count > 0)
        {
            // Continuing the example, inserting a kept x at 1 makes the map [0, 1, -1, 1, 2], and
            // shifting later kept entries by 1 gives [0, 1, -1, 2, 3].
            for (int i = args.NewStartingIndex + args.NewItems.Count; i < m_indexMap.Count; ++i)
            {
                if (m_indexMap[i] >= 0) m_indexMap[i] += items.Count;
            }

            for (int i = 0; i < items.Count; ++i)
            {
                m_filteredCollection.Insert(index + i, items[i]);
            }

            return (index, items);
        }

        return (-1, null!);
    }

    (int index, List<T> items) PreformItemsRemoved(NotifyCollectionChangedEventArgs args)
    {
        // Filtered index of the first removed item that passes the filter.
        int index = -1;

        var items = new List<T>();
        for (int i = 0; i < args.OldItems!.Count; ++i)
        {
            // Every removed item is read at OldStartingIndex because each RemoveAt slides the next
            // removed item into that slot.
            int removedItemIndex = args.OldStartingIndex;
            if (m_indexMap[removedItemIndex] >= 0)
            {
                if (index < 0) index = m_indexMap[removedItemIndex];
                items.Add(m_filteredCollection[m_indexMap[removedItemIndex]]);
            }
            m_indexMap.RemoveAt(removedItemIndex);
        }

        if (items.Count > 0)
        {
            // Shift indices of the filtered items after the removed range
            for (int i = args.OldStartingIndex; i < m_indexMap.Count; ++i)
            {
                // E.g. removing c from map [0, -1, 1, 2] gives index 1 and map [0, -1, 2], shifted
                // here to [0, -1, 1].
                if (m_indexMap[i] >= 0) m_indexMap[i] -= items.Count;
            }

            for (int i = 0; i < items.Count; ++i)
            {
                // Kept removed items are contiguous in the filtered list, so removing at the same
                // index each time drops them all.
                m_filteredCollection.RemoveAt(index);
            }

            return (index, items);
        }

        return (-1, null!);
    }
}
