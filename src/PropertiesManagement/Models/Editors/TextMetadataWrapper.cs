/*
 * Text metadata editor that caps its display text at 1480 characters; CheckCurrentData cuts any
 * longer value to that length, and a MaxLength of zero or less would disable the cap.
 */
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    internal class TextMetadataWrapper : MetadataWrapper
    {
        internal TextMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) : base(fileId, field, data, isReadOnly)
        {
            MaxLength = 1480;
        }

        public int MaxLength { get; private set; }

        protected override void CheckCurrentData()
        {
            if (MaxLength > 0 && DisplayData?.Length > MaxLength)
            {
                DisplayData = DisplayData.Substring(0, MaxLength);
            }
        }
    }
}
