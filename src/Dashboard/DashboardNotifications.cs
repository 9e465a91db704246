/*
 * Turns a connection's dashboard entries into connection notifications, with each entry's main and
 * extra actions as notification actions. GetNotifications rebuilds the list only when the
 * dashboard's last-changed time differs from the stored one or a new day has begun. The caller
 * keeps the token between calls, and it carries that state as a TokenClass. When nothing needs
 * rebuilding, the method returns null with hasChanged false.
 */
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Dashboard
{
    /// <summary>
    /// Connection notification for Dasboard entries
    /// </summary>
    internal class DashboardNotifications
    {

        /// <summary>
        /// Holds state between calls through the caller's token; the MinValue defaults make the
        /// first call always rebuild.
        /// </summary>
        class TokenClass
        {
            public DateTime LastDay { get; set; } = DateTime.MinValue;

            public DateTime LastDashboardChange { get; set; } = DateTime.MinValue;
        }

        class DashboardNotification : IConnectionNotification
        {

            public DashboardNotification(SystemConnection connection, IDashboardEntry entry )
            {
                var url = connection;

                this.Description = entry.Description;
                this.DisplayDate = entry.DisplayDate;
                // Uses NotifyFrom as the due date, falling back to ShowFrom when NotifyFrom is
                // null.
                this.DueDate = entry.NotifyFrom ?? entry.ShowFrom;
                this.Title = entry.Title + " (" + entry.Application + ")";

                // An empty or null NotificationId falls back to the entry's Id as text.
                this.Id = string.IsNullOrEmpty(entry.NotificationId) ? entry.Id.ToString() : entry.NotificationId;
                // Application order goes in the high bits and title order in the low 16 bits; for
                // example, application 2 and title 5 give 2<<16 = 131072, then 131072|5 = 131077.
                this.SortValue = entry.ApplicationSortOrder << 16;
                this.SortValue = this.SortValue | ( entry.TitleSortOrder & 0xffff);

                var collection = new List< IConnectionNotificationAction>();
                // The main action comes first and is marked as the default, followed by any
                // additional actions in their given order.
                if(entry.Data?.MainAction != null)
                {
                    collection.Add(new DashboardNotificationAction(url, entry.Data.MainAction, true));
                }

                if (entry.Data?.AdditionalActions != null)
                {
                    collection.AddRange(entry.Data.AdditionalActions.Select((a) => new DashboardNotificationAction(url, a)));
                }

                this.Actions = collection;
            }

            public IEnumerable<IConnectionNotificationAction> Actions { get; set; }

            public string Description { get; set; }

            public int? SortValue { get; private set; }

            public DateTime? DisplayDate { get; set; }
            public DateTime DueDate { get; set; }
            public string Id { get; set; }
            public string Title { get; set; }
        }

        class DashboardNotificationAction : IConnectionNotificationAction
        {
            public DashboardNotificationAction(SystemConnection connection, IDashboardEntryAction action, bool isDefault = false)
            {
                // A null link becomes an empty string, and each {{SERVERURI}} placeholder is
                // replaced with LinkHelper's value for this connection.
                this.ActionLink = (action.Link ?? "").Replace( "{{SERVERURI}}", LinkHelper.Instance.GetServerUriReplacement(connection));
                this.DisplayName = action.Name;
                this.IsDefault = isDefault;
            }

            public string ActionLink { get; private set; }

            public bool IsDefault { get; private set; }

            public string DisplayName { get; set; }
        }


        public DashboardNotifications()
        {

        }

        /// <summary>
        /// Without dashboard permission, returns null with hasChanged false and leaves the token
        /// untouched.
        /// </summary>
        public static IEnumerable<IConnectionNotification> GetNotifications(SystemConnection connection, ref object token, out bool hasChanged)
        {
            if (!connection.Configuration.Permissions.Contains(DMSConnection.DASHBOARD))
            {
                hasChanged = false;
                return null;
            }

            var tk = (token as TokenClass) ?? new TokenClass();

            hasChanged = false;
            var dbDate = connection.ContentConnection.GetDashboardLastChanged();
            // Skips only when the change time matches and the list was already built today, so a
            // new day still rebuilds and entries whose notify date has now arrived are picked up.
            if (tk.LastDashboardChange == dbDate)
            {
                if (tk.LastDay >= DateTime.Now.Date)
                {
                    hasChanged = false;
                    return null;
                }
            }

            hasChanged = true;
            List<IConnectionNotification> notifications = new List<IConnectionNotification>();

            // Only entries whose notify date falls on or before today are turned into
            // notifications.
            var tomorrow = DateTime.Today.AddDays(1);
            foreach( var notification in connection.ContentConnection.GetDashboard().Queryable.Where( (xx) => xx.NotifyFrom < tomorrow ) )
            {
                notifications.Add(new DashboardNotification(connection, notification));
            }

            // The token is updated only after the list is built, so an exception during the query
            // leaves the old state and the next call tries again.
            tk.LastDashboardChange = dbDate;
            tk.LastDay = DateTime.Today;
            // Writes the token back so that a caller who passed null receives the new TokenClass.
            token = tk;
            return notifications;
        }
    }
}
