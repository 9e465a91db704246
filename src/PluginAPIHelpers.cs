using TorroNix;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorroNix
{
    /// <summary>
    /// Helper class with some converters etc.
    /// </summary>
    internal static class PluginAPIHelpers
    {
        /// <summary>
        /// Converts a DMSClient view mode to the interface the BaseItem.Visible property expects.
        /// </summary>
        /// <param name="mode">The view mode.</param>
        /// <returns></returns>
        public static ItemVisibility ToPlugin(this ViewMode mode)
        {
            switch (mode)
            {
                case ViewMode.TreeViewStructure: return ItemVisibility.TreeViewStructure;
                case ViewMode.ContentViewStructure: return ItemVisibility.ContentViewStructure;
                case ViewMode.ContentView: return ItemVisibility.ContentView;
                case ViewMode.ActionStructure: return ItemVisibility.ActionStructure;
                default: return ItemVisibility.None;
            }
        }

        /// <summary>
        /// Resolves an DMS item link.
        /// </summary>
        /// <param name="link">The DMS item link.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// </exception>
        public static Task<BaseItem> ResolveLink(string link)
        {
            if (string.IsNullOrEmpty(link))
                throw new Exception(tr._("Link is null or empty."));

            //remove a leading "DMS:" if present because it confuses the Uri parser (a plain "dms:/" link keeps its scheme)
            if (link.StartsWith(@"DMS:", StringComparison.CurrentCultureIgnoreCase) && !link.StartsWith(@"dms:/", StringComparison.CurrentCultureIgnoreCase))
                link = link.Substring(4);

            //parse link into Uri and get a/the connection from that
            Uri uri;
            try
            {
                uri = new Uri(link);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                throw new Exception(tr._("Error parsing DMS-Link '{0}'.", link), ex);
            }

            if (!uri.Scheme.Equals("dms", StringComparison.InvariantCultureIgnoreCase))
            {
                // The host's own links (MainActions.ToMelveVoURL, with or without "melvevo:") are read as
                // the link helper and the DMS link handler read them; an "id?version" is split as the handler does.
                if (!link.StartsWith(Constants.CV_PROTOCOL, StringComparison.CurrentCultureIgnoreCase) && !uri.Scheme.Equals(Constants.HTTP_PREFIX, StringComparison.InvariantCultureIgnoreCase) && !uri.Scheme.Equals(Constants.HTTPS_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(tr._("Invalid URI scheme '{0}'.", link));
                var resolved = LinkHelper.Instance.ResolveLink(null, link, null, false);
                if (resolved == null)
                    throw new Exception(tr._("Connection not available."));
                var id = (resolved.Handler as DMSLinkHandler)?.GetItemId(resolved.Query);
                if (id == null)
                    throw new Exception(tr._("Error parsing DMS-Link '{0}'.", link));
                var idParts = id.Split('?');
                return GetItemAsync(((DMSLinkHandler)resolved.Handler).Connection, idParts[0], idParts.Length > 1 ? idParts[1] : null);
            }

            // A valid link has at least the root segment, a location or scheme segment and the
            // final item segment.
            if (uri.Segments.Length < 3) //mindestens 'dms:/' + 'Locatio' + 'Path'
                throw new Exception(tr._("Error parsing DMS-Link '{0}'.", link));

            // man kann nun alle Fälle verarbeiten
            // sowohl "dms:/Location/Server=Host/Pfad/DATEI.DOC" als auch
            // "dms:/Location/Host/Pfad/DATEI.DOC"

            string[] arr = uri.Segments;
            bool foundsrv = false;
            string newLink = string.Empty;

            if (uri.Authority.Equals("Location", StringComparison.CurrentCultureIgnoreCase) &&
                new Regex(@"^Server=").IsMatch(arr[1]))
            {
                newLink = "dms:/";
                // The loop stops before the last segment, so the rebuilt link leaves out the item
                // name and points at the folder that identifies the connection.
                for (int i = 1; i < arr.Length - 1; i++)
                {
                    newLink += "/" + arr[i].TrimEnd('/');
                }
                foundsrv = true;
            }
            if (!foundsrv)
            {
                newLink = arr[1].TrimEnd('/') + "://" + uri.Authority;
                for (int i = 2; i < arr.Length - 1; i++)
                {
                    newLink += "/" + arr[i].TrimEnd('/');
                }
            }

            if (!Uri.IsWellFormedUriString(newLink, UriKind.Absolute))
                throw new Exception(tr._("Error parsing DMS-Link '{0}'.", link));

            Uri newUri = new Uri(newLink);
            string server;
            SystemConnection con = ConnectionManager.ConnectionForUri(newUri, out server);
            if (con == null)
                throw new Exception(tr._("Connection not available."));

            if (!con.Connected)
                throw new Exception(tr._("Selected connection not currently connected."));

            //setup parameters for item fetch
            string parentPath = arr[arr.Length - 1];
            string addressedVersion = null;
            if (!string.IsNullOrEmpty(uri.Query))
            {
                // The query without its leading '?' is used as the version identifier, so "?3"
                // requests version "3".
                addressedVersion = uri.Query.Substring(1);
            }
            return GetItemAsync(con, parentPath, addressedVersion);
        }

        // Fetches the item and, for a file item, the addressed version.
        private static Task<BaseItem> GetItemAsync(SystemConnection con, string parentPath, string addressedVersion)
        {
            var itemTask = con.GetItemAsync(parentPath);
            if (itemTask == null)
                throw new Exception(tr._("Item not found"));

            // Version lookup is attempted only for file items; any other item is returned as
            // resolved, even when a version was requested.
            return itemTask.ContinueWith(t =>
            {
                BaseItem item = t.Result;
                // If the item fetch fails, reading the task result throws an AggregateException,
                // and the returned task faults with it.
                if (!string.IsNullOrEmpty(addressedVersion) && item is FileItem)
                {
                    var versionInfo = con.GetVersion(parentPath, addressedVersion, false);
                    if (versionInfo == null)
                        throw new Exception(tr._("Version not found"));
                    else
                        item = new VersionItem(con, versionInfo, item);
                }
                return item;
            });
        }
    }
}
