/*
 * Keeps a client-side list of favorite file and folder items in step with a server connection,
 * together with a second set of item ids that the connection returns from
 * GetUserNotificationFavorites. The constructor subscribes to the connection's item-notification,
 * new-session and session-lost events. A new session triggers Reload, which refills both sets from
 * the server, and a lost session empties them. Add, delete, end-subscribing and
 * subscribing-changed notifications are applied to the sets one at a time. Items doubles as the
 * lock object, and ItemIds mirrors the ids in Items so membership tests do not scan the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection;

namespace TorroNix
{
    internal class Favorites : IDisposable
    {
        private SystemConnection m_Connection;
        private readonly HashSet<string> m_HashItemIds = new HashSet<string>();
        private readonly HashSet<string> m_HashUserNotificationItemIds = new HashSet<string>();
        private readonly ObservableCollection<BaseItem> m_Items = new ObservableCollection<BaseItem>();

        public Favorites(SystemConnection connection)
        {
            m_Connection = connection;

            // Handlers are attached here and detached in Dispose(bool); nothing is loaded until
            // the connection raises NewSession or Reload is called.
            Connection.ItemNotifications += Connection_ItemNotifications;
            Connection.NewSession += Connection_NewSession;
            Connection.SessionLost += Connection_SessionLost;
        }

        private void Connection_ItemNotifications(object sender, DMSItemNotificationEventArgs e)
        {
            // One relevant notification is enough for the whole batch to be applied; the rest fall
            // through to the default case and are ignored.
            if (e.Notifications.Any(a => IsValidFavoritesNotification(a)))
            {
                // If the lock is free, the batch is applied on the event's thread. If Reload or
                // another handler holds the lock, the work moves to a thread-pool task that waits
                // for the lock, so the event source is not held up.
                if (Monitor.TryEnter(Items))
                {
                    try
                    {
                        APplyNotification(e.Notifications);
                    }
                    finally
                    {
                        Monitor.Exit(Items);
                    }
                }
                else
                {
                    Task.Run(() =>
                    {
                        Monitor.Enter(Items);
                        try
                        {
                            APplyNotification(e.Notifications);
                        }
                        finally
                        {
                            Monitor.Exit(Items);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Only these four types change the favorites list or the notification set, and
        /// APplyNotification has a case for exactly these.
        /// </summary>
        private bool IsValidFavoritesNotification(DMSItemNotification a)
        {
            return a.Type == DMSItemNotification.NotificationType.ADD ||
                a.Type == DMSItemNotification.NotificationType.SUBSCRIBINGCHANGED ||
                a.Type == DMSItemNotification.NotificationType.ENDSUBSCRIBING ||
                a.Type == DMSItemNotification.NotificationType.DELETE;
        }

        private void APplyNotification(IEnumerable<DMSItemNotification> notifications)
        {
            foreach (DMSItemNotification item in notifications)
            {
                switch (item.Type)
                {
                    case DMSItemNotification.NotificationType.ADD:
                        {
                            // ItemIds stops a repeated ADD from inserting the same item twice; the
                            // fetched item is dropped if it is missing or is not a
                            // FileSystemEntryItem.
                            if (!ItemIds.Contains(item.ItemId))
                            {
                                FileSystemEntryItem entry = Connection.GetItem(item.ItemId) as FileSystemEntryItem;
                                if (entry != null)
                                {
                                    Items.Add(entry);
                                    ItemIds.Add(entry.Id);
                                }
                            }
                            break;
                        }
                    case DMSItemNotification.NotificationType.ENDSUBSCRIBING:
                    case DMSItemNotification.NotificationType.DELETE:
                        {
                            // Ending a subscription and deleting the item both remove it from the
                            // favorites and from the notification set, so the two sets stay
                            // consistent.
                            if (ItemIds.Contains(item.ItemId))
                            {
                                BaseItem entry = Items.FirstOrDefault(a => a.Id == item.ItemId);
                                Items.Remove(entry);
                                ItemIds.Remove(item.ItemId);
                                if (UserNotificationItemIds.Contains(item.ItemId))
                                {
                                    UserNotificationItemIds.Remove(item.ItemId);
                                }
                            }
                            break;
                        }
                    case DMSItemNotification.NotificationType.SUBSCRIBINGCHANGED:
                        // The kind of change is read from the subscribetype key. A notification
                        // without that key, or with a kind other than created or deleted, leaves
                        // the sets unchanged.
                        if (item.Keys.Contains("subscribetype"))
                        {
                            string sub_type = item["subscribetype"];
                            switch (sub_type)
                            {
                                case "created":
                                    {
                                        // A blank item id names no single item, so the whole
                                        // notification set is fetched from the server again.
                                        if (String.IsNullOrWhiteSpace(item.ItemId))
                                        {
                                            ReloadUserNotificationStatus();
                                        }
                                        else
                                        {
                                            UserNotificationItemIds.Add(item.ItemId);
                                        }
                                        break;
                                    }
                                case "deleted":
                                    {
                                        if (String.IsNullOrWhiteSpace(item.ItemId))
                                        {
                                            ReloadUserNotificationStatus();
                                        }
                                        else
                                        {
                                            UserNotificationItemIds.Remove(item.ItemId);
                                        }
                                        break;
                                    }
                                default:
                                    break;
                            }
                        }
                        break;
                    default:
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Clearing under the lock lets a running notification handler finish first; the
        /// structure-change event is raised after the lock is released.
        /// </summary>
        private void Connection_SessionLost(object sender, SessionLostEventArgs e)
        {
            lock (Items)
            {
                Items.Clear();
                ItemIds.Clear();
                UserNotificationItemIds.Clear();
            }

            Connection.FavoritesRootItem.OnStructureChanged();
        }

        public void Reload()
        {
            lock (Items)
            {
                Items.Clear();
                ItemIds.Clear();
                UserNotificationItemIds.Clear();

                // Either the read or the write favorites permission is enough to load; without
                // both, the collections stay empty.
                if (Helper.HasPermission(Connection.Configuration, DMSConnection.PERMISSIONNAME_FAVORITE_GET_FAVORITES) || Helper.HasPermission(Connection.Configuration, DMSConnection.PERMISSIONNAME_FAVORITE_SET_FAVORITES))
                {
                    // Only file and folder items are requested.
                    IEnumerable<FileSystemEntryItem> items = Connection.GetFavorites(new[] { typeof(FileItem), typeof(FolderItem) });
                    // A null result returns from the whole method, which leaves the collections
                    // empty and skips the structure-change event below.
                    if (items == null)
                    {
                        return;
                    }
                    foreach (FileSystemEntryItem item in items)
                    {
                        ItemIds.Add(item.Id);
                        Items.Add(item);
                    }
                    // Monitor locks are reentrant, so this call takes the Items lock again on the
                    // same thread without blocking.
                    ReloadUserNotificationStatus();
                }
            }

            Connection.FavoritesRootItem.OnStructureChanged();
        }

        public void ReloadUserNotificationStatus()
        {
            lock (Items)
            {
                // The set is cleared first, so a missing connection or configuration, a missing
                // permission, or a null or empty server result all leave it empty.
                UserNotificationItemIds.Clear();
                var configuration = Connection?.Configuration;
                if (configuration != null && Helper.HasPermission(configuration, DMSConnection.FAVORITE_CHANGE_NOTIFICATIONS))
                {
                    IEnumerable<string> ids = Connection.GetUserNotificationFavorites();
                    if (ids?.Any() == true)
                    {
                        foreach (var id in ids)
                        {
                            UserNotificationItemIds.Add(id);
                        }
                    }
                }
            }
        }

        private void Connection_NewSession(object sender, EventArgs e)
        {
            Reload();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Detaching the handlers stops the connection's events from calling into this instance
        /// afterwards.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                Items.Clear();
                ItemIds.Clear();
                UserNotificationItemIds.Clear();

                Connection.ItemNotifications -= Connection_ItemNotifications;
                Connection.NewSession -= Connection_NewSession;
                Connection.SessionLost -= Connection_SessionLost;
            }
        }

        public SystemConnection Connection => m_Connection;

        /// <summary>
        /// Mirrors the ids in Items for constant-time checks; Reload and the notification handling
        /// update both together.
        /// </summary>
        public HashSet<string> ItemIds => m_HashItemIds;

        /// <summary>
        /// Filled from GetUserNotificationFavorites and kept current by subscribing-changed
        /// notifications.
        /// </summary>
        public HashSet<string> UserNotificationItemIds => m_HashUserNotificationItemIds;

        /// <summary>
        /// The handlers and reload methods also use this collection as the lock object for all
        /// three collections.
        /// </summary>
        public ObservableCollection<BaseItem> Items => m_Items;
    }
}
