/*
 * Keeps per-server arrays of Outlook and Office action links, with each server found by its
 * connection URI string. Update merges one plugin's JSON configuration into one server's Outlook
 * or Office array: that plugin's old entries are removed, the parsed entries are added, and the
 * array is sorted by plugin name. Document and mail operations become links to folders where the
 * user holds ModifyContent, while other plugins' entries are stored as parsed with the plugin name
 * stamped on them. A server left with no actions is dropped.
 */
using MelnoTec.DMS;
using MelnoTec.DMS.Connection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Config
{
    internal class OutlookAddInActionsCollection
    {
        /// <summary>
        /// Update needs this set to a list, because the constructor leaves it null and LINQ rejects
        /// a null source.
        /// </summary>
        private List<OfficeAddinServerActionsCollection> _servers;

        public OutlookAddInActionsCollection()
        {
        }

        public List<OfficeAddinServerActionsCollection> Servers
        {
            get
            {
                return this._servers;
            }
            set
            {
                this._servers = value;
            }
        }

        /// <summary>
        /// The outlook flag picks which array is rebuilt; a server entry is created and appended
        /// when no URI matches, and it may be removed again at the end if both arrays are empty.
        /// </summary>
        internal void Update(SystemConnection connection, string plugInName, bool outlook, string configString)
        {
            var officeConnection = Servers.FirstOrDefault(f => f.Uri == connection.ConnectionUri.ToString());
            if (officeConnection == null)
            {
                officeConnection = new OfficeAddinServerActionsCollection();
                officeConnection.Uri = connection.ConnectionUri.ToString();
                officeConnection.Name = connection.Name;
                this.Servers.Add(officeConnection);
            }
            // In the Office branch, MailOperations also goes to OfficeAddInCreateLink, which only
            // clears DocumentOperations entries.
            if (plugInName == "DocumentOperations" || plugInName == "MailOperations")
            {
                if (outlook)
                {
                    officeConnection.OutlookActions = OutlookAddInCreateLink(officeConnection.OutlookActions, connection, configString);
                }
                else
                {
                    officeConnection.OfficeActions = OfficeAddInCreateLink(officeConnection.OfficeActions, connection, configString);
                }
            }
            else
            {
                if (outlook)
                {
                    officeConnection.OutlookActions = CreateConfigItems(officeConnection.OutlookActions, plugInName, connection, configString);
                }
                else
                {
                    officeConnection.OfficeActions = CreateConfigItems(officeConnection.OfficeActions, plugInName, connection, configString);
                }
            }
            if ((officeConnection.OutlookActions == null || officeConnection.OutlookActions.Length == 0) &&
                (officeConnection.OfficeActions == null || officeConnection.OfficeActions.Length == 0))
            {
                //wenn die Verbindung keine Funktionen enthält, wird sie gleich entfernt
                if (this.Servers.Contains(officeConnection))
                {
                    this.Servers.Remove(officeConnection);
                }
            }
        }

        /// <summary>
        /// Copies the current array, drops every DocumentOperations and MailOperations entry, then
        /// adds one link per configured folder that exists and grants ModifyContent. Each link is
        /// created for "DocumentOperations", whichever of the two plugins called.
        /// </summary>
        private OutlookActionLinkModel[] OutlookAddInCreateLink(System.Collections.IEnumerable actions, SystemConnection connection, string configString)
        {
            var actionsList = actions != null ? new List<OutlookActionLinkModel>(actions.Cast<OutlookActionLinkModel>()) : new List<OutlookActionLinkModel>();
            // Walking backwards keeps RemoveAt from shifting entries that have not been checked
            // yet.
            for (int i = actionsList.Count - 1; i >= 0; i--)
            {
                if (actionsList[i].PlugInName == "DocumentOperations" || actionsList[i].PlugInName == "MailOperations")
                {
                    actionsList.RemoveAt(i);
                }
            }
            try
            {
                // Malformed JSON, or JSON "null" (which makes foreach throw), is swallowed by the
                // catch. The old entries stay removed, and only links added before the failure are
                // kept.
                foreach (var action in Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<DMSOutlookActionLinkModel>>(configString))
                {
                    var folder = connection.GetFolder(action.ItemId);
                    if (folder != null && folder.Credentials.Contains(MelnoTec.DMS.Connection.Types.Credential.ModifyContent))
                    {
                        var item = action.GetActionLinkModel();
                        item.ActionLink = ActionLink.CreateLink(connection, action.GenerateLinkData(), "DocumentOperations");
                        actionsList.Add(item);
                    }
                }
            }
            catch { }

            actionsList.Sort(OutlookActionItemsComparer);
            return actionsList.ToArray();
        }

        /// <summary>
        /// Same flow as the Outlook variant, but only DocumentOperations entries are cleared before
        /// the parsed folders are added.
        /// </summary>
        private OfficeActionLinkModel[] OfficeAddInCreateLink(System.Collections.IEnumerable actions, SystemConnection connection, string configString)
        {
            var actionsList = actions != null ? new List<OfficeActionLinkModel>(actions.Cast<OfficeActionLinkModel>()) : new List<OfficeActionLinkModel>();
            for (int i = actionsList.Count - 1; i >= 0; i--)
            {
                if (actionsList[i].PlugInName == "DocumentOperations")
                {
                    actionsList.RemoveAt(i);
                }
            }
            try
            {
                foreach (var action in Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<DMSOfficeActionLinkModel>>(configString))
                {
                    var folder = connection.GetFolder(action.ItemId);
                    if (folder != null && folder.Credentials.Contains(MelnoTec.DMS.Connection.Types.Credential.ModifyContent))
                    {
                        var item = action.GetActionLinkModel();
                        item.ActionLink = ActionLink.CreateLink(connection, action.GenerateLinkData(), "DocumentOperations");
                        actionsList.Add(item);
                    }
                }
            }
            catch { }

            actionsList.Sort(OfficeActionItemsComparer);
            return actionsList.ToArray();
        }

        /// <summary>
        /// Example: existing plugin names [A, B, null] with plugInName B and two parsed entries
        /// give [A] after removal and then [A, B, B] after stamping and sorting. Entries with a
        /// null plugin name are always discarded here.
        /// </summary>
        private OutlookActionLinkModel[] CreateConfigItems(IEnumerable<OutlookActionLinkModel> actions, string plugInName, SystemConnection connection, string configString)
        {
            var actionsList = actions != null ? new List<OutlookActionLinkModel>(actions) : new List<OutlookActionLinkModel>();
            for (int i = actionsList.Count - 1; i >= 0; i--)
            {
                if (actionsList[i].PlugInName == null || actionsList[i].PlugInName == plugInName)
                {
                    actionsList.RemoveAt(i);
                }
            }
            try
            {
                foreach (var action in Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<OutlookActionLinkModel>>(configString))
                {
                    action.PlugInName = plugInName;
                    actionsList.Add(action);
                }
            }
            catch { }

            actionsList.Sort(OutlookActionItemsComparer);
            return actionsList.ToArray();
        }

        /// <summary>
        /// Office counterpart of the Outlook overload, with the same removal, stamping and
        /// swallowed parse failures.
        /// </summary>
        private OfficeActionLinkModel[] CreateConfigItems(IEnumerable<OfficeActionLinkModel> actions, string plugInName, SystemConnection connection, string configString)
        {
            var actionsList = actions != null ? new List<OfficeActionLinkModel>(actions) : new List<OfficeActionLinkModel>();
            for (int i = actionsList.Count - 1; i >= 0; i--)
            {
                if (actionsList[i].PlugInName == null || actionsList[i].PlugInName == plugInName)
                {
                    actionsList.RemoveAt(i);
                }
            }
            try
            {
                foreach (var action in Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<OfficeActionLinkModel>>(configString))
                {
                    action.PlugInName = plugInName;
                    actionsList.Add(action);
                }
            }
            catch { }

            actionsList.Sort(OfficeActionItemsComparer);
            return actionsList.ToArray();
        }

        /// <summary>
        /// Null items sort last, then items with a null plugin name, then the rest by
        /// culture-sensitive CompareTo. List.Sort is not stable, so the order among equal names is
        /// not kept.
        /// </summary>
        private int OutlookActionItemsComparer(OutlookActionLinkModel a, OutlookActionLinkModel b)
        {
            if (a == null)
            {
                return b == null ? 0 : 1;
            }
            else if (b == null)
            {
                return -1;
            }
            if (a.PlugInName == null)
            {
                return b.PlugInName == null ? 0 : 1;
            }
            else if (b.PlugInName == null)
            {
                return -1;
            }
            return a.PlugInName.CompareTo(b.PlugInName);
        }

        /// <summary>
        /// Same ordering rule as the Outlook comparer, applied to Office entries.
        /// </summary>
        private int OfficeActionItemsComparer(OfficeActionLinkModel a, OfficeActionLinkModel b)
        {
            if (a == null)
            {
                return b == null ? 0 : 1;
            }
            else if (b == null)
            {
                return -1;
            }
            if (a.PlugInName == null)
            {
                return b.PlugInName == null ? 0 : 1;
            }
            else if (b.PlugInName == null)
            {
                return -1;
            }
            return a.PlugInName.CompareTo(b.PlugInName);
        }
    }
}
