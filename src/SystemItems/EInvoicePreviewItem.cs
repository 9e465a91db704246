/*
 * Attachment node for an e-invoice's visualization subfile. It is exposed as a PDF whose file name
 * gets the "_Lesefassung" postfix, and it is titled after its parent.
 */
namespace TorroNix.SystemItems;

using SME.GUI.Images;
using Types;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using System.Collections.Generic;
using System.Linq;

[IconData(name = @"application_pdf_preview")]
class EInvoicePreviewItem : FileAttachmentItemBase
{
    public EInvoicePreviewItem(SystemConnection conn, BaseItem parent, GroupData gd)
        : base(conn, parent, gd)
    {
    }

    public static EInvoicePreviewItem GetAttachment(SystemConnection conn, BaseItem parent, IEnumerable<GroupData> gd)
    {
            EInvoicePreviewItem result = null;
            // The first entry carrying the visualization flag is used. The result is null for null
            // input, for no flagged entry, or for an entry with a zero subfile version and no
            // embedded data.
            var groupData = gd?.FirstOrDefault(a => a.Flags.HasFlag(SubfileFlags.EInvoiceVisualization));
            if (groupData != null)
            {
                if (new CKVersion(groupData.SubfileVersion) != CKVersion.Zero || groupData.Flags.HasFlag(SubfileFlags.HasEmbeddedData))
                {
                    result = new EInvoicePreviewItem(conn, parent, groupData);
                }
            }
            return result;
    }

    public override PreviewType PreviewType
    {
        get
        {
            return PreviewType.EInvoicePreview;
        }
    }

    public override string LinkIdentifier
    {
        get
        {
            return @"EInvoicePreview";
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
            return @"_Lesefassung";
        }
    }

    public override string DisplayName
    {
        get
        {
            if (this.Parent == null)
                return null;

            var title = tr._("Lesefassung");

            // The parent's display name is followed by the translated title inside the
            // round-bracket texts; without a parent the name is null.
            return this.Parent.DisplayName + Resources.Texts.FA_LRound + title + Resources.Texts.FA_RRound;
        }
    }

}
