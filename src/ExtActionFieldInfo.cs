/*
 * Describes an extension-action field by name, display name and data type. GetTypeFromString maps
 * "text", "number" and "date" case-sensitively; anything else, including null or "Number", falls
 * back to String.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    class ExtActionFieldInfo : IExtActionFieldInfo
    {
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
        public ExtActionDataType Type { get; set; }

        public static ExtActionDataType GetTypeFromString(string type)
        {
            switch (type)
            {
                case "text": return ExtActionDataType.String;
                case "number": return ExtActionDataType.Integer;
                case "date": return ExtActionDataType.Date;

                default: return ExtActionDataType.String;
            }
        }
    }
}
