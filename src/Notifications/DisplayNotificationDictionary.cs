/*
 * Keeps display notifications in a three-level map keyed by connection URI string, then plugin,
 * then notification id. Insert brings one connection-and-plugin slot in line with a fresh list,
 * the indexer finds an entry by a notification's own keys, and GetNotifications flattens all
 * levels into one sequence.
 */
using TorroNix.Notifications;
using MelnoTec.DMS.ClientPlugin.API;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Notifications
{
    internal class DisplayNotificationDictionary :
        Dictionary<string, Dictionary<string, Dictionary<string, DisplayNotification>>>
    {
        public DisplayNotificationDictionary()
        {
        }

        public DisplayNotification this[DisplayNotification notification]
        {
            get
            {
                // Returns null instead of throwing when any level lacks its key.
                return ContainsKey(notification.ConnectionUri)
                    && this[notification.ConnectionUri].ContainsKey(notification.Plugin)
                    && this[notification.ConnectionUri][notification.Plugin].ContainsKey(notification.Id)
                    ? this[notification.ConnectionUri][notification.Plugin][notification.Id]
                    : null;
            }
        }

        public IEnumerable<DisplayNotification> GetNotifications()
        {
            return this.SelectMany(a => a.Value).SelectMany(a => a.Value).Select(a => a.Value);
        }

        public bool Insert(NotificationManager manager, SystemConnection connection, string plugin, IEnumerable<IConnectionNotification> notifications)
        {
            // Missing levels are created on demand, so an empty list still leaves an empty slot.
            if (!ContainsKey(connection.ConnectionUri.ToString()))
            {
                this[connection.ConnectionUri.ToString()] = new Dictionary<string, Dictionary<string, DisplayNotification>>();
            }

            if (!this[connection.ConnectionUri.ToString()].ContainsKey(plugin))
            {
                this[connection.ConnectionUri.ToString()][plugin] = new Dictionary<string, DisplayNotification>();
            }

            var current = this[connection.ConnectionUri.ToString()][plugin];

            var hasChanges = false;

            // ToArray copies the stale keys first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var key in current
                .Where(a => !notifications.Any(n => n.Id == a.Key))
                .Select(a => a.Key)
                .ToArray())
            {
                current.Remove(key);

                hasChanges = true;
            }

            foreach (var notification in notifications)
            {
                if (!current.ContainsKey(notification.Id))
                {
                    // Only new ids start as NotShown. Existing entries keep their state, and every
                    // entry is updated from the latest data.
                    current[notification.Id] = new DisplayNotification { State = NotificationState.NotShown };

                    hasChanges = true;
                }

                current[notification.Id].Update(manager, notification, connection, plugin);
            }

            // True only when an id was added or removed. Updates to existing entries alone return
            // false.
            return hasChanges;
        }
    }
}
