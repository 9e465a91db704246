/*
 * Encodes and decodes links with the sme scheme that carry a connection target, an owner name and
 * a binary payload. CreateLink writes either the cloud client id or the content server's
 * authority, scheme and path into the link path, puts the owner in the last segment, and stores
 * the payload as URL-safe Base64 in the query. SplitLink reverses this and rebuilds the server
 * URI, and IsValidLink only reports whether SplitLink succeeds. ResolveLocalAction reads a payload
 * as UTF-8 JSON and maps it to a registered action type.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TorroNix
{
    internal class ActionLink
    {
        public const string CoreOwner = "MelveVo";
        public const string CoreOwnerLegacy = "TelneTec";

        public static string CreateLink(SystemConnection connection, byte[] data, string owner = CoreOwner)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }

            string link = "sme://";

            if (connection.IsCloudConnection)
            {
                link += "dmsmanager/" + connection.ClientId;
            }
            else
            {
                var uri = new Uri(connection.ContentConnection.Uri);
                link += uri.Authority + "/" + uri.Scheme;
                if (!string.IsNullOrEmpty(uri.AbsolutePath))
                {
                    if (!uri.AbsolutePath.StartsWith("/"))
                    {
                        link += "/";
                    }
                    link += uri.AbsolutePath;
                }
            }

            link += "/" + owner;

            // Passing the link through Uri returns its escaped, normalised absolute form.
            return new Uri(link + "?" + UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(data))).AbsoluteUri;
        }

        /// <summary>
        /// Any exception from SplitLink, including a malformed Base64 payload, yields false instead
        /// of propagating.
        /// </summary>
        public static bool IsValidLink(string link)
        {
            if (string.IsNullOrEmpty(link)) { return false; }
            try
            {
                Uri host;
                string owner;
                byte[] data;
                SplitLink(link, out host, out owner, out data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SplitLink(string link, out Uri host, out string owner, out byte[] data)
        {
            if (string.IsNullOrEmpty(link))
            {
                throw new ArgumentException("link darf nicht leer sein", "link");
            }
            if (!Uri.IsWellFormedUriString(link, UriKind.RelativeOrAbsolute))
            {
                throw new ArgumentException("link muss vom Typ Uri sein", "link");
            }

            // Segments keep their trailing slash, for example "/", "https/", "dms/", "MelveVo".
            // The first is the root and the last is the owner.
            var uri = new Uri(link);
            if (!uri.Scheme.Equals("sme", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception($"Ungültigere Link (Scheme): {link}");
            }
            // Three segments is the minimum: the root, one for the host or scheme, and the owner.
            if (uri.Segments.Length < 3)
            {
                throw new Exception($"Ungültigere Link (Segmente): {link}");
            }

            var seg = uri.Segments;
            bool isCloud = false;
            string uriPath = string.Empty;
            // ist es ein Cloud Link?
            if (uri.Authority.Equals("dmsmanager", StringComparison.CurrentCultureIgnoreCase) && new Regex("^{?[A-Z0-9a-z]{8}(-[A-Z0-9a-z]{4}){3}-([A-Z0-9a-z]{12})}?/$").IsMatch(seg[1]))
            {
                // A cloud host becomes cloud://<guid>/..., built from every segment except the
                // owner.
                uriPath = "cloud:/";
                for (int i = 1; i < seg.Length - 1; ++i)
                {
                    uriPath += "/" + seg[i].TrimEnd('/');
                }
                isCloud = true;
            }

            if (!isCloud)
            {
                uriPath = seg[1].TrimEnd('/') + "://" + uri.Authority;
                for (int i = 2; i < seg.Length - 1; ++i)
                {
                    uriPath += "/" + seg[i].TrimEnd('/');
                }
            }

            if (!Uri.IsWellFormedUriString(uriPath, UriKind.Absolute))
            {
                throw new Exception($"Ungültigere Link (Segmente): {link}");
            }

            host = new Uri(uriPath);

            owner = seg[seg.Length - 1];

            if (string.IsNullOrEmpty(uri.Query))
            {
                throw new Exception($"Ungültigere Link (Query): {link}");
            }

            // Substring(1) drops the leading question mark before turning URL-safe Base64 back
            // into bytes; an invalid payload makes Convert throw a FormatException.
            data = Convert.FromBase64String(UtilityFunctions.UrlBase64ToBase64(uri.Query.Substring(1)));
        }

        public static IExtAction ResolveLocalAction(SystemConnection conn, byte[] data)
        {
            // Only the FolderSaveAction name is recognised; any other name, or JSON that
            // deserializes to null, throws with that name or with NULL.
            var action = JsonConvert.DeserializeObject<DMSActionLink>(Encoding.UTF8.GetString(data));

            if (action?.Action == FolderSaveAction.ActionName)
            {
                return new FolderSaveAction(conn, action);
            }
            throw new Exception(tr._("Type action is not registered: {0}", action?.Action ?? "NULL"));
        }
    }
}
