/*
 * Represents one stored version of a file as a read-only item in the tree. The constructor takes
 * the version record's id, formatted version, creation time and attachments, derives its display
 * name from the parent, and builds an HTML description once. Most capability flags are constant
 * false, while opening, reading info and reverting defer to a FileItem parent. File name, parent
 * id and navigation path also come from the parent chain. Metadata fields whose values are still
 * loading are left out of the description, and a weak handler on their ValueProviderChanged event
 * rebuilds it when they arrive.
 */
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Tab;

namespace TorroNix.SystemItems
{
    internal class VersionItem : BaseItem, IActionItem
    {
        /// <summary>
        /// Starts as an empty array so AdditionalAttachments never yields null, even before the
        /// constructor assigns the attachments it found.
        /// </summary>
        private IEnumerable<FileAttachmentItemBase> m_addtionalAttachments = Array.Empty<FileAttachmentItemBase>();
        private VersionInfo m_info;
        private FileAttachmentItemBase m_pdf;
        private string m_name;
        private string m_displayName;
        /// <summary>
        /// Empty until CreateHtmlDescription runs, then replaced as a whole string on each rebuild.
        /// </summary>
        private string m_htmlDescription = string.Empty;

        /// <summary>
        /// The base id joins the record's Id and Version with a space, so versions of the same file
        /// get distinct ids. Both vi and parent must be non-null, because their members are read
        /// during construction.
        /// </summary>
        public VersionItem(SystemConnection conn, VersionInfo vi, BaseItem parent) : base(conn, vi.Id + " " + vi.Version)
        {
            m_info = vi;
            // Formatted once here with the configured number of displayed version fields; since
            // SetName does nothing, the name stays as built.
            m_name = CKVersion.ToString(vi.Version, 1, Connection.Configuration.DisplayedVersionFields);
            // For example, a parent displayed as Report.docx and a formatted version "2.1" give
            // "Report.docx (2.1)".
            m_displayName = parent.DisplayName + " (" + m_name + ")";
            // Parent must be assigned before CreateHtmlDescription runs, since the description
            // reads Parent.Name and FileName, which goes through Parent.
            Parent = parent;
            Timestamp = vi.Created;
            Type = tr._("Version");
            m_pdf = PdfAttachmentItem.GetAttachment(conn, this, vi.AttachmentData);
            var additionalAttachments = new List<FileAttachmentItemBase>
            {
                EInvoicePreviewItem.GetAttachment(Connection, this, vi.AttachmentData),
                EInvoiceValidationItem.GetAttachment(Connection, this, vi.AttachmentData)
            };
            // Null results are filtered out, so AdditionalAttachments holds only the preview and
            // validation attachments that were actually returned.
            m_addtionalAttachments = additionalAttachments.Where(a => a != null).ToArray();
            // Runs last because the description uses Name, Parent, FileName and DataInfo, which
            // are all set above.
            CreateHtmlDescription();
        }

        public override string Name
        {
            get
            {
                return m_name;
            }
        }

        public override string DisplayName
        {
            get
            {
                return m_displayName;
            }
        }

        /// <summary>
        /// Versions cannot be renamed, so the requested name is ignored.
        /// </summary>
        public override void SetName(IParentWindow pwin, string value)
        {
        }

        #region IActionItem Member

        public VersionInfo DataInfo
        {
            get
            {
                return m_info;
            }
        }

        public long Size
        {
            get
            {
                return m_info.Size;
            }
        }

        /// <summary>
        /// Same value as Size, exposed as a nullable for consumers that expect one.
        /// </summary>
        public long? SizeValue
        {
            get
            {
                return m_info.Size;
            }
        }

        public override DateTime? Date
        {
            get
            {
                return m_info.Created;
            }
        }

