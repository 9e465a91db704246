/*
 * Keeps an observable collection of tree items in step with a source collection. Target items are
 * made from source items by a factory, matched back to them by a caller-supplied predicate, then
 * updated in place, created or removed whenever the source changes. If the source is an
 * ObservableCollection, its CollectionChanged event is watched through a weak event, and each
 * change re-runs the comparison. Otherwise callers push a new state through ChangeCollection,
 * which runs the comparison under a lock.
 */
using MelnoTec.Common.WPF.TreeView;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace TorroNix.Config
{
    internal abstract class LinkedCollectionBase<T,U> where T : class
    {
        protected Func<T, U> m_create;
        protected abstract void Add(U item); 

        protected abstract void CompareLists(IEnumerable<T> collection);

        protected object m_lockObj = new object();

        public LinkedCollectionBase(Func<T, U> createObject)
        {
            this.m_create = createObject;
        }

        /// <summary>
        /// Used only at construction. It appends one created item per source item, with no
        /// matching.
        /// </summary>
        protected void AddSourceInit(IEnumerable<T> source)
        {
            foreach (T item in source)
            {
                Add(m_create(item));
            }
        }

        public void ChangeCollection(IEnumerable<T> source)
        {
            lock (m_lockObj)
            {
                CompareLists(source);
            }
        }
    }

    internal class LinkedCollectionsTreeItem<T,U> : LinkedCollectionBase<T, U> where T : class where U : IDynTreeItem
    {

        private ObservableCollection<IDynTreeItem> m_targetCollection;
        private Func<T, U, bool> m_areEqual;
        private Action<T, U> m_updateObj;
        private ObservableCollection<T> SourceObservable;

        public LinkedCollectionsTreeItem(IEnumerable<T> source, Func<T,U,bool> areEqual, Func<T,U> createObject, Action<T,U> updateObj) : base(createObject)
        {
            m_areEqual = areEqual;
            m_updateObj = updateObj;
            m_targetCollection = new ObservableCollection<IDynTreeItem>();
            UpdateEvent(source);
            AddSourceInit(source);
        }

        public ObservableCollection<IDynTreeItem> Collection => m_targetCollection;

        // Method to compare and apply differences
        protected override void CompareLists(IEnumerable<T> sourceCollection)
        {
            // Re-points the subscription to this source, so passing a different collection stops
            // listening to the old one.
            UpdateEvent(sourceCollection);

            // List to store items to remove
            List<U> itemsToRemove = new List<U>();

            // Find items to remove from the target collection
            foreach (U targetItem in m_targetCollection)
            {
                // Removals are only collected here and applied after the loop, because changing
                // m_targetCollection while enumerating it would throw.
                if (!sourceCollection.Any(sourceItem => m_areEqual(sourceItem, targetItem)))
                {
                    itemsToRemove.Add(targetItem);
                }
            }

            // A snapshot gives each source item a fixed index i, which is later used as its insert
            // position.
            List<T> sourceList = new List<T>(sourceCollection);
            Dictionary<U, int> itemsToAdd = new Dictionary<U, int>();
            for (int i = 0; i < sourceList.Count; i++)
            {
                // A matched target item is updated but never moved, so a reordered source does not
                // reorder the target.
                var targetItem = m_targetCollection.OfType<U>().FirstOrDefault(item => m_areEqual(sourceList[i], item));
                if (targetItem != null)
                {
                    // Update the target item if needed
                    m_updateObj?.Invoke(sourceList[i], targetItem);
                }
                else
                {
                    // Add new item to the target collection
                    itemsToAdd.Add(m_create(sourceList[i]), i);
                }
            }

            // Remove old items from the target collection
            foreach (U removeItem in itemsToRemove)
            {
                Collection.Remove(removeItem);
            }

            // Add new items to the target collection
            foreach (KeyValuePair<U, int> pair in itemsToAdd)
            {
                // Insertions come after all removals and use the item's source index. For example,
                // source [A,B,C] against target [A,C] inserts B at index 1, giving [A,B,C].
                Collection.Insert(pair.Value, pair.Key);
            }
        }


        private void UpdateEvent(IEnumerable<T> source)
        {
            // WeakEventManager is used so the source collection does not keep this object alive.
            if(SourceObservable != null)
                WeakEventManager<ObservableCollection<T>, NotifyCollectionChangedEventArgs>.RemoveHandler(SourceObservable, "CollectionChanged", CollectionChanged);

            
            // A source that is not an ObservableCollection leaves SourceObservable null, so
            // nothing is subscribed.
            this.SourceObservable = source as ObservableCollection<T>;

            if (SourceObservable != null)
                WeakEventManager<ObservableCollection<T>, NotifyCollectionChangedEventArgs>.AddHandler(SourceObservable, "CollectionChanged", CollectionChanged);
        }

        private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender is ObservableCollection<T> collection)
                CompareLists(collection);
        }

        protected override void Add(U item)
        {
            Collection.Add(item);
        }
    }
}
