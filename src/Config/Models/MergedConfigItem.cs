/*
 * Merges several config items that share one identity into a single item whose children are the
 * union of every source item's child collection. Each added source has its UpdateItem,
 * LocksChanged and PropertyChanged events subscribed and re-raised with the merged item as sender.
 * When a source reports new children, its old collection is swapped out of the shared composite
 * for the new one. Id, Name, ImageName and SortIndex come from the first entry still held, so the
 * object needs at least one entry to answer them.
 */
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace TorroNix.Config.Models
{
    internal class MergedConfigItem : IConfigItem, INotifyPropertyChanged
    {
        /// <summary>
        /// One entry per added source, in order of addition; index 0 supplies the identity
        /// properties, and adding the same item twice creates a second entry with a second set of
        /// subscriptions.
        /// </summary>
        private List<MergedConfigItemEntry> _mergedItems = new List<MergedConfigItemEntry>();
        /// <summary>
        /// Holds each entry's child collection through AddCollection/RemoveCollection and is handed
        /// out as ChildItems.
        /// </summary>
        private TorroNix.Collections.CompositeCollection<IConfigItem> _childItems = new TorroNix.Collections.CompositeCollection<IConfigItem>();
        public event EventHandler UpdateItem;
        public event EventHandler LocksChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every instance starts with exactly one entry, so the identity properties work right
        /// after construction.
        /// </summary>
        public MergedConfigItem(IConfigItem item)
        {
            this.AddItem(item);
        }

        /// <summary>
        /// Forwards every property change first, then, on a null or empty name (all properties
        /// changed) or "ChildItems", re-reads the sender's children and replaces the registered
        /// collection.
        /// </summary>
        private void CompareChildItems(object sender, PropertyChangedEventArgs e)
        {
            object item = sender;
            this.PropertyChanged?.Invoke(this, e);
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "ChildItems")
            {
                // The sender is matched by reference; only the first matching entry is updated.
                MergedConfigItemEntry entry = this._mergedItems.FirstOrDefault(f => f.Item == item);
                if (entry != null)
                {
                    var childItems = entry.Item.ChildItems;
                    // Only a different collection instance triggers a swap; the same instance is
                    // already in the composite.
                    if (childItems != entry.ChildItems)
                    {
                        this._childItems.RemoveCollection(entry.ChildItems);
                        entry.ChildItems = childItems;
                        this._childItems.AddCollection(entry.ChildItems);
                    }
                }
            }
        }

        /// <summary>
        /// Repeats the child-collection swap on every UpdateItem, whatever changed, after
        /// forwarding the event.
        /// </summary>
        private void Item_UpdateItem(object sender, EventArgs e)
        {
            object item = sender;
            this.UpdateItem?.Invoke(this, e);
            MergedConfigItemEntry entry = this._mergedItems.FirstOrDefault(f => f.Item == item);
            if (entry != null)
            {
                var childItems = entry.Item.ChildItems;
                if (childItems != entry.ChildItems)
                {
                    this._childItems.RemoveCollection(entry.ChildItems);
                    entry.ChildItems = childItems;
                    this._childItems.AddCollection(entry.ChildItems);
                }
            }
        }

        private void Item_LocksChanged(object sender, EventArgs e)
        {
            this.LocksChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Subscribes to the source before registering its children; a null child collection is
        /// skipped here and recorded as null in the entry.
        /// </summary>
        public void AddItem(IConfigItem item)
        {
            var entry = new MergedConfigItemEntry() { Item = item };
            entry.ChildItems = item.ChildItems;

            item.UpdateItem += Item_UpdateItem;
            item.LocksChanged += Item_LocksChanged;
            item.PropertyChanged += CompareChildItems;
            if (entry.ChildItems != null)
            {
                this._childItems.AddCollection(entry.ChildItems);
            }
            this._mergedItems.Add(entry);
            // Raised so bindings can refresh the count of merged sources.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MergedItemCount"));
        }
        /// <summary>
        /// Returns whether any entries remain, which lets the caller drop the merged item once it
        /// reaches false; an unknown item changes nothing but still raises the notification.
        /// </summary>
        public bool RemoveItem(IConfigItem item)
        {
            var entry = this._mergedItems.FirstOrDefault(f => f.Item == item);
            if (entry != null)
            {
                this._mergedItems.Remove(entry);
                entry.Item.UpdateItem -= Item_UpdateItem;
                entry.Item.LocksChanged -= Item_LocksChanged;
                entry.Item.PropertyChanged -= CompareChildItems;
                if (entry.ChildItems != null)
                {
                    this._childItems.RemoveCollection(entry.ChildItems);
                }
            }
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MergedItemCount"));
            return this._mergedItems.Count > 0;
        }

        /// <summary>
        /// After the first entry is removed, the next one becomes the source; with no entries the
        /// list indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public string Id => this._mergedItems[0].Item.Id;
        public string Name => this._mergedItems[0].Item.Name;
        public string ImageName => this._mergedItems[0].Item.ImageName;
        public int SortIndex => this._mergedItems[0].Item.SortIndex;

        public ObservableCollection<IConfigItem> ChildItems => this._childItems;
        /// <summary>
        /// Takes the wrapper of the first entry that has one, or null if none does.
        /// </summary>
        public IConfigItemControlWrapper ControlWrapper => this._mergedItems.FirstOrDefault(f => f.Item.ControlWrapper != null)?.Item.ControlWrapper;

        /// <summary>
        /// Keeps the child collection that was actually registered, so it can be removed from the
        /// composite even after the source exposes a new one.
        /// </summary>
        private sealed class MergedConfigItemEntry
        {
            public IConfigItem Item { get; set; }
            public ObservableCollection<IConfigItem> ChildItems { get; set; }
        }
    }
}