        /// <summary>
        /// Combines the current culture's short date and short time formats with a space; returns
        /// an empty string when Date has no value.
        /// </summary>
        public override string DateString
        {
            get
            {
                var dt = this.Date;
                if (dt.HasValue)
                {
                    return dt.Value.ToShortDateString() + " " + dt.Value.ToShortTimeString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to a translated placeholder when the creator is null or empty.
        /// </summary>
        public override string UserString
        {
            get
            {
                if (!String.IsNullOrEmpty(m_info.CreatedBy))
                {
                    return m_info.CreatedBy;
                }
                return tr._("MelveVo");
            }
        }

        public string FileNameWithVersion
        {
            get
            {
                // Inserts "-V" and the version before the parent's extension, with underscores
                // turned into hyphens. For example, parent "Report.docx" and a version formatted
                // as "2_1" give "Report-V2-1.docx". A parent is required here.
                return Path.GetFileNameWithoutExtension(Parent.Name) + "-V" + Version.ToString(1, Connection.Configuration.DisplayedVersionFields).Replace("_", "-") + Path.GetExtension(Parent.Name);
            }
        }

        public string ParentId
        {
            // Prefers the grandparent's Id. Without a grandparent, it asks a parent that is an
            // action item for its own ParentId. It returns null when there is no parent or neither
            // case applies.
            get
            {
                if (Parent != null)
                {
                    if (Parent.Parent != null)
                    {
                        return Parent.Parent.Id;
                    }
                    if (Parent is IActionItem)
                    {
                        return ((IActionItem)Parent).ParentId;
                    }
                }
                return null;
            }
        }

        public string FileId
        {
            get
            {
                return m_info.Id;
            }
        }

        public string FileName
        {
            get
            {
                // Delegates to the parent, so every version of a file reports the parent's file
                // name; returns null when the parent is not an action item.
                if (Parent is IActionItem)
                {
                    return ((IActionItem)Parent).FileName;
                }
                return null;
            }
        }

        public CKVersion Version
        {
            get
            {
                // Builds a new CKVersion from the record on each read.
                return new CKVersion(m_info.Version);
            }
        }

        public byte[] Hash
        {
            get
            {
                // Decodes the stored hash text with FromHexString on each read.
                return m_info.Hash.FromHexString();
            }
        }

        public bool IsVersion
        {
            get
            {
                return true;
            }
        }

        public bool CanOpen
        {
            get
            {
                // Opening is allowed only when the parent is a FileItem that can itself be opened.
                FileItem fi = Parent as FileItem;
                if (fi == null)
                {
                    return false;
                }
                return fi.CanOpen;
            }
        }

        public bool CanDatevExport
        {
            get
            {
                return false;
            }
        }

        public bool CanEdit
        {
            get
            {
                return false;
            }
        }

        public bool CanCreateVersion
        {
            get
            {
                return false;
            }
        }

        public bool CanArchive
        {
            get
            {
                return false;
            }
        }

        public bool CanRevertTo
        {
            get
            {
                // Reverting is offered only when the parent is an editable FileItem in the
                // Modified or OnVersion state. Any other parent type or state returns false.
                FileItem fi = Parent as FileItem;
                if (fi == null)
                {
                    return false;
                }
                if (!fi.CanEdit)
                {
                    return false;
                }
                if (fi.State != FileState.Modified && fi.State != FileState.OnVersion)
                {
                    return false;
                }
                return true;
            }
        }

        public bool CanDelete
        {
            get
            {
                return false;
            }
        }

        public bool CanDestroy
        {
            get
            {
                return false;
            }
        }

        public bool CanCheckout
        {
            get
            {
                return false;
            }
        }

        public bool CanRename
        {
            get
            {
                return false;
            }
        }

        public bool CanStopCheckout
        {
            get
            {
                return false;
            }
        }

        public bool CanUpdateCheckout
        {
            get
            {
                return false;
            }
        }

        public bool CanAddFiles
        {
            get
            {
                return false;
            }
        }

        public bool CanReadInfo
        {
            get
            {
                // Reading info follows the parent FileItem's permission, and is false for any
                // other parent type.
                FileItem fi = Parent as FileItem;
                if (fi == null)
                {
                    return false;
                }
                return fi.CanReadInfo;
            }
        }

        public GotoPath GotoPath
        {
            get
            {
                // Returns null when there is no parent, when the parent is not an action item, or
                // when it gives no path.
                if (Parent == null)
                {
                    return null;
                }
                if (!(Parent is IActionItem))
                {
                    return null;
                }

                var gp = ((IActionItem)Parent).GotoPath;
                if (gp == null)
                {
                    return null;
                }
                if (Version != null)
                {
                    // Appends this version, formatted with three fields, to the parent's content
                    // path. The ContentPath on the object returned by the parent is replaced
                    // before that object is handed back.
                    gp.ContentPath = gp.ContentPath.Concat(new[] { Version.ToString(3) }).ToArray();
                }
                return gp;
            }
        }

        public bool IsFavorite
        {
            get
            {
                return false;
            }
        }

        public bool CanBeFavorite
        {
            get
            {
                return false;
            }
        }

        public bool AlertUserOnChange
        {
            get
            {
                return false;
            }
        }

        public bool CreateVersionCreate
        {
            get
            {
                return false;
            }
        }

        public bool CreateVersionCheckin
        {
            get
            {
                return false;
            }
        }

        public bool AutomaticOCR
        {
            get
            {
                return false;
            }
        }

        public bool CanAlertUserOnChange
        {
            get
            {
                return false;
            }
        }

        public bool CanCreate
        {
            get
            {
                return false;
            }
        }

        public bool CanLinkTo
        {
            get
            {
                return false;
            }
        }

        public bool HasFileDeps(bool forEdit)
        {
            // Dependencies are reported only for read access; with forEdit set, or with no group
            // data on the record, there are none.
            if (forEdit)
            {
                return false;
            }
            return m_info.GroupData != null && m_info.GroupData.Length > 0;
        }

        public FileGroupList GetDeps(bool forEdit)
        {
            // Returns null in exactly the cases where HasFileDeps returns false. Otherwise it
            // wraps the group data together with this record's id and version.
            if ((m_info.GroupData == null || m_info.GroupData.Length == 0) || forEdit)
            {
                return null;
            }
            return new FileGroupList(Connection, m_info.Id, m_info.Version, m_info.GroupData);
        }

        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Versions are leaves, so they have no children in any view mode.
            return Task.FromResult(EmptyList);
        }

        public override bool HasChildren(ViewMode mode)
        {
            return false;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return false;
        }

        protected override uint SortLevel
        {
            get { return 65536 + 100; }
        }

        /// <summary>
        /// Uses the parent's preview tab headers, or null when there is no parent.
        /// </summary>
        public override string GetPreviewTabHeader(PreviewType tabType) => Parent?.GetPreviewTabHeader(tabType);

        public override FileAttachmentItemBase PdfAttachment => m_pdf;

        public override IEnumerable<FileAttachmentItemBase> AdditionalAttachments => m_addtionalAttachments;

        public override string HtmlDescription => m_htmlDescription;

        public DateTime? Created => m_info?.Created;

        public string CreatedBy => m_info?.CreatedBy;

        public DateTime? Imported => m_info?.Imported;

        public string ImportedBy => m_info?.ImportedBy;

        #endregion IActionItem Member

        /// <summary>
        /// Wraps the detail fragment in a complete HTML page that links the editor stylesheet. It
        /// is called from the constructor and again whenever a pending field's values arrive.
        /// </summary>
        private void CreateHtmlDescription()
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"<html>");
            sb.AppendLine(@"<head>");
            sb.AppendLine(@"   <link rel=""stylesheet"" href=""ckdoc://media/css/editor.css""/>");
            sb.AppendLine(@"</head>");
            sb.AppendLine(@"<body>");
            sb.Append(CreateDetailDescription());
            sb.AppendLine(@"</body>");
            sb.AppendLine(@"</html>");
            m_htmlDescription = sb.ToString();
        }

