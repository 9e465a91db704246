/*
 * Builds a live, grouped view of a source collection of menu items. Items sharing a MergeId are
 * gathered into one merge item, and this collection holds one merge item per distinct id; a new id
 * appends its merge item at the end. A dictionary from id to merge item lets each source change
 * touch only the affected group. A lock shared through collection synchronization lets bound views
 * accept changes raised from other threads. Dispose detaches from the source and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;

namespace TorroNix.HomeView
{
    /// <summary>
    /// A simple wrapper to create a tree of merge items from a flat list
    /// </summary>
    internal class MenuMergeCollection : ObservableCollection<Models.MergeMenuItemModel>, IDisposable
    {
        /// <summary>
        /// The ungrouped items; set to null on Dispose.
        /// </summary>
        ObservableCollection<Models.MenuItemModel> m_source;
        /// <summary>
        /// Maps each MergeId to its merge item. It must stay in step with this collection's
        /// entries, since removals find their group here.
        /// </summary>
        Dictionary<string, Models.MergeMenuItemModel> m_byMergeId = new Dictionary<string, Models.MergeMenuItemModel>();
        /// <summary>
        /// Shared with WPF through EnableCollectionSynchronization and held while source changes
        /// are applied, so bound views never read the collection mid-update.
        /// </summary>
        private object m_syncLock= new object();

        public MenuMergeCollection(ObservableCollection<Models.MenuItemModel> source)
        {
            m_source = source;
            m_source.CollectionChanged += M_source_CollectionChanged;
            // Views bound to this collection then take m_syncLock around their access, so change
            // events raised off the dispatcher thread are accepted.
            BindingOperations.EnableCollectionSynchronization(this, m_syncLock); // Dispatcher

            // Example: source items with MergeIds a, a and b produce two merge items. The first is
            // created from the first a and then receives the second a through AddItem.
            foreach (var item in source)
            {
                if (m_byMergeId.ContainsKey(item.MergeId))
                    m_byMergeId[item.MergeId].AddItem(item);
                else
                {
                    m_byMergeId[item.MergeId] = new Models.MergeMenuItemModel(item);
                    Add(m_byMergeId[item.MergeId]);
                }
            }
        }

        private void M_source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (m_syncLock)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // OfType skips entries that are not menu items.
                        foreach (var newItem in e.NewItems.OfType<Models.MenuItemModel>())
                        {
                            if (m_byMergeId.ContainsKey(newItem.MergeId))
                                m_byMergeId[newItem.MergeId].AddItem(newItem);
                            else
                            {
                                m_byMergeId[newItem.MergeId] = new Models.MergeMenuItemModel(newItem);
                                Add(m_byMergeId[newItem.MergeId]);
                            }
                        }

                        return;
                    case NotifyCollectionChangedAction.Move:
                        // irrelevant for us
                        return;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (var rem in e.OldItems.OfType<Models.MenuItemModel>())
                        {
                            // Ids not in the dictionary are ignored. When RemoveItem returns
                            // false, the whole group is taken out of both this collection and the
                            // dictionary, so a later item with that id starts a new group at the
                            // end.
                            if (m_byMergeId.ContainsKey(rem.MergeId))
                            {
                                // we actually only have 1 item in our list, and the item refers to a merge point... remove child
                                if (!m_byMergeId[rem.MergeId].RemoveItem(rem))
                                {
                                    Remove(m_byMergeId[rem.MergeId]);
                                    m_byMergeId.Remove(rem.MergeId);
                                }
                            }
                        }

                        return;
                    // Handled as a removal of the old items followed by an addition of the new
                    // ones, so a replaced item may land in a different group.
                    case NotifyCollectionChangedAction.Replace:
                        foreach (var rem in e.OldItems.OfType<Models.MenuItemModel>())
                        {
                            if (m_byMergeId.ContainsKey(rem.MergeId))
                            {
                                if (!m_byMergeId[rem.MergeId].RemoveItem(rem))
                                {
                                    Remove(m_byMergeId[rem.MergeId]);
                                    m_byMergeId.Remove(rem.MergeId);
                                }
                            }
                        }

                        foreach (var newItem in e.NewItems.OfType<Models.MenuItemModel>())
                        {
                            if (m_byMergeId.ContainsKey(newItem.MergeId))
                                m_byMergeId[newItem.MergeId].AddItem(newItem);
                            else
                            {
                                m_byMergeId[newItem.MergeId] = new Models.MergeMenuItemModel(newItem);
                                Add(m_byMergeId[newItem.MergeId]);
                            }
                        }

                        return;
                    // Reset, and any other action, rebuilds the groups from the current source
                    // contents the same way the constructor does.
                    default:
                    case NotifyCollectionChangedAction.Reset:
                        // recreate everything from scratch
                        Clear();
                        m_byMergeId.Clear();

                        foreach (var item in m_source)
                        {
                            if (m_byMergeId.ContainsKey(item.MergeId))
                                m_byMergeId[item.MergeId].AddItem(item);
                            else
                            {
                                m_byMergeId[item.MergeId] = new Models.MergeMenuItemModel(item);
                                Add(m_byMergeId[item.MergeId]);
                            }
                        }
                        return;
                }
            }
        }

        public void Dispose()
        {
            // The null check makes a second call do nothing. After Dispose, this collection no
            // longer follows the source.
            if(m_source != null)
            {
                m_source.CollectionChanged -= M_source_CollectionChanged;
                (m_source as IDisposable)?.Dispose();
                m_source = null;
            }
        }
    }
}
