/*
 * Only the two marked language strings are serialized by name. Any other JSON members read in are
 * kept in AdditionalData and written back out, so unknown fields survive a load and save.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TorroNix.Config
{
    /// <summary>
    /// Struktur für die LanguageSettings
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class LanguageSettings
    {
        public LanguageSettings()
        {
            PushedClientLanguage = string.Empty;
            ApplicationLanguage = string.Empty;
        }

        [JsonProperty]
        public string PushedClientLanguage { get; set; }

        [JsonProperty]
        public string ApplicationLanguage { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
