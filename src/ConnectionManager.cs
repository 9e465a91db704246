/*
 * Keeps the process-wide registry of cloud, server and PAC connections, each mapped to the
 * settings record that persists it. The cloud and server lists are built lazily under a shared
 * lock from two sources: an ini file next to the executable, whose entries are read-only, and the
 * user application settings, whose entries are editable. ResetConnections clears the lists so the
 * next getter rebuilds them. The add, update and remove methods change the dictionaries, then
 * write the editable lists back into the application settings and save. InitConnections must run
 * first: it loads the connection-id maps, builds the lists, starts mDNS discovery (which can add
 * temporary servers) and then chooses the global settings connection, which is cached and stored
 * in the user settings ini.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using MelnoTec.DMS.Connection;
using System.Windows.Forms;
using MelnoTec.Common;
using MelnoTec.SME.GUI;
using System.Collections;
using System.Configuration;
using System.IO;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection.Exceptions;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using Makaretu.Dns;
using System.Collections.Concurrent;
using System.Resources;
using TorroNix;

namespace TorroNix
{
    internal partial class ConnectionManager
    {
        /// <summary>Section, key and value names of the server ini and the user settings ini, auto-discovery states, permission names.</summary>
        private static class Constants
        {
            public const string VAL_SERVER = "server", VAL_CLOUD = "cloud";
            public const string KEY_NAME = "Name", KEY_URI = "Uri", KEY_AUTOCONNECT = "AutoConnect", KEY_SHOWNOTIFICATIONS = "ShowNotifications",
                KEY_DONORMALIZEPHONE = "DoNormalizePhone", KEY_CONNECTION_IDS = "ConnectionIds", KEY_GLOBAL_SETTINGS_CANDIDATE = "GlobalSettingsCandidate",
                KEY_LOCAL_LOGIN = "LocalLogin", KEY_ALIASES = "Aliases", CONNECTION_IDS_SEPARATOR = ",";
            public const string INI_GENERAL_SECTION = "General", INI_GLOBAL_SETTINGS_CONNECTION = "GlobalSettingsConnection", INI_UNDEFINED_SETTINGS_CONNECTION = "undefined";
            /// <summary>
            /// AutoDiscoveryState values. 0 marks a server that did not come from discovery, such
            /// as one added by hand. 1 marks a server added by mDNS discovery that has not
            /// connected yet. 2 marks such a server after UpdateConnection saw it connected.
            /// </summary>
            public const int AUTO_DISCOVERY_NO = 0, AUTO_DISCOVERY_TEMP = 1, AUTO_DISCOVERY_FOUND = 2;
            /// <summary>
            /// A connection counts as licensed only when its configuration lacks SALES.
            /// GLOBAL_SETTINGS is required before a connection can offer global settings.
            /// </summary>
            public const string PERMISSION_SALES = "SALES", PERMISSION_GLOBAL_SETTINGS = "GLOBAL_SETTINGS";
        }
        /// <summary>
        /// Each dictionary maps a live SystemConnection to the config record it is saved from. The
        /// dictionaries are null until the first getter call and again after ResetConnections.
        /// </summary>
        static Dictionary<SystemConnection, CloudConfig> CloudConnectionList = null;
        static Dictionary<SystemConnection, ServerConfig> ServerList = null;
        static Dictionary<SystemConnection, PacFavorite> PACList = null;

        /// <summary>
        /// Per-user maps from a cloud ClientId or a server Uri to a connection id. UpdateConnection
        /// records ids here for read-only ini entries, because those entries have no user-saved
        /// config of their own.
        /// </summary>
        static StringDict ServerConnectionIds = null;
        static StringDict CloudConnectionIds = null;


        /// <summary>
        /// Taken by the list getters, ResetConnections, RemoveConnection and both discovery
        /// handlers.
        /// </summary>
        static object LockObj = new object();
        /// <summary>
        /// Non-null once LookForServers has started discovery, which keeps it from starting a
        /// second time.
        /// </summary>
        static MulticastService MulticastService = null;
        static readonly DomainName ServiceName = new DomainName("_cdms._tcp.local");
        /// <summary>
        /// Cached by UpdateLicenseState; null means the licence state has not been computed yet.
        /// </summary>
        static bool? _isLicensedMachine = null;
        static short? _licensedMaxAttachments = null;
        /// <summary>
        /// Identifier of the global settings connection: the connection's ConnectionUri string, or
        /// "undefined" for none. Null until it is read from the ini or set.
        /// </summary>
        static string CurrentGlobalSettingsConnection = null;
        internal static bool GlobalSettingsConnectionIsEditable = true;
        /// <summary>
        /// Completed by the first parsed mDNS message and never replaced, so only the first wait in
        /// LookForServers can block.
        /// </summary>
        static TaskCompletionSource<bool> _connectionLookForServers = new TaskCompletionSource<bool>();

        /// <summary>
        /// Initializes Connection objects for Servers (defined in Options) and PAC favourites
        /// </summary>
        public static void InitConnections()
        {
            // Initializes the connection API with the app domain's friendly name before any
            // connection object is created below.
            MelnoTec.DMS.Connection.DMSConnection.InitializeAPI(System.AppDomain.CurrentDomain.FriendlyName);
            // The settings hold null when nothing has been saved yet. An empty map lets later
            // lookups call Any without null checks.
            ServerConnectionIds = TorroNix.Properties.Settings.Default.ServerConnectionIds ?? new StringDict();
            CloudConnectionIds = TorroNix.Properties.Settings.Default.CloudConnectionIds ?? new StringDict();

            // Order matters here. The lists must exist before LookForServers reads
            // ServerList.Count and its handlers search ServerList, and before
            // EnsureGlobalSettingsAreSet ranks them. The return values are discarded because the
            // calls are made only to fill the caches.
            GetCloudConnections();
            GetServers();
            GetPACS();
            LookForServers();
            EnsureGlobalSettingsAreSet();

        }

        /// <summary>
        /// Returns list of all cloud conncetions
        /// </summary>
        /// <returns>cloud connections</returns>
        public static IEnumerable<SystemConnection> GetCloudConnections()
        {

            // Locking lets only one caller build the list when several ask for it for the first
            // time.
            lock (LockObj)
            {
                if (CloudConnectionList == null)
                {
                    CloudConnectionList = new Dictionary<SystemConnection, CloudConfig>();

                    // The ini path is the executable's directory plus the executable's name
                    // without extension plus " Server ini". For example, C:\App\Foo.exe reads
                    // C:\App\Foo Server ini.
                    var config = new MelnoTec.Common.IniConfig(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " Server ini");
                    int serversToAdd = 0;
                    foreach (var s in config.Sections)
                    {
                        if (s.Name.StartsWith(Constants.VAL_CLOUD, StringComparison.CurrentCultureIgnoreCase))
                        {
                            serversToAdd++;
                        }
                    }



                    foreach (var s in config.Sections)
                    {
                        // A section qualifies when its name starts with "cloud" in any case, such
                        // as "Cloud1", and has non-empty Name and Uri values.
                        if (s.Name.StartsWith(Constants.VAL_CLOUD, StringComparison.CurrentCultureIgnoreCase) && !string.IsNullOrEmpty(s[Constants.KEY_NAME].Value) && !string.IsNullOrEmpty(s[Constants.KEY_URI].Value))
                        {
                            // The ini Uri value goes into the same constructor argument that
                            // user-defined clouds below fill with their ClientId.
                            var tmp = new CloudConnection(s[Constants.KEY_NAME].Value, s[Constants.KEY_URI].Value, Helper.AppId, Helper.RedirectorDict, null, Helper.GetLanguageSettings());
                            var sysConn = new SystemConnection(tmp);
                            // Read-only entries are never written back to settings.
                            // UpdateConnection only records their ids, and RemoveConnection
                            // returns without removing them.
                            sysConn.ReadOnly = true;
                            tmp.LocalLogin = true;

                            // Each optional flag is set only when its key is present; otherwise
                            // the SystemConnection keeps its default.
                            if (s.HasValue(Constants.KEY_AUTOCONNECT))
                                sysConn.AutoConnect = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_AUTOCONNECT].Value);

                            if (s.HasValue(Constants.KEY_SHOWNOTIFICATIONS))
                                sysConn.ShowNotifications = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_SHOWNOTIFICATIONS].Value);

                            if (s.HasValue(Constants.KEY_DONORMALIZEPHONE))
                                sysConn.DoPhoneLookup = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_DONORMALIZEPHONE].Value);

                            if (s.HasValue(Constants.KEY_DONORMALIZEPHONE))
                                sysConn.DoPhoneLookup = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_DONORMALIZEPHONE].Value);

                            // The id list is comma separated, trimmed, with empty entries dropped.
                            // For example, " a, ,b " becomes ["a","b"].
                            List<string> ids = new List<string>();
                            if (s.HasValue(Constants.KEY_CONNECTION_IDS))
                                ids = s[Constants.KEY_CONNECTION_IDS].Value.Split(new string[] { Constants.CONNECTION_IDS_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList();

                            if (s.HasValue(Constants.KEY_GLOBAL_SETTINGS_CANDIDATE))
                            {
                                // Numbers outside the enum's range fall back to
                                // IniCandidateForGlobalSettings. For example, 99 or -1 becomes
                                // IniCandidate, while 0 up to UserCandidate is kept as given.
                                GlobalSettingsState state = (GlobalSettingsState)Convert.ToInt32(s[Constants.KEY_GLOBAL_SETTINGS_CANDIDATE].Value);
                                if ((int)state < 0 || (int)state > (int)GlobalSettingsState.UserCandidateForGlobalSettings)
                                    state = GlobalSettingsState.IniCandidateForGlobalSettings;

                                sysConn.GlobalSettingsState = state;
                            }
                            else
                            {
                                // Without the key, the connection ranks among the ini candidates
                                // in GetGlobalSettingsPrioritizedConnections.
                                sysConn.GlobalSettingsState = GlobalSettingsState.IniCandidateForGlobalSettings;
                            }


                            sysConn.RegisterRoot();
                            CloudConnectionList[sysConn] = new CloudConfig
                            {
                                ConnectionIds = ids,
                            };
                        }
                    }

                    // User clouds are read only when custom clouds are allowed. Each one keeps its
                    // own settings record as the dictionary value, so later edits write back to
                    // that same record.
                    if (Helper.CustomCloudAllowed && TorroNix.Properties.Settings.Default.Clouds != null)
                    {
                        foreach (CloudConfig cloudConfig in TorroNix.Properties.Settings.Default.Clouds)
                        {
                            // Entries without a name or client id are skipped. Because the saved
                            // cloud list is rebuilt only from this dictionary, such entries are
                            // absent from the next save.
                            if (!string.IsNullOrEmpty(cloudConfig.Name) && !string.IsNullOrEmpty(cloudConfig.ClientId))
                            {
                                var tmp = new CloudConnection(cloudConfig.Name, cloudConfig.ClientId, Helper.AppId, Helper.RedirectorDict, null, Helper.GetLanguageSettings());
                                var sysConn = new SystemConnection(tmp);
                                sysConn.AutoConnect = cloudConfig.AutoConnect;
                                sysConn.ShowNotifications = cloudConfig.ShowNotifications;
                                sysConn.DoPhoneLookup = cloudConfig.DoPhoneLookup;
                                sysConn.ReadOnly = false;
                                tmp.LocalLogin = true;
                                sysConn.RegisterRoot();
                                CloudConnectionList[sysConn] = cloudConfig;
                            }
                        }
                    }


                }
                // ToArray returns a copy of the keys, so callers can enumerate it while the
                // dictionary changes under the lock.
                return CloudConnectionList.Keys.ToArray();
            }
        }

        /// <summary>
        /// Resets all connections
        /// </summary>
        public static void ResetConnections()
        {
            // Only the three lists are cleared. The id maps, the discovery service and the cached
            // global settings value are kept.
            lock (LockObj)
            {
                ServerList = null;
                PACList = null;
                CloudConnectionList = null;
                // Reload drops unsaved in-memory settings, so the next getters rebuild the lists
                // from what was last saved.
                TorroNix.Properties.Settings.Default.Reload();
            }
        }

        /// <summary>
        /// Builds and returns the server list the same way as the cloud list. Sections must start
        /// with "server", and their Uri must also be a well-formed absolute URI.
        /// </summary>
        public static IEnumerable<SystemConnection> GetServers()
        {

            lock (LockObj)
            {
                if (ServerList == null)
                {
                    ServerList = new Dictionary<SystemConnection, ServerConfig>();

                    var config = new MelnoTec.Common.IniConfig(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " Server ini");
                    int serversToAdd = 0;
                    foreach (var s in config.Sections)
                    {
                        if (s.Name.StartsWith(Constants.VAL_SERVER, StringComparison.CurrentCultureIgnoreCase))
                        {
                            serversToAdd++;
                        }
                    }



                    foreach (var s in config.Sections)
                    {
                        if (s.Name.StartsWith(Constants.VAL_SERVER, StringComparison.CurrentCultureIgnoreCase) && !string.IsNullOrEmpty(s[Constants.KEY_NAME].Value) && !string.IsNullOrEmpty(s[Constants.KEY_URI].Value) && Uri.IsWellFormedUriString(s[Constants.KEY_URI].Value, UriKind.Absolute))
                        {
                            var tmp = new MelnoTec.DMS.Connection.ServerConnection(s[Constants.KEY_NAME].Value, s[Constants.KEY_URI].Value, Helper.AppId, null, Helper.GetLanguageSettings(), null);
                            var sysConn = new SystemConnection(tmp);
                            sysConn.ReadOnly = true;

                            // LocalLogin comes from the ini only for servers. Ini clouds always
                            // set it to true.
                            if (s.HasValue(Constants.KEY_LOCAL_LOGIN))
                                tmp.LocalLogin = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_LOCAL_LOGIN].Value);

                            if (s.HasValue(Constants.KEY_ALIASES))
                            {
                                // Aliases are separated by semicolons, and malformed ones are
                                // dropped. ConnectionForUri matches a request URI against these as
                                // well as the main Uri.
                                foreach (var uri in s[Constants.KEY_ALIASES].Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                                    {
                                        sysConn.UriAliases.Add(uri);
                                    }
                                }
                            }

                            if (s.HasValue(Constants.KEY_AUTOCONNECT))
                                sysConn.AutoConnect = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_AUTOCONNECT].Value);

                            var ids = new List<string>();
                            if (s.HasValue(Constants.KEY_CONNECTION_IDS))
                                ids = s[Constants.KEY_CONNECTION_IDS].Value.Split(new string[] { Constants.CONNECTION_IDS_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList();

                            if (s.HasValue(Constants.KEY_SHOWNOTIFICATIONS))
                                sysConn.ShowNotifications = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_SHOWNOTIFICATIONS].Value);

                            if (s.HasValue(Constants.KEY_DONORMALIZEPHONE))
                                sysConn.DoPhoneLookup = MelnoTec.Common.UtilityFunctions.ToBool(s[Constants.KEY_DONORMALIZEPHONE].Value);

                            if (s.HasValue(Constants.KEY_GLOBAL_SETTINGS_CANDIDATE))
                            {
                                GlobalSettingsState state = (GlobalSettingsState)Convert.ToInt32(s[Constants.KEY_GLOBAL_SETTINGS_CANDIDATE].Value);
                                if ((int)state < 0 || (int)state > (int)GlobalSettingsState.UserCandidateForGlobalSettings)
                                    state = GlobalSettingsState.IniCandidateForGlobalSettings;

                                sysConn.GlobalSettingsState = state;
                            }
                            else
                            {
                                sysConn.GlobalSettingsState = GlobalSettingsState.IniCandidateForGlobalSettings;
                            }


                            sysConn.RegisterRoot();
                            ServerList[sysConn] = new ServerConfig
                            {
                                ConnectionIds = ids,
                            };
                        }
                    }

                    // The user's own servers are read only when custom servers are allowed. The
                    // settings record becomes the value and carries the saved AutoDiscoveryState.
                    if (TorroNix.Properties.Settings.Default.Servers != null && Helper.CustomServersAllowed)
                    {
                        foreach (var server in TorroNix.Properties.Settings.Default.Servers)
                        {
                            if (!string.IsNullOrEmpty(server.Name) && !string.IsNullOrEmpty(server.Uri) && Uri.IsWellFormedUriString(server.Uri, UriKind.Absolute))
                            {
                                var tmp = new SystemConnection(new MelnoTec.DMS.Connection.ServerConnection(server.Name, server.Uri, Helper.AppId, null, Helper.GetLanguageSettings(), null));
                                tmp.AutoConnect = server.AutoConnect;
                                tmp.ShowNotifications = server.ShowNotifications;
                                tmp.DoPhoneLookup = server.DoPhoneLookup;
                                tmp.ReadOnly = false;
                                tmp.RegisterRoot();
                                ServerList[tmp] = server;
                            }
                        }
                    }


                }
                return ServerList.Keys.ToArray();
            }
        }

        /// <summary>
        /// Builds the PAC list from the favourites when PAC is allowed. It returns the dictionary's
        /// live key collection rather than a copy, unlike the other two getters.
        /// </summary>
        public static IEnumerable<SystemConnection> GetPACS()
        {
            if (PACList == null)
            {
                PACList = new Dictionary<SystemConnection, PacFavorite>();
                if (TorroNix.Properties.Settings.Default.PacFavorites != null && Helper.PACAllowed)
                {
                    foreach (var pf in TorroNix.Properties.Settings.Default.PacFavorites)
                    {
                        // A PAC connection is made from a favourite's file and project, with no
                        // check of either value.
                        var tmp = new SystemConnection(new MelnoTec.DMS.Connection.PACConnection(pf.File, pf.Project, Helper.AppId));
                        tmp.RegisterRoot();
                        PACList[tmp] = pf;
                    }
                }
            }
            return PACList.Keys;
        }

        /// <summary>
        /// Wraps a new server connection, stores it with a fresh config and saves the user server
        /// list. CloudConnectionList and ServerList must already be built, because both are
        /// dereferenced.
        /// </summary>
        public static SystemConnection AddServer(MelnoTec.DMS.Connection.ServerConnection conn, int autoDiscovery = 0)
        {
            var config = new ServerConfig();
            config.Name = conn.Name;
            config.Uri = conn.Uri;
            // Only the very first connection auto-connects: with 0 clouds and 0 servers this gives
            // true, and with any existing connection it gives false.
            config.AutoConnect = (CloudConnectionList.Count + ServerList.Count) == 0;
            config.ShowNotifications = false;
            config.DoPhoneLookup = false;
            config.ConnectionIds = new List<string>() { conn.ConnectionId };
            // 0 for a server added by hand; AutoDiscovery_AddOrSet passes 1.
            config.AutoDiscoveryState = autoDiscovery;

            var sc = new SystemConnection(conn);
            sc.AutoConnect = config.AutoConnect;
            sc.ShowNotifications = config.ShowNotifications;
            sc.DoPhoneLookup = config.DoPhoneLookup;


            sc.RegisterRoot();
            ServerList[sc] = config;
            // The saved list is rebuilt from the whole dictionary through GetUpdatedServerList's
            // filter. A temporary server (state 1), or one that is not a user candidate, stays in
            // memory and is not saved.
            TorroNix.Properties.Settings.Default.Servers = GetUpdatedServerList();
            TorroNix.Properties.Settings.Default.Save();

            return sc;
        }

        /// <summary>
        /// Looks up an existing cloud connection by ClientId. On a miss it returns a new
        /// SystemConnection that is not yet registered or stored, with isNew set to true;
        /// AddCloudConnection can then keep it.
        /// </summary>
        public static SystemConnection GetCloudConnection(MelnoTec.DMS.Connection.CloudConnection conn, out bool isNew)
        {
            isNew = false;
            SystemConnection sc = null;
            if (GetCloudConnections().Any(a => a.ClientId == conn.ClientId))
            {
                sc = GetCloudConnections().FirstOrDefault(a => a.ClientId == conn.ClientId);
            }
            else
            {
                isNew = true;
                sc = new SystemConnection(conn);
            }
            return sc;
        }

        /// <summary>
        /// Stores an already-built SystemConnection, for example from GetCloudConnection, with a
        /// new config and saves the cloud list. Of the config's flags, only AutoConnect is copied
        /// onto the connection.
        /// </summary>
        public static void AddCloudConnection(SystemConnection sc, MelnoTec.DMS.Connection.CloudConnection conn)
        {
            var config = new CloudConfig();
            config.Name = conn.Name;
            config.ClientId = conn.ClientId;
            config.AutoConnect = (CloudConnectionList.Count + ServerList.Count) == 0;
            config.ShowNotifications = false;
            config.DoPhoneLookup = false;
            config.ConnectionIds = new List<string>() { conn.ConnectionId };
            sc.AutoConnect = config.AutoConnect;

            sc.RegisterRoot();
            CloudConnectionList[sc] = config;
            TorroNix.Properties.Settings.Default.Clouds = GetUpdatedCloudList();
            TorroNix.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Stores a PAC connection as a favourite, starts a new session on it after registration,
        /// and saves the favourites unfiltered.
        /// </summary>
        public static SystemConnection AddPAC(MelnoTec.DMS.Connection.PACConnection conn)
        {
            var config = new PacFavorite();
            config.Project = conn.Name;
            config.File = conn.Filename;
            config.ConnectionIds = new List<string>() { conn.ConnectionId };

            var sc = new SystemConnection(conn);

            sc.RegisterRoot();
            conn.DoNewSession();
            PACList[sc] = config;
            TorroNix.Properties.Settings.Default.PacFavorites = GetUpdatedPACList();
            TorroNix.Properties.Settings.Default.Save();

            return sc;
        }

        /// <summary>
        /// Returns true when the connection's current ConnectionId is known in any of five places.
        /// These are the two key maps, matched by ClientId or Uri as key and the id as value, or
        /// the id list of the connection's own config in the server, cloud or PAC dictionary.
        /// </summary>
        public static bool HasConnectionId(SystemConnection conn)
        {
            //Check CloudConnectionIds
            if (CloudConnectionIds.Any(a => a.Key == conn.ClientId && a.Value == conn.ConnectionId))
                return true;

            //Check ServerConnectionIds
            if (ServerConnectionIds.Any(a => a.Key == conn.Uri && a.Value == conn.ConnectionId))
                return true;

            //Serverlist
            if (ServerList.ContainsKey(conn) && ServerList[conn].ConnectionIds.Contains(conn.ConnectionId))
                return true;

            //Cloudlist
            if (CloudConnectionList.ContainsKey(conn) && CloudConnectionList[conn].ConnectionIds.Contains(conn.ConnectionId))
                return true;

            //PAClist
            if (PACList.ContainsKey(conn) && PACList[conn].ConnectionIds.Contains(conn.ConnectionId))
                return true;

            return false;
        }

        /// <summary>
        /// Only a server added by discovery that has not yet connected (state 1) counts as
        /// temporary.
        /// </summary>
        public static bool IsTemporary(SystemConnection conn)
        {
            if (ServerList.ContainsKey(conn) && ServerList[conn].AutoDiscoveryState == Constants.AUTO_DISCOVERY_TEMP)
                return true;

            return false;
        }

        /// <summary>
        /// Deletes the connection's key from the cloud map (by ClientId) or from the server map (by
        /// Uri) and saves. Any connection that is not a cloud, PACs included, is looked up in the
        /// server map.
        /// </summary>
        private static void RemoveId(SystemConnection conn)
        {
            // note: cloud/connection may be current or earlier version
            if (conn.IsCloudConnection)
            {
                RemoveKey(CloudConnectionIds, conn.ClientId);

                // The map is assigned back to the setting before Save so the change is persisted.
                TorroNix.Properties.Settings.Default.CloudConnectionIds = CloudConnectionIds;
            }
            else
            {
                RemoveKey(ServerConnectionIds, conn.Uri);

                TorroNix.Properties.Settings.Default.ServerConnectionIds = ServerConnectionIds;
            }

            TorroNix.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Removes only the first entry whose key matches; a missing key leaves the map unchanged.
        /// </summary>
        private static void RemoveKey(StringDict ids, string key)
        {
            var tmp = ids.FirstOrDefault(a => a.Key == key);
            if (tmp != null)
                ids.Remove(tmp);
        }

        /// <summary>
        /// Records the connection's current id under its ClientId or Uri in the matching map and
        /// saves. UpdateConnection uses this for read-only ini connections.
        /// </summary>
        private static void AddOrUpdateId(SystemConnection conn)
        {
            // note: cloud/connection may be current or earlier version
            if (conn.IsCloudConnection)
            {
                AddOrUpdateKey(CloudConnectionIds, conn.ClientId, conn.ConnectionId);
                TorroNix.Properties.Settings.Default.CloudConnectionIds = CloudConnectionIds;
            }
            else
            {
                AddOrUpdateKey(ServerConnectionIds, conn.Uri, conn.ConnectionId);
                TorroNix.Properties.Settings.Default.ServerConnectionIds = ServerConnectionIds;
            }

            TorroNix.Properties.Settings.Default.Save();
        }

        private static void AddOrUpdateKey(StringDict ids, string key, string value)
        {
            if (ids.Any(a => a.Key == key))
            {
                ids.First(a => a.Key == key).Value = value;
                return;
            }

            ids.Add(new StringTuple { Key = key, Value = value });
        }

        /// <summary>
        /// Copies the editable state of a live connection back into its config and saves the
        /// matching settings list. A read-only connection only has its id recorded, and the method
        /// returns at once, skipping the later checks.
        /// </summary>
        public static void UpdateConnection(SystemConnection conn)
        {
            if (ServerList.ContainsKey(conn))
            {
                if (conn.ReadOnly)
                {
                    AddOrUpdateId(conn);
                    return;
                }
                else
                {
                    ServerList[conn].Name = conn.Name;
                    ServerList[conn].Uri = conn.Uri;
                    ServerList[conn].AutoConnect = conn.AutoConnect;
                    ServerList[conn].ShowNotifications = conn.ShowNotifications;
                    ServerList[conn].DoPhoneLookup = conn.DoPhoneLookup;

                    // A discovered server becomes permanent (state 2) the first time it is updated
                    // while connected. From then on GetUpdatedServerList can save it, and a manual
                    // remove puts its ids on the ignore list.
                    if (ServerList[conn].AutoDiscoveryState == Constants.AUTO_DISCOVERY_TEMP && conn.Connected)
                        ServerList[conn].AutoDiscoveryState = Constants.AUTO_DISCOVERY_FOUND;

                    // A null id list is treated as empty, and the current id is appended only if
                    // it is not already there, so repeated updates add no duplicates.
                    var updatedIds = ServerList[conn].ConnectionIds ?? new List<string>();

                    if (!updatedIds.Contains(conn.ConnectionId))
                        updatedIds.Add(conn.ConnectionId);

                    ServerList[conn].ConnectionIds = updatedIds;
                    TorroNix.Properties.Settings.Default.Servers = GetUpdatedServerList();
                    TorroNix.Properties.Settings.Default.Save();
                }
            }

            if (CloudConnectionList.ContainsKey(conn))
            {
                if (conn.ReadOnly)
                {
                    AddOrUpdateId(conn);
                    return;
                }
                else
                {
                    CloudConnectionList[conn].Name = conn.Name;
                    CloudConnectionList[conn].AutoConnect = conn.AutoConnect;
                    CloudConnectionList[conn].ShowNotifications = conn.ShowNotifications;
                    CloudConnectionList[conn].DoPhoneLookup = conn.DoPhoneLookup;

                    var updatedIds = CloudConnectionList[conn].ConnectionIds ?? new List<string>();

                    if (!updatedIds.Contains(conn.ConnectionId))
                        updatedIds.Add(conn.ConnectionId);

                    CloudConnectionList[conn].ConnectionIds = updatedIds;

                    // The ClientId is copied only when the connection reports itself as a cloud
                    // connection.
                    if (conn.IsCloudConnection)
                    {
                        CloudConnectionList[conn].ClientId = conn.ClientId;
                    }

                    TorroNix.Properties.Settings.Default.Clouds = GetUpdatedCloudList();
                    TorroNix.Properties.Settings.Default.Save();
                }
            }

            // PAC favourites have no read-only case; the project name and ids are always written
            // back.
            if (PACList.ContainsKey(conn))
            {
                PACList[conn].Project = conn.Name;

                var updatedIds = PACList[conn].ConnectionIds ?? new List<string>();

                if (!updatedIds.Contains(conn.ConnectionId))
                    updatedIds.Add(conn.ConnectionId);

                PACList[conn].ConnectionIds = updatedIds;
                TorroNix.Properties.Settings.Default.PacFavorites = GetUpdatedPACList();
                TorroNix.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Sets language, if merely updated
        /// </summary>
        internal static void UpdateLanguageSettings()
        {
            // Pushes the current language settings into every server and cloud content connection.
            // PAC connections are not touched, and Helper.GetLanguageSettings is called once per
            // connection.
            foreach (var connection in ServerList.Keys)
            {
                if (connection.ContentConnection is MelnoTec.DMS.Connection.ServerConnection servConnection)
                    servConnection.LanguageSettings = Helper.GetLanguageSettings();
            }

            foreach (var connection in CloudConnectionList.Keys)
            {
                if (connection.ContentConnection is MelnoTec.DMS.Connection.CloudConnection cloudConnection)
                    cloudConnection.LanguageSettings = Helper.GetLanguageSettings();
            }
        }

        #region CONFIG TO XML

        /// <summary>
        /// All PAC favourites are saved, without any filter.
        /// </summary>
        private static PacFavoriteList GetUpdatedPACList()
        {
            var ret = new PacFavoriteList();
            ret.AddRange(PACList.Select(a => a.Value));
            return ret;
        }

        /// <summary>
        /// Only user-candidate servers that are not temporary are saved. Ini servers are stored as
        /// IniCandidate by default or with their ini state, so they stay out unless their ini value
        /// says UserCandidate.
        /// </summary>
        private static ServerList GetUpdatedServerList()
        {
            var ret = new ServerList();
            ret.AddRange(ServerList.Where(a => (a.Key.GlobalSettingsState == GlobalSettingsState.UserCandidateForGlobalSettings && a.Value.AutoDiscoveryState != Constants.AUTO_DISCOVERY_TEMP)).Select(a => a.Value));
            return ret;
        }

        /// <summary>
        /// Only user-candidate clouds are saved; there is no discovery state for clouds.
        /// </summary>
        private static CloudList GetUpdatedCloudList()
        {
            var ret = new CloudList();
            ret.AddRange(CloudConnectionList.Where(a => a.Key.GlobalSettingsState == GlobalSettingsState.UserCandidateForGlobalSettings).Select(a => a.Value));
            return ret;
        }

        #endregion

        /// <summary>
        /// Removes the connection from whichever lists hold it, clears its saved id, saves and
        /// disposes it. A read-only cloud or server returns before anything is removed, saved or
        /// disposed. automaticRemove is true only when discovery withdraws a server.
        /// </summary>
        public static void RemoveConnection(SystemConnection conn, bool automaticRemove = false)
        {
            lock (LockObj)
            {
                if (CloudConnectionList.ContainsKey(conn))
                {
                    if (conn.ReadOnly)
                        return;

                    CloudConnectionList.Remove(conn);
                    TorroNix.Properties.Settings.Default.Clouds = GetUpdatedCloudList();
                }

                if (ServerList.ContainsKey(conn))
                {
                    if (conn.ReadOnly)
                        return;

                    var config = ServerList[conn];

                    ServerList.Remove(conn);
                    TorroNix.Properties.Settings.Default.Servers = GetUpdatedServerList();

                    // Removing a discovered server by hand (state 1 or 2) puts its ids on the
                    // ignore list, so AutoDiscovery_AddOrSet will not add it again. An automatic
                    // removal leaves the ids unlisted, so the server can come back when it
                    // announces again.
                    if (!automaticRemove && (config.AutoDiscoveryState != Constants.AUTO_DISCOVERY_NO))
                    {
                        foreach (var id in config.ConnectionIds)
                        {
                            if (!string.IsNullOrEmpty(id))
                                TorroNix.Properties.Settings.Default.IgnoredServerIds.Add(id);
                        }
                    }
                }

                if (PACList.ContainsKey(conn))
                {
                    PACList.Remove(conn);
                    TorroNix.Properties.Settings.Default.PacFavorites = GetUpdatedPACList();
                }

                // Runs for every kind. For a PAC connection this removes its Uri key from the
                // server id map.
                RemoveId(conn);

                TorroNix.Properties.Settings.Default.Save();
                // Disposal comes last, after the settings are saved. Callers must not use the
                // connection afterwards.
                conn.Dispose();
            }
        }

        /// <summary>
        /// ensure that server adress is valid
        /// </summary>
        /// <param name="uri">adress</param>
        public static bool ValidServerUri(string uri)
        {
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                return false;

            var tmpUri = new Uri(uri);

            if (tmpUri.IsFile || tmpUri.IsUnc)
                return false;

            switch (tmpUri.Scheme.ToLower())
            {
                case "http":
                case "https":
                case "ws":
                case "wss":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// ensure that Name is unique for Servers
        /// </summary>
        /// <param name="name">name</param>
        /// <returns></returns>
        public static bool ValidServerName(string name)
        {
            // Returns false for a null or empty name, or for one that matches an existing server
            // name ignoring case. For example, "server a" collides with "Server A". Cloud names
            // are not checked.
            var tmpName = name;

            if (string.IsNullOrEmpty(tmpName) || ServerList.Keys.Any(a => a.Name.ToLower() == tmpName.ToLower()))
                return false;

            return true;
        }

        /// <summary>
        /// Retrieves the DMS connection from SystemConnection which is identified by <paramref name="connectionId"/>
        /// </summary>
        /// <param name="connectionId">Unique connection id</param>
        /// <returns>system connection</returns>
        public static SystemConnection ConnectionForConnectionId(string connectionId)
        {
            // The search order is the cloud id map, cloud configs, the server id map, server
            // configs and then PAC configs. Hits in the id maps are resolved through
            // ConnectionForUri so the connection currently holding that ClientId or Uri is
            // returned. If none exists, the search continues.
            if (!string.IsNullOrEmpty(connectionId))
            {
                if (CloudConnectionIds.Any(a => a.Value == connectionId))
                {
                    var key = CloudConnectionIds.First(a => a.Value == connectionId).Key;
                    var tmp = ConnectionForUri(new Uri("cloud://" + key), out _); // potentialy changed clientId for this connectionId
                    if (tmp != null)
                        return tmp;
                }

                if (CloudConnectionList.Any(a => a.Value.ConnectionIds.Contains(connectionId)))
                    return CloudConnectionList.First(a => a.Value.ConnectionIds.Contains(connectionId)).Key;

                if (ServerConnectionIds.Any(a => a.Value == connectionId))
                {
                    var tmp = ConnectionForUri(new Uri(ServerConnectionIds.First(a => a.Value == connectionId).Key), out _); // potentialy changed Uri for this connectionId
                    if (tmp != null)
                        return tmp;
                }

                if (ServerList.Any(a => a.Value.ConnectionIds.Contains(connectionId)))
                    return ServerList.First(a => a.Value.ConnectionIds.Contains(connectionId)).Key;

                if (PACList.Any(a => a.Value.ConnectionIds.Contains(connectionId)))
                    return PACList.First(a => a.Value.ConnectionIds.Contains(connectionId)).Key;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the SystemConnection which is identified by <paramref name="uri"/> and it's OAuth ClientId for Server or Cloud connections beeing returned in <paramref name="clientID"/>
        /// </summary>
        /// <param name="uri">file path or uri</param>
        /// <param name="clientID">clientId for server/cloud connection, null for PAC</param>
        /// <returns>system connection</returns>
        public static SystemConnection ConnectionForUri(Uri uri, out string clientID)
        {
            // Resolves a URI to a connection by kind: file URIs are PAC, the "cloud" scheme is
            // cloud, and everything else is server. If the needed list is null, the whole
            // InitConnections runs, including discovery and global settings selection.
            clientID = null;
            if (uri.IsFile)
            {
                if (!Helper.PACAllowed)
                    throw new Exception(MelnoTec.Common.tr._("Diese Version erlaubt keine PAC-Verbindungen."));

                if (PACList == null)
                    InitConnections();
                return PACList.Keys.FirstOrDefault(a => a.Uri.Equals(uri.LocalPath, StringComparison.CurrentCultureIgnoreCase)) ?? PACList.Keys.FirstOrDefault(a => a.Uri.Equals(uri.AbsoluteUri, StringComparison.CurrentCultureIgnoreCase)) ?? PACList.Keys.FirstOrDefault(a => a.Uri.Equals(uri.ToString(), StringComparison.CurrentCultureIgnoreCase));
            }

            // The cloud branch sets clientID to the URI's Authority even when no connection
            // matches, so a caller can get a client id together with a null result.
            if (uri.Scheme.ToLower().Equals(Constants.VAL_CLOUD))
            {
                if (CloudConnectionList == null)
                    InitConnections();

                var ccsc = CloudConnectionList.Keys.FirstOrDefault(a => a.ClientId.Equals(uri.Authority, StringComparison.OrdinalIgnoreCase));
                clientID = uri.Authority;
                return ccsc;
            }

            if (ServerList == null)
                InitConnections();

            // all non pac/cloud connections are servers.. if no listed connection matches the server uri, "null" is returned
            return ServerList.FirstOrDefault(a => uri.Equals(new Uri(a.Key.Uri)) || a.Key.UriAliases.Any(c => new Uri(c).Equals(uri))).Key;
        }

        /// <summary>
        /// Finds a connection by Id, searching servers, then clouds, then PACs; the first match
        /// wins, and null means no match.
        /// </summary>
        public static SystemConnection ConnectionForId(string id)
        {
            var sc = ServerList.Keys.FirstOrDefault(a => a.Id == id);
            if (sc == null)
                sc = CloudConnectionList.Keys.FirstOrDefault(a => a.Id == id);
            if (sc == null)
                sc = PACList.Keys.FirstOrDefault(a => a.Id == id);
            return sc;
        }

        /// <summary>Re-reads the licence state from the connected servers: licensed when one is, attachments limited by the lowest server limit.</summary>
        public static void UpdateLicenseState()
        {
            // Null lists are treated as empty. Only connected, configured connections without the
            // SALES permission count.
            var conns = (ServerList?.Keys ?? Enumerable.Empty<SystemConnection>()).Concat(CloudConnectionList?.Keys ?? Enumerable.Empty<SystemConnection>()).Where(IsLicensedConnection).ToList();
            _isLicensedMachine = conns.Count > 0;
            // Takes the lowest parsed limit: limits 10, none and 5 give 5, while no parsed limits
            // at all give null.
            _licensedMaxAttachments = conns.Aggregate((short?)null, (m, c) => LowerBound(m, GetMaxAttachments(c)));
        }

        /// <summary>
        /// Computed on first read and cached afterwards; only a new UpdateLicenseState call
        /// refreshes it.
        /// </summary>
        public static bool IsLicensedMachine
        {
            get
            {
                if (_isLicensedMachine == null)
                    UpdateLicenseState();

                return _isLicensedMachine.Value;
            }
        }

        /// <summary>
        /// Returns the smaller of two values when both are set, else whichever is set. For example,
        /// (3,7) gives 3, (null,7) gives 7 and (null,null) gives null.
        /// </summary>
        private static T? LowerBound<T>(T? a, T? b) where T: struct, IComparable
        {
            if (a != null && b != null)
                return a.Value.CompareTo(b.Value) <= 0 ? a.Value : b.Value;

            return a ?? b;
        }

        /// <summary>
        /// Computes the answer live from the current lists without touching the cached licence
        /// state.
        /// </summary>
        public static bool HasLicensedConnection()
        {
            return
                (ServerList?.Any(a => IsLicensedConnection(a.Key)) ?? false) ||
                (CloudConnectionList?.Any(a => IsLicensedConnection(a.Key)) ?? false);
        }

        public static bool IsLicensedConnection(SystemConnection conn)
        {
            if (conn?.Connected == true)
            {
                return conn.Configuration != null && Helper.HasPermission(conn.Configuration, Constants.PERMISSION_SALES) == false;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the connection is not connected, when the configuration lacks the
        /// max-attachment entry, or when the value does not parse as a short. For example, "25"
        /// gives 25, while "40000" exceeds the range of short and gives null.
        /// </summary>
        private static short? GetMaxAttachments(SystemConnection conn)
        {
            if (conn?.Connected != true)
                return null;

            string maxString = null;
            if (!(conn?.Configuration?.Configuration?.TryGetValue(ConnectionConfiguration.INFO_CURRENT_LICENSE_MAX_ATTACHMENT, out maxString) ?? false))
            {
                return null;
            }

            if (!short.TryParse(maxString, out var maxValue))
                return null;

            return maxValue;
        }

        /// <summary>
        /// Makes sure a global settings connection is chosen. With none stored, it picks the
        /// top-ranked connection and writes it. If the top-ranked connection is forced by the ini,
        /// that one is used without writing. Otherwise, if the stored value is not "undefined" and
        /// matches no cloud or server, the top-ranked connection replaces it and is written; a
        /// stored "undefined" is left as it is. The replacement also happens when the match has the
        /// CurrentGlobalSettings state.
        /// </summary>
        private static void EnsureGlobalSettingsAreSet()
        {
            SystemConnection iniConnection = null;
            bool write = false;

            if (GetGlobalSettingsConnection() == null)
            {
                iniConnection = GetGlobalSettingsPrioritizedConnections().FirstOrDefault();
                write = true;
            }
            else
            {
                var possConn = GetGlobalSettingsPrioritizedConnections().FirstOrDefault();
                if (possConn != null && possConn.GlobalSettingsState == GlobalSettingsState.IniUsedForGlobalSettings)
                {
                    iniConnection = possConn;
                    write = false;
                }
                else if (String.Compare(CurrentGlobalSettingsConnection, Constants.INI_UNDEFINED_SETTINGS_CONNECTION) != 0)
                {

                    // Looks among clouds and servers for the one whose ConnectionUri string equals
                    // the stored value.
                    possConn = GetCloudConnections().Union(GetServers()).Where(a => IsGlobalSettingsConnection(a)).FirstOrDefault();

                    if (possConn == null || (int)possConn.GlobalSettingsState == (int)GlobalSettingsState.CurrentGlobalSettings)
                    {

                        SetGlobalSettingsConnection(GetGlobalSettingsPrioritizedConnections().FirstOrDefault(), true);
                    }
                }
            }

            if (iniConnection != null)
            {
                if (iniConnection.GlobalSettingsState == GlobalSettingsState.IniUsedForGlobalSettings)
                {
                    // Editing is locked only when the ini forces a connection into use.
                    GlobalSettingsConnectionIsEditable = false;
                }
                // With no connections and nothing stored, iniConnection stays null and nothing is
                // written.
                SetGlobalSettingsConnection(iniConnection, write);
            }
        }

        /// <summary>
        /// Raised after every SetGlobalSettingsConnection call, with null sender and arguments.
        /// </summary>
        public static event EventHandler GlobalSettingsConnectionChanged;

        /// <summary>
        /// True when the connection's identifier string equals the stored one; a null connection
        /// gives false.
        /// </summary>
        internal static bool IsGlobalSettingsConnection(SystemConnection connection)
        {
            if (connection == null)
                return false;

            return (String.Compare(GetActualGlobalSettingsConnection(connection), GetGlobalSettingsConnection()) == 0);
        }

        /// <summary>
        /// A connection can serve global settings only if its configuration grants GLOBAL_SETTINGS
        /// and does not hold NO_PUSH_SETTINGS.
        /// </summary>
        internal static bool GlobalSettingsIsAvailable(SystemConnection connection)
        {
            return connection != null
                && connection.Configuration != null
                && Helper.HasPermission(connection.Configuration, Constants.PERMISSION_GLOBAL_SETTINGS)
                && !Helper.HasPermission(connection.Configuration, DMSConnection.NO_PUSH_SETTINGS);
        }

        /// <summary>
        /// A null connection is stored as "undefined". With writeToIni false, the choice lives only
        /// in memory until the process ends.
        /// </summary>
        internal static void SetGlobalSettingsConnection(SystemConnection connection, bool writeToIni)
        {
            CurrentGlobalSettingsConnection = GetActualGlobalSettingsConnection(connection);

            if (writeToIni)
            {
                var config = new IniConfig(new IniSettingsProviderEx().GetSettingsPath(true, true));
                config.Sections[Constants.INI_GENERAL_SECTION][Constants.INI_GLOBAL_SETTINGS_CONNECTION].Value = CurrentGlobalSettingsConnection;
                config.Save();
            }

            GlobalSettingsConnectionChanged?.Invoke(null, null);
        }

        /// <summary>
        /// Reads the user settings ini only while the cache is null. An empty result keeps the
        /// value null, so the ini is read again on the next call.
        /// </summary>
        private static string GetGlobalSettingsConnection()
        {
            if (CurrentGlobalSettingsConnection == null)
            {
                var config = new IniConfig(new IniSettingsProviderEx().GetSettingsPath(true, true));
                CurrentGlobalSettingsConnection = config.Sections[Constants.INI_GENERAL_SECTION][Constants.INI_GLOBAL_SETTINGS_CONNECTION].Value;
            }
            return CurrentGlobalSettingsConnection;
        }

        private static string GetActualGlobalSettingsConnection(SystemConnection a)
        {
            if (a == null)
                return Constants.INI_UNDEFINED_SETTINGS_CONNECTION;

            return a.ConnectionUri.ToString();
        }

        /// <summary>
        /// Ranks the candidates for the global settings connection. Servers then clouds forced by
        /// the ini come first, then ini candidates, then user candidates. Connections in any other
        /// state are left out. For example, a user-candidate server ranks after an ini-candidate
        /// cloud.
        /// </summary>
        private static IList<SystemConnection> GetGlobalSettingsPrioritizedConnections()
        {
            var list = new List<SystemConnection>();
            list.AddRange(GetServers().Where(a => a.GlobalSettingsState == GlobalSettingsState.IniUsedForGlobalSettings));
            list.AddRange(GetCloudConnections().Where(a => a.GlobalSettingsState == GlobalSettingsState.IniUsedForGlobalSettings));
            list.AddRange(GetServers().Where(a => a.GlobalSettingsState == GlobalSettingsState.IniCandidateForGlobalSettings));
            list.AddRange(GetCloudConnections().Where(a => a.GlobalSettingsState == GlobalSettingsState.IniCandidateForGlobalSettings));
            list.AddRange(GetServers().Where(a => a.GlobalSettingsState == GlobalSettingsState.UserCandidateForGlobalSettings));
            list.AddRange(GetCloudConnections().Where(a => a.GlobalSettingsState == GlobalSettingsState.UserCandidateForGlobalSettings));

            return list;
        }

        /// <summary>
        /// Starts mDNS discovery once, and only when custom servers are allowed. The query is sent
        /// right away and again each time a network interface is discovered.
        /// </summary>
        private static void LookForServers()
        {
            if (MulticastService != null)
                return;

            if (!Helper.CustomServersAllowed)
                return;

            MulticastService = new MulticastService();

            MulticastService.NetworkInterfaceDiscovered += (s, e) =>
            {

                MulticastService.SendQuery(ServiceName, type: DnsType.ANY);
            };

            // Each answer goes to ParseMessage, whose handlers take LockObj before changing
            // ServerList.
            MulticastService.AnswerReceived += (s, e) => ParseMessage(e.Message);

            MulticastService.Start();
            MulticastService.SendQuery(ServiceName, type: DnsType.ANY);

            // With no servers listed, the caller blocks for up to 2000 ms, or until the first
            // message is parsed. A server found in that time is then in the list when
            // EnsureGlobalSettingsAreSet runs next.
            if (ServerList.Count == 0)
                _connectionLookForServers.Task.Wait(2000);
        }

        private static void ParseMessage(Makaretu.Dns.Message msg)
        {
            // Each server id is handled at most once per message.
            var peers = new HashSet<string>();
            foreach (var txt in msg.AdditionalRecords.Concat(msg.Answers).OfType<TXTRecord>())
            {
                if (!txt.Name.IsSubdomainOf(ServiceName))
                    continue;

                // Each TXT string is split at its first '='. A string without '=' becomes a key
                // with an empty value: "api=/v1" gives api "/v1", and "ssl" gives ssl "".
                var properties = txt.Strings.ToDictionary(a => a.IndexOf('=') < 0 ? a : a.Substring(0, a.IndexOf('=')), o => o.IndexOf('=') < 0 ? string.Empty : o.Substring(o.IndexOf('=') + 1));
                string server = null;
                string name = null;
                int port = -1;
                var path = string.Empty;
                var localLogin = false;

                // A record needs server, name and a numeric port; records lacking any of them are
                // skipped.
                if (properties.TryGetValue("server", out server) && properties.TryGetValue("name", out name) && properties.ContainsKey("port") && int.TryParse(properties["port"], out port))
                {
                    // The "ssl" flag picks the https scheme for the URL built below.
                    if (properties.ContainsKey("ssl"))
                        localLogin = MelnoTec.Common.UtilityFunctions.ToBool(properties["ssl"]);
                    if (properties.ContainsKey("api"))
                        path = properties["api"];

                    if (peers.Contains(server))
                        continue;

                    peers.Add(server); // probably can occure multiple times in packets (mostly if packet has multiple same service names..)

                    // In mDNS a zero TTL withdraws the record, so the server is removed instead of
                    // added.
                    if (txt.TTL == TimeSpan.Zero)
                    {
                        AutoDiscovery_Remove(server);
                        continue;
                    }

                    var tmp = localLogin ? "https://" : "http://";
                    tmp += string.Join(".", txt.Name.Labels.Take(txt.Name.Labels.Count - ServiceName.Labels.Count));
                    tmp += ":" + port.ToString();
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (!path.StartsWith("/"))
                            tmp += "/";
                        tmp += path;
                    }

                    AutoDiscovery_AddOrSet(server, name, tmp);
                    continue;
                }

            }

            // Any message, even one with no usable record, releases the wait in LookForServers.
            _connectionLookForServers.TrySetResult(true);
        }

        /// <summary>
        /// Adds or refreshes a discovered server, keyed by the TXT "server" value as its connection
        /// id. Ignored ids and ids already in the server id map are skipped. A match by id or URI
        /// that did not come from discovery (state 0) is left alone. Otherwise a changed name or
        /// URI is applied, and an unknown server is added as temporary.
        /// </summary>
        private static void AutoDiscovery_AddOrSet(string connectionId, string name, string uri)
        {
            lock (LockObj)
            {
                if (TorroNix.Properties.Settings.Default.IgnoredServerIds.Contains(connectionId))
                    return;

                if (ServerConnectionIds.Any(a => a.Value == connectionId))
                    return;

                if (ServerList.Any(a => a.Value.ConnectionIds.Contains(connectionId) || a.Value.Uri == uri))
                {
                    var config = ServerList.First(a => a.Value.ConnectionIds.Contains(connectionId) || a.Value.Uri == uri);

                    if (config.Value.AutoDiscoveryState == Constants.AUTO_DISCOVERY_NO)
                        return;

                    if (config.Value.Name != name || config.Value.Uri != uri)
                    {
                        // The URI is changed only while the connection is disconnected; the name
                        // is always updated.
                        if (!config.Key.Connected)
                            (config.Key.ContentConnection as MelnoTec.DMS.Connection.ServerConnection).SetUri(uri);

                        config.Key.Name = name;
                        return;
                    }
                }
                else
                {
                    var sc = AddServer(new MelnoTec.DMS.Connection.ServerConnection(name, uri, Helper.AppId, null, Helper.GetLanguageSettings(), connectionId), Constants.AUTO_DISCOVERY_TEMP);
                    return;
                }
            }
        }

        /// <summary>
        /// Drops a withdrawn server only if it is still temporary; found and hand-made servers
        /// stay. RemoveConnection takes LockObj again on the same thread, which C# lock allows, and
        /// its automatic flag keeps the id off the ignore list.
        /// </summary>
        private static void AutoDiscovery_Remove(string connectionId)
        {
            lock (LockObj)
            {
                if (ServerConnectionIds.Any(a => a.Value == connectionId))
                    return;

                if (ServerList.Any(a => a.Value.ConnectionIds.Contains(connectionId)))
                {
                    var config = ServerList.First(a => a.Value.ConnectionIds.Contains(connectionId));

                    if (config.Value.AutoDiscoveryState != Constants.AUTO_DISCOVERY_TEMP)
                        return;

                    RemoveConnection(config.Key, true);
                }
            }
        }
    }
}
