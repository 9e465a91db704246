/*
 * Merges several item sequences into one observable list, laid out as consecutive blocks in the
 * order the sequences were added. Each source gets a Block that records how many of its items sit
 * in the merged list, so a block starts at the sum of the counts before it. Change events from
 * observable sources are replayed onto the matching block under one lock, which WPF bindings also
 * use. CompositeItemCollection also remembers added item collections and empties everything on
 * disposal.
 */
using TorroNix.SystemItems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace TorroNix.Collections;

internal class CompositeBaseItemCollection : CompositeItemCollection<BaseItem>, IBaseItemCollection
{
    public CompositeBaseItemCollection() : base() { }
}

internal class CompositeCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Blocks in merged-list order; each Count must match the items actually inserted for that
    /// source, or later block positions are off.
    /// </summary>
    readonly List<Block> blocks = new();
    readonly object m_lock = new();

    public CompositeCollection() : base()
    {
        // Lets WPF bindings read the collection from other threads by taking m_lock around access.
        BindingOperations.EnableCollectionSynchronization(this, m_lock);
    }

    public void AddCollection(IEnumerable<T> c)
    {
        lock (m_lock)
        {
            var block = new Block(c);
            blocks.Add(block);
            AddBlock(block);
            // Only sources that raise change events are subscribed; a plain sequence is copied
            // once and not tracked afterwards.
            if (c is INotifyCollectionChanged ncc) ncc.CollectionChanged += SourceCollectionChanged;
        }
    }

    protected override void ClearItems()
    {
        lock (m_lock)
        {
            // Unsubscribes from every observable source before dropping the blocks, so later
            // source changes no longer reach this list.
            foreach (INotifyCollectionChanged i in blocks.Where(a => a.BlockCollection is INotifyCollectionChanged).Select(a => (INotifyCollectionChanged)a.BlockCollection))
            {
                i.CollectionChanged -= SourceCollectionChanged;
            }
            blocks.Clear();
            base.ClearItems();
        }
    }

    public virtual void RemoveCollection(IEnumerable<T> c)
    {
        lock (m_lock)
        {
            Block? block = Find(c);
            if (block == null) return;
            blocks.Remove(block);
            RemoveBlock(block);
            if (c is INotifyCollectionChanged ncc) ncc.CollectionChanged -= SourceCollectionChanged;
        }
    }

    void SourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        lock (m_lock)
        {
            Block? block = Find(sender as IEnumerable<T>);
            if (block == null) return;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddBlock(block, e.NewItems!.Cast<T>(), e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveBlock(block, e.OldItems!.Cast<T>());
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // On Reset the block is emptied and the source's current items are re-added.
                    RemoveBlock(block);
                    AddBlock(block);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    RemoveBlock(block, e.OldItems!.Cast<T>());
                    AddBlock(block, e.NewItems!.Cast<T>(), e.NewStartingIndex);
                    break;
                // A move is handled as removing the old items and inserting the new ones at
                // NewStartingIndex within the block.
                case NotifyCollectionChangedAction.Move:
                    RemoveBlock(block, e.OldItems!.Cast<T>());
                    AddBlock(block, e.NewItems!.Cast<T>(), e.NewStartingIndex);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    Block? Find(IEnumerable<T>? collection) => blocks.FirstOrDefault(a => a.BlockCollection == collection);

    /// <summary>
    /// Sums the counts of the blocks ahead of a, e.g. blocks of 3 and 2 items before it give a
    /// start of 5.
    /// </summary>
    int IndexOfBlock(Block a)
    {
        int c = 0;
        foreach (Block block in blocks)
        {
            if (block == a)
                break;
            else
                c += block.Count;
        }
        return c;
    }

    void AddBlock(Block a) => AddBlock(a, a.BlockCollection, 0);

    void AddBlock(Block a, IEnumerable<T> b, int c)
    {
        // The block-relative index becomes absolute, e.g. a block starting at 3 with c = 1 inserts
        // the first item at 4 and the next at 5.
        int d = IndexOfBlock(a) + c;
        foreach (T item in b)
        {
            Insert(d, item);
            a.Count++;
            d++;
        }
    }

    void RemoveBlock(Block a)
    {
        int start = IndexOfBlock(a);
        // Items are collected first and removed afterwards, since removing while reading by index
        // would shift the remaining positions.
        List<T> items = new();
        for (int i = start; i < start + a.Count; i++)
        {
            if (start >= Count) break;
            items.Add(this[i]);
        }
        foreach (T item in items)
        {
            this.Remove(item);
        }
        a.Count = 0;
    }

    /// <summary>
    /// Removes each item by value from the whole merged list, not by position, and lowers the block
    /// count once per item.
    /// </summary>
    void RemoveBlock(Block a, IEnumerable<T> removed)
    {
        foreach (T b in removed)
        {
            Remove(b);
            a.Count--;
        }
    }

    class Block
    {
        readonly IEnumerable<T> m_block;
        int m_count;
        public Block(IEnumerable<T> a) => m_block = a;
        public IEnumerable<T> BlockCollection => m_block;
        public int Count { get => m_count; set => m_count = value; }
        /// <summary>
        /// Blocks are equal when they wrap equal source collections, which is what blocks.Remove
        /// relies on.
        /// </summary>
        public override bool Equals(object? a) => a is Block block ? BlockCollection.Equals(block.BlockCollection) : base.Equals(a);
        public override int GetHashCode() => BlockCollection?.GetHashCode() ?? 0;
    }
}

internal class CompositeItemCollection<T> : CompositeCollection<T>, IItemCollection<T>
{
    bool disposed;
    readonly List<IItemCollection<T>> m_collections = new();

    public CompositeItemCollection() : base() { }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            // Clear goes through ClearItems, so sources are unsubscribed before the list is
            // emptied.
            Clear();
            m_collections.Clear();
            disposed = true;
        }
    }

    public void Dispose() => Dispose(true);

    public void AddItemCollection(IItemCollection<T> c)
    {
        m_collections.Add(c);
        AddCollection(c);
    }

    public override void RemoveCollection(IEnumerable<T> c)
    {
        base.RemoveCollection(c);
        if (c is IItemCollection<T>) m_collections.Remove((IItemCollection<T>)c);
    }
}
