/*
 * Builds a field mapping from a server metadata field, and translates a fixed set of field ids
 * into short codes.
 */
using MelnoTec.DMS;
using MelnoTec.DMS.Connection.Types;
using System.Collections.Generic;

namespace TorroNix.Config
{
    public class DMSFieldMapping : FieldMapping
    {
        /// <summary>
        /// The metadata field's name becomes the display name, its id the field name and its type
        /// string the field type; field data and mail fields are passed to the base unchanged.
        /// </summary>
        internal DMSFieldMapping(MetaField mf, IDictionary<string, string> fieldData, IEnumerable<OfficeField> mailFields)
            : base(new ExtActionFieldInfo
            {
                DisplayName = mf.Name,
                FieldName = mf.Id,
                Type = ExtActionFieldInfo.GetTypeFromString(mf.Type),
            }, fieldData, mailFields)
        {
        }

        /// <summary>
        /// Returns the code for one of the ids listed below, grouped by file name, date and user;
        /// the comparison is exact, so an id differing in case or spacing falls through to the
        /// default.
        /// </summary>
        internal static string GetField(string id)
        {
            switch (id)
            {
                // Dateinamen:
                case "10000000-0000-0000-0000-000000000001":    // C_FILENAME
                    return "F";
                case "10000000-0000-0000-0000-000000000002":    // C_FILEEXTENSION
                    return "E";
                case "10000000-0000-0000-0000-000000000003":    // C_FILELOCATION
                    return "P";

                // Datum:
                case "10000000-0000-0000-0000-000000000010":    // C_FILEDATE
                    return "D1";
                case "10000000-0000-0000-0000-000000000011":    // C_FILETIME
                    return "T1";

                // Windows-Benutzer:
                case "10000000-0000-0000-0000-000000000020":    // C_FILEUSER
                    return "U";
                case "10000000-0000-0000-0000-000000000021":    // C_FILEDOMAIN
                    return "N";
                case "10000000-0000-0000-0000-000000000022":    // C_FILEUSERDOMAIN
                    return "UN";
                case "10000000-0000-0000-0000-000000000023":    // C_FILEDOMAINUSER
                    return "NU";

                // Any other id, including null, yields an empty string rather than an error.
                default:
                    return string.Empty;
            }
        }
    }
}