        /// <summary>
        /// Builds the body in this order: an extension heading, then the file name and version,
        /// then the field values on this version, then the import, creation, type, size and id
        /// lines. Names and user strings go through WebUtility.HtmlEncode, while field values only
        /// have angle brackets escaped.
        /// </summary>
        private string CreateDetailDescription()
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"<br />");
            sb.AppendLine(@"<h2>");
            sb.Append(@"[");
            sb.Append(WebUtility.HtmlEncode(Path.GetExtension(Parent.Name)));
            sb.AppendLine(@"]");
            sb.AppendLine(@"</h2>");
            sb.Append(@"<big>");
            sb.Append(WebUtility.HtmlEncode(FileName));
            sb.AppendLine(@" ");
            sb.Append(@" ");
            sb.Append(tr._(@"Version"));
            sb.Append(@" ");
            sb.Append(WebUtility.HtmlEncode(this.Name));
            sb.Append(@"</big>");
            sb.AppendLine(@"<br />");
            sb.AppendLine(@"<br />");
            sb.AppendLine(@"<br />");
            var fields = DataInfo?.FieldData;
            if (fields != null && fields.Length > 0)
            {
                sb.Append(@"<strong>");
                sb.Append(tr._(@"Field_values"));
                sb.AppendLine(@":</strong>");
                foreach (var data in fields)
                {
                    MetadataField field = Connection.GetField(data.FieldId);
                    // Fields the connection does not know, or that are marked NotExists, are
                    // skipped.
                    if (field?.NotExists ?? true)
                        continue;
                    // The field is checked under its own lock, and a field that still needs values
                    // is left out for now. The handler is removed before it is added, so repeated
                    // rebuilds never subscribe it twice. The weak event manager does not keep this
                    // item alive through the subscription.
                    lock (field)
                    {
                        if (field.NeedsValues)
                        {
                            WeakEventManager<MetadataField, EventArgs>.RemoveHandler(field, nameof(MetadataField.ValueProviderChanged), HtmlDescriptionChanged);
                            WeakEventManager<MetadataField, EventArgs>.AddHandler(field, nameof(MetadataField.ValueProviderChanged), HtmlDescriptionChanged);
                            continue;
                        }
                    }
                    sb.Append(@"<b>");
                    sb.Append(WebUtility.HtmlEncode(field.Name));
                    sb.AppendLine(@": </b>");
                    sb.AppendLine(@"<i>");
                    // Converts the raw value to HTML-ready text, formats it for the field's server
                    // definition, and then escapes < and >.
                    sb.AppendLine(Helper.GetAsMetafieldDisplayText(FileItem.ToHtmlFieldValue(data.Data), field.ServerField).Replace(@"<", @"&lt;").Replace(@">", @"&gt;"));
                    sb.AppendLine(@"</i>");
                }
                sb.AppendLine(@"<br />");
            }
            sb.Append(@"<strong>");
            sb.Append(tr._(@"File_info"));
            sb.AppendLine(@":</strong>");
            // Import lines appear only when their values are present, whereas creation time and
            // creator are always written.
            if (Imported.HasValue)
            {
                sb.Append(@"<em>&emsp;");
                sb.Append(tr._(@"File_Imported"));
                sb.Append(@": ");
                sb.Append(Imported.Value.ToString(@"G"));
                sb.AppendLine(@"<br />");
            }
            if (!string.IsNullOrEmpty(ImportedBy))
            {
                sb.Append(@"<em>&emsp;");
                sb.Append(tr._(@"File_ImportedFrom"));
                sb.Append(@": ");
                sb.Append(WebUtility.HtmlEncode(ImportedBy));
                sb.AppendLine(@"<br />");
            }
            if (!string.IsNullOrEmpty(DataInfo.ImportedOnBehalfOf))
            {
                // On-behalf-of lines are indented one step further, using two em spaces instead of
                // one.
                sb.Append(@"<em>&emsp;&emsp;");
                sb.Append(tr._(@"File_modifiedForUser", WebUtility.HtmlEncode(DataInfo.ImportedOnBehalfOf)));
                sb.AppendLine(@"<br />");
            }
            sb.Append(@"<em>&emsp;");
            sb.Append(tr._(@"File_Created"));
            sb.Append(@": ");
            sb.Append(DataInfo.Created.ToString(@"G"));
            sb.AppendLine(@"<br />");
            sb.Append(@"<em>&emsp;");
            sb.Append(tr._(@"File_MelveVoFrom"));
            sb.Append(@": ");
            sb.Append(WebUtility.HtmlEncode(DataInfo.CreatedBy));
            sb.AppendLine(@"<br />");
            if (!string.IsNullOrEmpty(DataInfo.CreatedOnBehalfOf))
            {
                sb.Append(@"<em>&emsp;&emsp;");
                sb.Append(tr._(@"File_modifiedForUser", WebUtility.HtmlEncode(DataInfo.CreatedOnBehalfOf)));
                sb.AppendLine(@"<br />");
            }
            sb.AppendLine(@"<br />");
            sb.Append(@"<em>&emsp;");
            sb.Append(tr._(@"File_Type"));
            sb.Append(@": ");
            sb.Append(WebUtility.HtmlEncode(FileTypeNames.GetExtensionTypeName(Parent.Name)));
            sb.AppendLine(@"<br />");
            sb.Append(@"<em>&emsp;");
            sb.Append(tr._(@"File_Size"));
            sb.Append(@": ");
            // Size is shown in kilobytes, rounded up: 0 bytes gives 0 KB, 1024 gives 1 KB, and
            // 1025 gives 2 KB.
            sb.AppendFormat(@"{0} KB", Math.Ceiling(Size / 1024.0));
            sb.AppendLine(@"<br />");
            sb.Append(@"<em>&emsp;");
            sb.Append(tr._(@"File_ID"));
            sb.Append(@": ");
            sb.Append(WebUtility.HtmlEncode(Id));
            sb.AppendLine(@"<br />");
            sb.AppendLine(@"<br />");
            return sb.ToString();
        }

        /// <summary>
        /// Runs through the weak event when a pending field's value provider changes. It rebuilds
        /// the whole description, then raises a change for HtmlDescription so bound views refresh.
        /// </summary>
        private void HtmlDescriptionChanged(object sender, EventArgs args)
        {
            CreateHtmlDescription();
            OnPropertiesChanged(nameof(HtmlDescription));
        }

        private string ToSaveString(string input)
        {
            StringInfo si = new StringInfo(input);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < si.LengthInTextElements; ++i)
            {
                string s = si.SubstringByTextElements(i, 1);
                if (s.Length > 1)
                {
                    sb.Append('�'); //FFFD
                }
                else
                {
                    sb.Append(s);
                }
            }
            return sb.ToString();
        }
    }
}
