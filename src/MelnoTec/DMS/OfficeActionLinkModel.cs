/*
 * Holds one Office filing action as JSON. With opt-in serialization, only [JsonProperty] members
 * are read and written, and JSON properties with no matching member are kept in AdditionalData, so
 * they survive a read-and-write round trip.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;


namespace MelnoTec.DMS
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class OfficeActionLinkModel
    {
        public OfficeActionLinkModel()
        {
            // Newtonsoft.Json calls this constructor before filling properties, so FieldData stays
            // an empty dictionary when the JSON omits it.
            FieldData = new Dictionary<string, string>();
        }


        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public string PlugInName { get; set; }

        [JsonProperty]
        public string ActionLink { get; set; }

        [JsonProperty]
        public string FileName { get; set; }

        [JsonProperty]
        public Dictionary<string, string> FieldData { get; set; }

        [JsonProperty]
        public bool CreateCheckout { get; set; }

        [JsonProperty]
        public OfficeApplication Application { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
