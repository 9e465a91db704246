/*
 * Attachment node for an e-invoice's validation subfile. It is exposed as a PDF report with a
 * fixed file name postfix and titled after its parent.
 */
namespace TorroNix.SystemItems;

using SME.GUI.Images;
using Types;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using System.Collections.Generic;
using System.Linq;

[IconData(name = @"E_INVOICE_16")]
class EInvoiceValidationItem : FileAttachmentItemBase
{
    public EInvoiceValidationItem(SystemConnection conn, BaseItem parent, GroupData gd)
        : base(conn, parent, gd)
    {
    }

    public static EInvoiceValidationItem GetAttachment(SystemConnection conn, BaseItem parent, IEnumerable<GroupData> gd)
    {
            EInvoiceValidationItem result = null;
            // Only the first entry carrying the validation flag is considered. A result is created
            // only when that entry has a non-zero subfile version or embedded data, and is null
            // otherwise, including for null input.
            var groupData = gd?.FirstOrDefault(a => a.Flags.HasFlag(SubfileFlags.EInvoiceValidation));
            if (groupData != null)
            {
                if (new CKVersion(groupData.SubfileVersion) != CKVersion.Zero || groupData.Flags.HasFlag(SubfileFlags.HasEmbeddedData))
                {
                    result = new EInvoiceValidationItem(conn, parent, groupData);
                }
            }
            return result;
    }

    public override PreviewType PreviewType
    {
        get
        {
            return PreviewType.EInvoiceValidation;
        }
    }

    public override string LinkIdentifier
    {
        get
        {
            return @"EInvoiceValidation";
        }
    }

    public override string FilenameExtension
    {
        get
        {
            return @".pdf";
        }
    }

    public override string FilenamePostfix
    {
        get
        {
            return @"_Visualisierung";
        }
    }

    public override string DisplayName
    {
        get
        {
            if (this.Parent == null)
                return null;

            var title = tr._("Prüfbericht");

            // The translated report title goes inside the round-bracket texts after the parent's
            // display name; null is returned when there is no parent.
            return this.Parent.DisplayName + Resources.Texts.FA_LRound + title + Resources.Texts.FA_RRound;
        }
    }

}
