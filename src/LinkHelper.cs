/*
 * Parses, resolves and builds the application's links. A link may start with CV_PROTOCOL, which is
 * stripped; IsLocalLink then sorts the rest by URI scheme. The HTTP_PREFIX form is split by
 * DivideQueryString into connection id, flags, connection URL, addon name and query. The
 * HTTPS_PREFIX form is split by DivideRemoteQueryString into connection URL, remote id and query.
 * GetConnection then finds the SystemConnection by URL or id, optionally adding it and logging in,
 * and FindLinkHandler on that connection supplies the handler wrapped in a ResolveLinkResult.
 * GenerateDMSLink and GeneratePluginLink build the newer form when the connection configuration
 * grants NEW_LINK_STYLE, and the older remote form otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MelnoTec.DMS.ClientPlugin.API;
using System.Web;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using TorroNix.FileView.Models;
using MelnoTec.Common.NetworkQueries;
using MelnoTec.Common.DataOrientedQueries;
using MelnoTec.Common.NetworkQueries.Exceptions;
using MelnoTec.DMS.Connection;

namespace TorroNix
{
    /// <summary>
    /// Has no fields; each method works only from its arguments, the ConnectionManager and the
    /// connection objects it finds.
    /// </summary>
    internal class LinkHelper : Singleton<LinkHelper>
    {
        /// <summary>
        /// Checks a link without prompting or adding connections. A parse failure or any other
        /// exception gives false, and so does an unknown connection. A known but disconnected
        /// connection gives true without resolving, because resolving would try to connect. Only
        /// for a connected connection is the link fully resolved, and a null result (no handler
        /// matched) gives false.
        /// </summary>
        public bool IsValidLink(string link)
        {
            try {
                // logException false keeps a malformed link out of the log; the exception still
                // reaches the catch below.
                bool isLocal = IsLocalLink(link, false);

                string connectionPart;
                // Stays null for remote links, so GetConnection can match those only by URL.
                string connectionId = null;
                if (isLocal)
                {
                    string addonName;
                    string query;
                    LinkFlags flags;
                    DivideQueryString(link, out connectionId, out connectionPart, out addonName, out flags, out query);
                }
                else
                {
                    string remoteId, query;
                    DivideRemoteQueryString(link, out connectionPart, out remoteId, out query);
                }

                // With the default arguments GetConnection neither adds a connection nor connects,
                // so this only looks up existing ones.
                var connection = GetConnection(connectionId, connectionPart);
                if (connection == null)
                {
                    return false;
                }

                if (!connection.Connected)
                {
                    return true;
                }

                // allowAddConnection false makes an unknown connection yield null instead of a
                // prompt; the link is parsed a second time inside.
                var ret = isLocal ? ResolveLocalLink(null, link, false, null) : ResolveRemoteLink(null, link, false, null);
                return ret != null;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// resolves link
        /// </summary>
        /// <param name="pwin">parentwindow</param>
        /// <param name="link">link to resolve</param>
        /// <param name="allowAddConnection">add connection if not already in connection manager</param>
        /// <returns>null if allowAddConnection is false and connection is not found otherwise filled ResolveLinkResult or Exception</returns>
        public ResolveLinkResult ResolveLink(IParentWindow pwin, string link, FileSystemViewModel fw, bool allowAddConnection = true, bool logException = true)
        {
            // Throws for a string that is not a URI or whose scheme is neither link scheme;
            // logException only decides whether the parse error is logged first.
            if (IsLocalLink(link, logException))
            {
                return ResolveLocalLink(pwin, link, allowAddConnection, fw);
            }
            else
            {
                return ResolveRemoteLink(pwin, link, allowAddConnection, fw);
            }
        }

        /// <summary>
        /// Treats an HTTPS_PREFIX scheme as remote and an HTTP_PREFIX scheme as local, comparing
        /// without case; any other scheme throws.
        /// </summary>
        private bool IsLocalLink(string link, bool logException = true)
        {
            if (link?.StartsWith(Constants.CV_PROTOCOL, StringComparison.CurrentCultureIgnoreCase) == true)
                link = link.Substring(Constants.CV_PROTOCOL.Length);

            string scheme = string.Empty;
            try {
                Uri uri = new Uri(link);
                scheme = uri.Scheme;
            } catch (Exception e) {
                if (logException) {
                    Logging.WriteException(e);
                }
                throw new Exception(MelnoTec.Common.tr._("The link '{0}' is not valid.", link), e);
            }

            if (string.Equals(scheme, Constants.HTTPS_PREFIX, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (string.Equals(scheme, Constants.HTTP_PREFIX, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            throw new Exception(MelnoTec.Common.tr._("The link '{0}' contains an invalid protocol.", link));
        }

        /// <summary>
        /// A null connection (not found, not added, or the add failed) gives null, while a found
        /// connection with no handler for the addon throws. The flags parsed from the authority are
        /// carried on in the result.
        /// </summary>
        private ResolveLinkResult ResolveLocalLink(IParentWindow pwin, string link, bool allowAddConnection, FileSystemViewModel fw)
        {
            string addonName;
            string connectionPart, connectionId;
            LinkFlags flags;
            string query;

            DivideQueryString(link, out connectionId, out connectionPart, out addonName, out flags, out query);

            // allowAddConnection becomes withPersistence, and loginConnnection true makes
            // GetConnection connect a disconnected connection or throw with its failure message.
            var connection = GetConnection(connectionId, connectionPart, pwin, allowAddConnection, true);
            if (connection == null)
            {
                return null;
            }

            var handler = connection.FindLinkHandler(addonName, fw);
            if (handler == null)
            {
                throw new Exception(MelnoTec.Common.tr._("No handler is installed for '{0}'.", addonName));
            }

            var ret = new ResolveLinkResult(query, handler, flags);
            return ret;
        }

        /// <summary>
        /// The remote id decides the handler: DMSOBJECT_URI passes the link's query as the
        /// argument, and any other id goes to the ONLINE_URI handler. If the chosen handler is
        /// missing, the method returns null instead of throwing.
        /// </summary>
        private ResolveLinkResult ResolveRemoteLink(IParentWindow pwin, string link, bool allowAddConnection, FileSystemViewModel fw)
        {
            string connectionPart, remoteId, query;
            DivideRemoteQueryString(link, out connectionPart, out remoteId, out query);
            // Remote links carry no connection id, so the lookup is by URL only.
            var connection = GetConnection(null, connectionPart, pwin, allowAddConnection, true);
            if (connection == null)
            {
                return null;
            }

            if (remoteId == Constants.DMSOBJECT_URI)
            {
                var handler = connection.FindLinkHandler(Constants.DMSOBJECT_URI, fw);
                if (handler != null)
                {
                    // Reads the query from the whole link and drops its leading '?'; the remainder
                    // goes to the handler as is.
                    var uri = new Uri(link);
                    string query2 = null;
                    if (!string.IsNullOrEmpty(uri.Query))
                    {
                        query2 = uri.Query.Substring(1);
                    }
                    // A link with no query, or with only '?', throws because there is no object ID
                    // to open.
                    if (string.IsNullOrEmpty(query2))
                    {
                        throw new Exception(MelnoTec.Common.tr._("No ID is defined for opening a DMSObject."));
                    }
                    return new ResolveLinkResult(query2, handler);
                }
            }
            else
            {
                // Every other remote id is handed to the online handler as "id=<id>[?<query>]"
                // (encoded), which DMSLinkHandler splits into item, version and attachment.
                var handler = connection.FindLinkHandler(Constants.ONLINE_URI, fw);
                if (handler != null)
                {
                    // Example: remoteId "a%20b" with query "v=2" becomes "a b?v=2", which
                    // UrlEncode turns into "id=a+b%3fv%3d2".
                    var queryString = Uri.UnescapeDataString(remoteId);
                    if (!string.IsNullOrEmpty(query))
                    {
                        queryString = queryString + "?" + query;
                    }
                    return new ResolveLinkResult("id=" + HttpUtility.UrlEncode(queryString), handler);
                }
            }

            // Reached when the handler chosen for the remote id is not installed on the
            // connection.
            return null;
        }

        /// <summary>
        /// Looks up a connection by URL first, which also reports a server name, then by id. If
        /// neither lookup matches and withPersistence is set with a parsed URL, it tries to add
        /// one. A file URI goes to OpenPacFromFile, a URL with a server name to AddCloud and any
        /// other to AddServer, and the last two then point a DMS window at the new connection. A
        /// connection still missing or not connected after that gives null. With loginConnnection
        /// set, a disconnected connection is connected, and a failed connect throws.
        /// </summary>
        private SystemConnection GetConnection(string connectionId, string connectionPart, IParentWindow pwin = null, bool withPersistence = false, bool loginConnnection = false)
        {
            SystemConnection connection = null;
            string serverName = string.Empty;

            Uri uri = null;
            if (!string.IsNullOrEmpty(connectionPart))
            {
                // A connection part that is not a valid URI is logged and ignored, which leaves
                // uri null so no connection can be added for it.
                try {
                    uri = new Uri(connectionPart);
                    connection = ConnectionManager.ConnectionForUri(uri, out serverName);
                } catch (Exception e) {
                    Logging.WriteException(e);
                }
            }

            if (connection == null)
            {
                // Fallback when the URL part was empty, unparsable or matched no connection.
                connection = ConnectionManager.ConnectionForConnectionId(connectionId);
            }

            if (connection == null)
            {
                if (withPersistence && uri != null)
                {
                    // The add dialogs must run on the parent window's thread, so the action is
                    // invoked there when needed; it writes its result into the captured connection
                    // variable.
                    var restoreConnection = new Action(() =>
                    {
                        if (uri.IsFile)
                        {
                            connection = MainActions.OpenPacFromFile(pwin, uri.LocalPath);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(serverName))
                            {
                                connection = MainActions.AddCloud(pwin, serverName);
                                if (connection != null)
                                {
                                    GotoPath gotoPath = new GotoPath();
                                    gotoPath.Server = connection;
                                    Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow(null)?.GotoPath(gotoPath);
                                }
                            }
                            else
                            {
                                connection = MainActions.AddServer(pwin, connectionPart);
                                if (connection != null)
                                {
                                    GotoPath gotoPath = new GotoPath();
                                    gotoPath.Server = connection;
                                    Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow(null)?.GotoPath(gotoPath);
                                }
                            }
                        }
                    });
                    if (pwin.InvokeRequired)
                    {
                        pwin.Invoke(restoreConnection);
                    } else
                    {
                        restoreConnection();
                    }

                    // A connection that could not be added, or was added but did not connect, is
                    // not returned.
                    if (connection == null||!connection.Connected)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            // Connect is attempted only for a disconnected connection and only with
            // loginConnnection set; otherwise a disconnected connection is returned as is.
            if (!connection.Connected && loginConnnection && !connection.Connect(false, false, false))
            {
                // The error message includes the connection's last failure text when it has any.
                var lastFailure = connection.LastConnectFailedMessage;
                if (string.IsNullOrWhiteSpace(lastFailure))
                {
                    throw new Exception(MelnoTec.Common.tr._("The connection failed."));
                }

                throw new Exception(MelnoTec.Common.tr._("The connection failed: {0}.", lastFailure));
            }

            return connection;
        }

        private void DivideQueryString(string query, out string connectionId, out string connectionPart, out string addonName, out LinkFlags flag, out string queryString)
        {
            Uri uri;
            string authority;
            string[] segments;

            addonName = null;
            connectionPart = connectionId = queryString = null;
            flag = 0;

            if (string.IsNullOrEmpty(query))
            {
                throw new Exception(MelnoTec.Common.tr._("No address is defined for the link."));
            }

            if (query.StartsWith(Constants.CV_PROTOCOL, StringComparison.CurrentCultureIgnoreCase))
            {
                query = query.Substring(Constants.CV_PROTOCOL.Length);
            }

            try
            {
                uri = new Uri(query);
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                throw new Exception(string.Format(MelnoTec.Common.tr._("The link '{0}' is not valid.", query)), e);
            }

            authority = uri.Authority;
            if (!string.IsNullOrEmpty(authority))
            {
                // Only a colon after the first character splits off flags. "abc:" gives id "abc"
                // with flags 0, and a non-numeric part also leaves flags 0.
                var idx = authority.LastIndexOf(':');
                if (idx > 0)
                {
                    connectionId = authority.Substring(0, idx);
                    if (idx < authority.Length - 1)
                    {
                        int outValue;
                        if (int.TryParse(authority.Substring(idx + 1), out outValue))
                        {
                            // Flags start at zero, so this sets them to the parsed number.
                            flag = (LinkFlags)((int)flag | outValue);
                        }
                    }
                }
                else
                {
                    connectionId = authority;
                }
            }

            segments = uri.Segments;
            // The last path segment, taken untrimmed, is the addon name.
            addonName = segments.LastOrDefault();

            // With a single segment there is no connection path, and connectionPart stays null.
            if (uri.Segments.Length > 1)
            {
                string joined = string.Empty;
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    string seg = segments[i].TrimEnd('/');
                    if (!string.IsNullOrEmpty(seg))
                    {
                        // The first non-empty segment is taken as a scheme and gets ":/" appended
                        // ("cloud:" of CD_PROTOCOL keeps one colon). Each later segment is joined
                        // with "/", so "https/host/dms" reads as "https://host/dms".
                        if (string.IsNullOrEmpty(joined))
                        {
                            joined = seg.TrimEnd(':') + ":/";
                        } else
                        {
                            joined = joined + "/" + seg;
                        }
                    }
                }
                connectionPart = joined;
            }
            // The query loses its leading '?' and otherwise stays escaped as Uri returns it.
            queryString = uri.Query ?? string.Empty;
            if (queryString.StartsWith("?"))
            {
                queryString = queryString.Substring(1);
            }
        }

        /// <summary>
        /// https://localhost/api/connect!Addon?Query
        /// </summary>
        /// <param name="query">query</param>
        /// <param name="connectionPart">inout value for connection url they can be used with Uri class</param>
        /// <param name="remoteId">the remote id</param>
        /// <param name="queryString">out value for the following query string</param>
        private void DivideRemoteQueryString(string query, out string connectionPart, out string remoteId, out string queryString)
        {
            // Outputs are cleared first because every failure below throws instead of returning.
            connectionPart = null;
            remoteId = null;
            queryString = null;

            if (string.IsNullOrEmpty(query))
            {
                throw new Exception(MelnoTec.Common.tr._("No address is defined for the link."));
            }

            if (query.StartsWith(Constants.CV_PROTOCOL, StringComparison.CurrentCultureIgnoreCase))
            {
                query = query.Substring(Constants.CV_PROTOCOL.Length);
            }

            Uri uri;
            try
            {
                uri = new Uri(query);
            } catch (Exception e)
            {
                Logging.WriteException(e);
                throw new Exception(MelnoTec.Common.tr._("The link '{0}' is not valid.",query),e);
            }

            if (!uri.Scheme.Equals(Constants.HTTPS_PREFIX, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception(MelnoTec.Common.tr._("The link '{0}' contains an invalid protocol.", query));
            }


            // Needs at least two segments after the root: one for the connection path and one for
            // the remote id.
            if (uri.Segments.Length < 3)
            {
                throw new Exception(MelnoTec.Common.tr._("The link '{0}' is not valid.",query));
            }

            var segs = uri.Segments;

            bool foundCV = false;

            string connectionUrl = string.Empty;

            if (uri.Authority.Equals(Constants.API_PREFIX, StringComparison.CurrentCultureIgnoreCase))
            {
                //match cd... (with cd^ as guid)
                if (new Regex(@"^cd.+?\^").IsMatch(segs[1]))
                {
                    // For cloud links the authority is dropped, and every segment except the last
                    // is appended to CD_PROTOCOL.
                    connectionUrl = Constants.CD_PROTOCOL;
                    for (int i = 1; i < segs.Length - 1; i++)
                    {
                        connectionUrl = connectionUrl + "/" + segs[i].TrimEnd('/');
                    }
                    foundCV = true;
                }
            }

            if (!foundCV)
            {
                connectionUrl = segs[1].TrimEnd('/') + "://" + uri.Authority;
                for (int i = 2; i < segs.Length - 1; i++)
                {
                    connectionUrl = connectionUrl + "/" + segs[i].TrimEnd('/');
                }
            }

            // A built URL that is not a well-formed absolute URI throws instead of being returned.
            if (!Uri.IsWellFormedUriString(connectionUrl, UriKind.Absolute))
            {
                throw new Exception(MelnoTec.Common.tr._("The link '{0}' is not valid.",query));
            }

            connectionPart = connectionUrl;
            // The remote id is the raw last segment, still escaped; ResolveRemoteLink unescapes
            // it.
            remoteId = segs[segs.Length - 1];
            queryString = null;
            if (!string.IsNullOrEmpty(uri.Query))
            {
                queryString = uri.Query.Substring(1);
            }
        }

        /// <summary>
        /// Builds
        /// "[CV_PROTOCOL]http://&lt;connectionId&gt;[:&lt;flags&gt;]/&lt;target&gt;/&lt;addon&gt;".
        /// The target is CD_PROTOCOL plus the client id for cloud connections, and otherwise the
        /// scheme, authority and non-empty path segments of the connection URI. The flags part is
        /// left out for LinkFlags.None.
        /// </summary>
        private string GenerateLinkPrefix(SystemConnection connection, string addonName, LinkFlags flag, bool withPrefix)
        {
            string query = withPrefix ? Constants.CV_PROTOCOL : string.Empty;
            query += Constants.HTTP_PREFIX + "://";
            query += connection.ConnectionId;
            if (flag != LinkFlags.None)
            {
                // The flags are written as a decimal number in the port position, where
                // DivideQueryString reads them back.
                query = query + ":" + ((int)flag).ToString();
            }
            query = query + "/";

            List<String> complelist = new List<String>();
            if (connection.IsCloudConnection)
            {
                complelist.Add(Constants.CD_PROTOCOL);
                complelist.Add(connection.ClientId);
            } else
            {
                Uri uri = new Uri(connection.Uri);
                if (!string.IsNullOrEmpty(uri.Scheme))
                {
                    complelist.Add(uri.Scheme);
                }
                if (!string.IsNullOrEmpty(uri.Authority))
                {
                    complelist.Add(uri.Authority);
                }
                complelist.AddRange(uri.Segments.Select(a => a.TrimEnd('/')).Where(a => !string.IsNullOrEmpty(a)));
            }

            // The addon name becomes the last segment, which DivideQueryString reads back as
            // addonName.
            complelist.Add(addonName);
            
            query += string.Join("/",complelist);

            return query;
        }

        public string GetServerUriReplacement(SystemConnection connection)
        {
            List<String> complelist = new List<String>();
            if (connection.IsCloudConnection)
            {
                complelist.Add(Constants.CD_PROTOCOL);
                complelist.Add(connection.ClientId);
            }
            else
            {
                Uri uri = new Uri(connection.Uri);
                if (!string.IsNullOrEmpty(uri.Scheme))
                {
                    complelist.Add(uri.Scheme);
                }
                if (!string.IsNullOrEmpty(uri.Authority))
                {
                    complelist.Add(uri.Authority);
                }
                complelist.AddRange(uri.Segments.Select(a => a.TrimEnd('/')).Where(a => !string.IsNullOrEmpty(a)));
            }
            return string.Join("/", complelist);
        }

        /// <summary>
        /// Older prefix: "https://api/&lt;clientId&gt;/" for cloud connections, otherwise
        /// "https://&lt;authority&gt;/&lt;scheme&gt;&lt;absolutePath&gt;". The '/' check keeps exactly
        /// one separator before the path.
        /// </summary>
        private string RemoteLinkPrefix(SystemConnection connection, bool withPrefix)
        {
            string query = withPrefix ? Constants.CV_PROTOCOL : string.Empty;
            query += Constants.HTTPS_PREFIX + "://";
            if (connection.IsCloudConnection)
            {
                query = query + Constants.API_PREFIX + "/" + connection.ClientId + "/";
            } else
            {
                Uri uri = new Uri(connection.Uri);
                // The scheme becomes the first path segment, and DivideRemoteQueryString turns it
                // back into the scheme of the connection URL.
                query = query + uri.Authority + "/" + uri.Scheme;

                if (!string.IsNullOrEmpty(uri.AbsolutePath))
                {
                    if (!uri.AbsolutePath.StartsWith("/"))
                    {
                        query += "/";
                    }
                    query += uri.AbsolutePath;
                }
            }
            return query;
        }

        /// <summary>
        /// Builds a link to a DMS item. Without NEW_LINK_STYLE it appends
        /// "/&lt;id&gt;?&lt;version&gt;" to the older remote prefix, and flag and readOnly are not
        /// used. With it, the link targets ONLINE_URI and carries doc id, version and the read-only
        /// marker as URL-encoded parameters, skipping the empty ones.
        /// </summary>
        public string GenerateDMSLink(SystemConnection connection, string id, string version, LinkFlags flag, bool readOnly, bool withPrefix)
        {
            string query = string.Empty;

            if (!Helper.HasPermission(connection.Configuration, DMSConnection.NEW_LINK_STYLE))
            {
                query = RemoteLinkPrefix(connection, withPrefix);
                query = query + "/" + id;
                if (!string.IsNullOrEmpty(version))
                {
                    query = query + "?" + version;
                }
            } else
            {
                query = GenerateLinkPrefix(connection, Constants.ONLINE_URI, flag, withPrefix);
                List<string> strings = new List<string>();
                if (!string.IsNullOrEmpty(id))
                {
                    strings.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(Constants.PARAM_DOCID), HttpUtility.UrlEncode(id)));
                }
                if (!string.IsNullOrEmpty(version))
                {
                    strings.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(Constants.PARAM_DOCVERSION), HttpUtility.UrlEncode(version)));
                }
                if (readOnly)
                {
                    strings.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(Constants.PARAM_DOCREADONLY), HttpUtility.UrlEncode(Constants.PARAM_DOCREADONLY_TRUE)));
                }
                // With no parameters the link ends at the handler name, without '?'.
                if (strings.Any())
                {
                    query = query + "?" + string.Join("&", strings);
                }
            }

            // Normalises the link through Uri.
            var uri = new Uri(query);
            // AbsoluteUri returns the escaped form; a built string that Uri cannot parse throws
            // here.
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// The older style packs "&lt;addonName&gt;/&lt;query&gt;" into URL-safe Base64 behind
        /// "/_api/?", and handleName, flag and toBase64 are not used. The newer style encodes only
        /// the query, as URL-safe Base64 or with UrlEncode, and appends it to the prefix for
        /// handleName.
        /// </summary>
        public string GeneratePluginLink(SystemConnection connection, string addonName, string handleName, LinkFlags flag, string query, bool toBase64, bool withPrefix)
        {
            string urlQuery = string.Empty;
            if (!Helper.HasPermission(connection.Configuration, DMSConnection.NEW_LINK_STYLE))
            {
                query = UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(addonName + "/" + query), Base64FormattingOptions.None));
                urlQuery = RemoteLinkPrefix(connection, withPrefix) + "/_api/";
                if (!query.StartsWith("?"))
                {
                    query = "?" + query;
                }
                urlQuery += query;
            } else
            {
                if (toBase64)
                {
                    query = UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(query), Base64FormattingOptions.None));
                } else
                {
                    query = HttpUtility.UrlEncode(query);
                }
                if (!query.StartsWith("?"))
                {
                    query = "?" + query;
                }

                urlQuery = GenerateLinkPrefix(connection, handleName, flag, withPrefix);
                // The newer-style link is returned as built; only the older style is normalised
                // through Uri below.
                urlQuery += query;
                return urlQuery;
            }

            var uri = new Uri(urlQuery);
            return uri.AbsoluteUri;
        }
    }
}
