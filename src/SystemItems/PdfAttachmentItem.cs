/*
 * Builds a PDF attachment item from a document's subfile group entries by picking the first plain
 * PDF entry. An entry qualifies only if it has a non-zero version or carries the PdfDocument flag.
 * The item reports a PDF preview, the file subfile link identifier and a .pdf extension, and it
 * names itself after its parent.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// Represents a PDF attachment based on the given GroupData.
    /// Requires the subfile to contain a PDF attachment with non-zero version or flagged as PDF document.
    /// </summary>
    internal class PdfAttachmentItem : FileAttachmentItemBase
    {
        public PdfAttachmentItem(SystemConnection conn, BaseItem parent, GroupData gd)
            : base(conn, parent, gd)
        {
        }

        /// <summary>
        /// Returns null when gd is null, when no entry qualifies, or when the chosen entry has a
        /// zero version and lacks PdfDocument.
        /// </summary>
        public static PdfAttachmentItem GetAttachment(SystemConnection conn, BaseItem parent, IEnumerable<GroupData> gd)
        {
            PdfAttachmentItem attachment = null;

            // Only the first entry that carries Pdf and none of PdfArchive, PdfGeneratedPortfolio
            // or PdfEncryptedPortfolio is examined; later matches are never tried.
            GroupData data = gd?.FirstOrDefault(a => a.Flags.HasFlag(SubfileFlags.Pdf) && !a.Flags.HasFlag(SubfileFlags.PdfArchive) && !a.Flags.HasFlag(SubfileFlags.PdfGeneratedPortfolio) && !a.Flags.HasFlag(SubfileFlags.PdfEncryptedPortfolio));

            if (data != null)
            {
                if (new CKVersion(data.SubfileVersion) != CKVersion.Zero || data.Flags.HasFlag(SubfileFlags.PdfDocument))
                {
                    attachment = new PdfAttachmentItem(conn, parent, data);
                }
            }

            return attachment;
        }

        public override PreviewType PreviewType => PreviewType.PdfPreview;

        public override string LinkIdentifier => FileClipData.kFileSubfileIdent;

        public override string FilenameExtension => ".pdf";

        public override string DisplayName
        {
            get
            {
                if (Parent == null)
                {
                    return null;
                }
                string attachment = tr._("attachment");
                // A parent shown as Invoice yields Invoice (attachment), with the word translated.
                string displayName = Parent.DisplayName + " (" + attachment + ")";

                return displayName;
            }
        }
    }
}
