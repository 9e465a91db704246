/*
 * Reads and builds the string dictionary that describes a release. ParseToUpdateInformation turns
 * the server's JSON text into that dictionary, and SetUpdateInformationDefaults overwrites it with
 * placeholders. The two validity checks test only whether keys are present. The remaining
 * accessors pick display text with fallbacks and return an empty string for a null dictionary.
 */
using System;
using System.Web.Script.Serialization;

using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;

namespace TorroNix
{
    /// <summary>
    /// Support methods for retriving information from the Web dms answer.
    /// </summary>
    internal static class UpdateInformationExtensions
    {
        /// <summary>
        /// Adds defaults to the Update information.
        /// </summary>
        /// <param name="dict">The dictionary.</param>
        public static Dictionary<string, string> SetUpdateInformationDefaults(this Dictionary<string, string> dict)
        {
            // A null input yields a new dictionary filled with the placeholders; otherwise the
            // caller's dictionary is changed in place and returned, with any server values for
            // these keys replaced.
            if (dict == null)
            {
                dict = new Dictionary<string, string>();
            }

            dict["LinkDetails"] = "none";
            dict["Version"] = string.Empty;
            dict["LinkInfo"] = "none";
            dict["Installer"] = "none";
            dict["TitleAlternativeSetup"] = "TorroNix.lib.classes.downloads.title_missing";
            dict["Title"] = "TorroNix.lib.classes.downloads.title_missing";
            dict["TitleAlternativePortable"] = "TorroNix.lib.classes.downloads.title_missing";
            dict["TitleVersion"] = string.Empty;
            dict["Url"] = string.Empty;
            dict["AllowCheckEndDate"] = string.Empty;
            return dict;
        }

        /// <summary>
        /// Determines whether the specified Dictionary may be a valid Update Information instance.
        /// </summary>
        /// <param name="dict">The Dictionary.</param>
        /// <returns>true if the map holds valid entries.</returns>
        public static bool IsValidUpdateInformation(this Dictionary<string, string> dict)
        {
            // A null dictionary fails through the null-conditional comparison; empty values pass,
            // because only keys are checked.
            if (dict?.ContainsKey("Version") != true || !dict.ContainsKey("LinkInfo"))
            {
                return false;
            }

            return dict.ContainsKey("Installer");
        }

        /// <summary>
        /// Determines whether the specified Dictionary has a valid Signature field.
        /// </summary>
        /// <param name="dict">The Dictionary.</param>
        /// <returns>true if the map holds valid entries.</returns>
        public static bool IsValidSignature(this Dictionary<string, string> dict)
        {
            // Any Signature value counts, including the empty string the loader adds.
            if (dict?.ContainsKey("Signature") != true)
            {
                return false;
            }

            return true;
        }

        public static string Title(this Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return string.Empty;
            }

            string value;
            // A missing Title falls back to a translated generic heading; a Title that is present
            // but empty is returned as is.
            if (!dict.TryGetValue("Title", out value))
            {
                return tr._("Neue Version verfügbar:");
            }

            return value;
        }

        public static string LinkName(this Dictionary<string, string> dict)
        {
            if (dict != null)
            {
                string value;
                // LinkDetails takes precedence over LinkInfo; with both keys present, LinkDetails
                // is returned.
                if (dict.TryGetValue("LinkDetails", out value))
                {
                    return value;
                }

                if (dict.TryGetValue("LinkInfo", out value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        public static string VersionName(this Dictionary<string, string> dict)
        {
            if (dict != null)
            {
                string value;
                // TitleVersion takes precedence over the raw Version.
                if (dict.TryGetValue("TitleVersion", out value))
                {
                    return value;
                }

                if (dict.TryGetValue("Version", out value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        public static string InfoMessageInstaller(this Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return string.Empty;
            }

            string value;
            if (!dict.TryGetValue("TitleAlternativeSetup", out value))
            {
                // The fallback text embeds VersionName, so TitleVersion is shown whenever it is
                // present.
                value = tr._("Sie benutzen die Anwendungsversion. Version {0} steht bereit.", dict.VersionName());
            }

            return value;
        }

        public static string InfoMessagePortable(this Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return string.Empty;
            }

            string value;
            if (!dict.TryGetValue("TitleAlternativePortable", out value))
            {
                string value_LinkInfo;
                // The first link is LinkInfo and the second is LinkName, which prefers
                // LinkDetails. With only LinkInfo present both links point to the same target, and
                // with neither key both are empty.
                value = tr._("Die Programmversion {0} steht Ihnen als <A href=\"{1}\">Archiv</A> mit einem <A href=\"{2}\">Installationsprogramm</A> zum Download bereit.",
                        dict.VersionName(),
                        dict.TryGetValue("LinkInfo", out value_LinkInfo) ? value_LinkInfo : string.Empty,
                        dict.LinkName());
            }

            return value;
        }

        /// <summary>
        /// Gets the update installer parameters.
        /// </summary>
        /// <param name="dict">The dictionary.</param>
        /// <returns></returns>
        public static string UpdateInstallerParameters(this Dictionary<string, string> dict)
        {
            string value;
            // A null dictionary or a missing Url key gives an empty string.
            if (dict == null || !dict.TryGetValue("Url", out value))
            {
                return string.Empty;
            }

            return value;
        }

        /// <summary>
        /// Deserializes the update information string into a dictionary
        /// </summary>
        /// <param name="s">th textual </param>
        /// <returns>if preceding tests fail, empty dictionary, otherwise valid linkage data</returns>
        public static Dictionary<string, string> ParseToUpdateInformation(this string s, bool useLayeredStructure = false)
        {
            // Null or empty text yields an empty dictionary, which then fails
            // IsValidUpdateInformation.
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s))
            {
                return result;
            }

            var jsonSerializer = new JavaScriptSerializer();
            if (useLayeredStructure)
            {
                // The layered form maps each top-level key to the first value of its nested
                // object; for example {"Version":{"x":"2.1"}} gives Version = "2.1", and an empty
                // nested object gives null.
                result = jsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(s).ToDictionary(u => u.Key, a => a.Value.Values.FirstOrDefault());
            }
            else
            {
                // Malformed JSON makes the serializer throw, and the exception propagates to the
                // caller.
                result = jsonSerializer.Deserialize<Dictionary<string, string>>(s);
            }
            return result;
        }
    }
}
