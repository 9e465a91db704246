using System;
using System.Text;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;

namespace TorroNix
{
    /// <summary>
    /// Handles DMS links to plugin connection addons.
    /// </summary>
    class PluginLinkHandler : ILinkHandler
    {
        private SystemConnection sysCon;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginLinkHandler"/> class
        /// </summary>
        /// <param name="connection">the system connection</param>
        public PluginLinkHandler(SystemConnection connection)
        {
            sysCon = connection;
        }

        /// <summary>
        /// Determines whether this instance of <see cref="PluginLinkHandler"/> can handle the specified link.
        /// </summary>
        /// <param name="handleName">The link's handle name.</param>
        /// <returns></returns>
        public bool CanProcessLink(string handleName)
        {
            // Only the ".conf" handle is accepted, compared case-insensitively; a null handle name
            // throws.
            return handleName.ToLower() == (".conf");
        }

        /// <summary>
        /// Processes the specified link.
        /// </summary>
        /// <param name="query">The link's query.</param>
        /// <param name="type">Determines where to open the link.</param>
        /// <param name="pwin">The parent window.</param>
        /// <param name="flags">Flags for processing the link.</param>
        public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin, LinkFlags flags)
        {
            string queryInternal = null;

            // Addons are only registered once plugin loading finishes, so the name lookup below
            // would miss them if this ran earlier; the wait is capped at 10000 ms.
            if (!this.sysCon.PluginLoadingTask.Wait(10000))
            {
                throw new Exception(tr._("Plugin loading timed out after 10 seconds."));
            }

            IConnectionAddon addon;
            try
            {
                // The query is URL-safe Base64 of UTF-8 text in the form "pluginName/rest"; a
                // query "QUJDL3g" would first be mapped to standard Base64 here. A missing slash
                // makes IndexOf return -1 and Substring throw, which is reported as a decode
                // failure below.
                string queryDecoded = Encoding.UTF8.GetString(Convert.FromBase64String(UtilityFunctions.UrlBase64ToBase64(query)));
                string plugin = queryDecoded.Substring(0, queryDecoded.IndexOf('/'));
                queryInternal = queryDecoded.Substring(queryDecoded.IndexOf('/') + 1);
                // A name with no registered addon yields null here rather than throwing, so the
                // null check after the try block reports it separately from decoding errors.
                addon = this.sysCon.GetAddonByName(plugin)?.Addon;
            }
            catch (Exception ex)
            {
                throw new Exception(tr._("Unable to decode and split the plugin link's query."), ex);
            }

            if (addon is null)
            {
                throw new Exception(tr._("The plugin for processing the link could not be found. It is not active or compatible."));
            }

            addon.ProcessLink(queryInternal, type, pwin);
        }
    }
}
