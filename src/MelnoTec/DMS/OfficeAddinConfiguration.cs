/*
 * Describes the Office add-in settings as JSON: locally configured Outlook and Office actions,
 * actions pushed from servers grouped per source, and user-chosen options. Both types serialize
 * opt-in, and AdditionalData keeps unrecognised properties so they are written back unchanged.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace MelnoTec.DMS
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class OfficeAddinConfiguration
    {
        [JsonProperty]
        public bool SaveAsMsg { get; set; }

        [JsonProperty]
        public string Language { get; set; }

        /// <summary>
        /// The stored JSON key is LocallyConfiguredActions, so this property can be renamed without
        /// changing existing settings files.
        /// </summary>
        [JsonProperty("LocallyConfiguredActions")]
        public OutlookActionLinkModel[] LocallyConfiguredOutlookActions { get; set; }

        [JsonProperty]
        public OfficeActionLinkModel[] LocallyConfiguredOfficeActions { get; set; }

        [JsonProperty]
        public OfficeAddinServerActionsCollection[] PushedActions { get; set; }

        [JsonProperty]
        public string[] UserConfiguredOptions { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    /// <summary>
    /// Groups the actions pushed from one source, identified by Uri and Name, into Outlook and
    /// Office lists.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class OfficeAddinServerActionsCollection
    {
        [JsonProperty]
        public string Uri { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        /// <summary>
        /// This property is stored under the JSON name Actions.
        /// </summary>
        [JsonProperty("Actions")]
        public OutlookActionLinkModel[] OutlookActions { get; set; }

        [JsonProperty]
        public OfficeActionLinkModel[] OfficeActions { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
