/*
 * Extends ObservableCollection so that a property change on any contained item is raised again as
 * one ItemPropertyChanged event carrying the item's current index. Subscriptions follow
 * membership: the list-taking constructors subscribe the initial items, OnCollectionChanged moves
 * handlers from removed items to added ones, and ClearItems detaches every item before clearing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TorroNix.Collections
{
    public class ItemObservableCollection<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public ItemObservableCollection() : base()
        {

        }

        public ItemObservableCollection(List<T> list) : base(list)
        {
            subscribeToItems();
        }

        public ItemObservableCollection(IEnumerable<T> enumerable) : base(enumerable)
        {
            subscribeToItems();
        }

        public event EventHandler<ItemPropertyChangedEventArgs> ItemPropertyChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Handlers are moved before base raises the event, so listeners already see the new
            // subscriptions; a Move matches neither branch, so moved items keep their handler.
            if (e.Action == NotifyCollectionChangedAction.Remove ||
                e.Action == NotifyCollectionChangedAction.Replace)
                foreach (T x in e.OldItems)
                    x.PropertyChanged -= new PropertyChangedEventHandler(internalPropertyChanged);
            if (e.Action == NotifyCollectionChangedAction.Add ||
                e.Action == NotifyCollectionChangedAction.Replace)
                foreach (T x in e.NewItems)
                    x.PropertyChanged += new PropertyChangedEventHandler(internalPropertyChanged);

            base.OnCollectionChanged(e);
        }

        protected void OnItemPropertyChanged(ItemPropertyChangedEventArgs e)
        {
            ItemPropertyChanged?.Invoke(this, e);
        }

        protected void OnItemPropertyChanged(int index, PropertyChangedEventArgs e)
        {
            OnItemPropertyChanged(new ItemPropertyChangedEventArgs(index, e));
        }

        protected override void ClearItems()
        {
            // Clear raises a Reset event that carries no OldItems, so OnCollectionChanged cannot
            // detach them; this loop does it while the items are still present.
            foreach (T x in this.Items)
            {
                x.PropertyChanged -= new PropertyChangedEventHandler(internalPropertyChanged);
            }
            base.ClearItems();
        }

        void subscribeToItems()
        {
            foreach (T x in this.Items)
            {
                x.PropertyChanged += new PropertyChangedEventHandler(internalPropertyChanged);
            }
        }

        void internalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            T t = (T)sender;
            // The index is looked up at each event, so it reflects the item's position now; for
            // example, an item added at index 3 reports 2 after the item at index 0 is removed.
            int index = Items.IndexOf(t);
            // A sender that is not found in Items raises ArgumentException instead of an event.
            if (index < 0)
                throw new ArgumentException("Cannot notify property changed because the sender object does not belong to this collection.");
            OnItemPropertyChanged(index, e);
        }
    }

    public class ItemPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        /// <summary>
        /// Position of the changed item in the collection at the moment the event was raised.
        /// </summary>
        private readonly int _index;

        public ItemPropertyChangedEventArgs(int index, string name)
            : base(name)
        {
            _index = index;
        }

        public ItemPropertyChangedEventArgs(int index, PropertyChangedEventArgs args) : this(index, args.PropertyName)
        {
        }

        public int CollectionIndex
        {
            get
            {
                return _index;
            }
        }
    }


}
