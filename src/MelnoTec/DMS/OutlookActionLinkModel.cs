/*
 * Holds one Outlook filing action as JSON. It records the target plug-in and action link, the
 * field values to fill, optional category assignment, and an optional move of the mail to a
 * folder. It also records whether the mail, its attachments or both are filed. Unknown JSON
 * properties go to AdditionalData so they survive round trips.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace MelnoTec.DMS
{
    /// <summary>
    /// Outlook filing action. Only [JsonProperty] members persist.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class OutlookActionLinkModel
    {
        /// <summary>
        /// Newtonsoft.Json runs this constructor before filling properties, so these defaults hold
        /// for any property absent from the JSON. By default the mail itself is filed, attachments
        /// are not, the mail is not saved as a message file, and FieldData starts as an empty
        /// dictionary.
        /// </summary>
        public OutlookActionLinkModel()
        {
            FieldData = new Dictionary<string, string>();
            ApplyToMail = true;
            ApplyToAttachment = false;
            SaveAsMsg = false;
        }


        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public string PlugInName { get; set; }

        [JsonProperty]
        public string ActionLink { get; set; }

        [JsonProperty]
        public bool AssignCategory { get; set; }

        [JsonProperty]
        public string Category { get; set; }

        [JsonProperty]
        public string FileName { get; set; }

        [JsonProperty]
        public Dictionary<string, string> FieldData { get; set; }

        [JsonProperty]
        public bool MultiFile { get; set; }

        [JsonProperty]
        public bool MoveToFolder { get; set; }

        [JsonProperty]
        public string MoveToFolderName { get; set; }

        /// <summary>
        /// MoveToFolderStoreId and MoveToFolderEntryId are kept as plain strings next to
        /// MoveToFolderName.
        /// </summary>
        [JsonProperty]
        public string MoveToFolderStoreId { get; set; }

        [JsonProperty]
        public string MoveToFolderEntryId { get; set; }

        [JsonProperty]
        public bool ApplyToMail { get; set; }

        [JsonProperty]
        public bool SaveAsMsg { get; set; }

        [JsonProperty]
        public bool ApplyToAttachment { get; set; }

        [JsonProperty]
        public bool SaveAttachments { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
