/*
 * Wraps one search hit, either a file or one of its versions, as a grid row. It derives display
 * values such as type, state, lock icon, dates and mail metadata from the file and version records
 * it inherits, and it prefers the version record whenever one is set. The PDF and extra
 * attachments are looked up on first read and then cached. The details HTML is produced through
 * the owning source, and raising change notifications tells the grid to refresh. Items are equal
 * and ordered by file Id and then by version, with the plain file ahead of its versions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;

namespace TorroNix.FileView.Models
{
    class SearchGridItem : SearchResultItem, IComparable, IComparable<SearchGridItem>
    {
        /// <summary>
        /// Field ids used as metadata keys, plus the tokens that GetField and MailHasAttachments
        /// use to clean values and to match them exactly.
        /// </summary>
        private static class Constants
        {
            public const string MailSubjectFieldID = MelnoTec.DMS.Globals.FieldEmailSubject, MailReceivedFieldID = MelnoTec.DMS.Globals.FieldEmailReceived, MailSenderFieldID = MelnoTec.DMS.Globals.FieldEmailSender,
                MailToFieldID = MelnoTec.DMS.Globals.FieldEmailTo, MailCCFieldID = MelnoTec.DMS.Globals.FieldEmailCc, MailAttachmentsFieldID = MelnoTec.DMS.Globals.FieldEmailHasAttachments,
                MailReceivedFieldFormat = "s", MailFieldsNewLineToken = "; ", TrueString = "True", FalseString = "False", LeftObliqueToken = "\\", NewLineToken = "\n";
        }
        /// <summary>
        /// Keeps the parent so that later calls can reach its connection configuration and its HTML
        /// generator.
        /// </summary>
        internal SearchGridItem(SearchGridItemsSource parent, FileDataInfo fi, VersionInfo vi)
            : base(parent.Connection, fi, vi)
        {
            // Any exception thrown while taking the extension from Name is swallowed, and
            // Extension then stays empty; for example, "report.pdf" yields ".pdf".
            try
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    Extension = Path.GetExtension(Name);
                }
            }
            catch {  }

            SearchParent = parent;
        }

        /// <summary>
        /// Set once the PDF lookup has run, so a lookup that finds nothing (null) is still not
        /// repeated.
        /// </summary>
        bool m_PdfLoaded;
        FileAttachmentItemBase m_PdfAttachmentItem;

        public string Extension { get; private set; } = String.Empty;

        private IEnumerable<FileAttachmentItemBase> m_addtionalAttachments = [];
        private bool m_additionalAttachmentsLoaded;

        /// <summary>
        /// Gives a string such as ".pdf - " followed by the registered type name, or an empty
        /// string when there is no extension.
        /// </summary>
        public string FileType
        {
            get
            {
                if (!string.IsNullOrEmpty(Extension))
                {
                    return Extension + " - " + FileTypeNames.GetNameForExtension(Extension);
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        public ImageSource FileTypeImage
        {
            get
            {
                if (!string.IsNullOrEmpty(Extension))
                {
                    return MainActions.IconWrapper.getSystemIconForExtension(Extension);
                }
                return null;
            }
        }
        public string Directory
        {
            get
            {
                return FileInfo.Path;
            }
        }
        /// <summary>
        /// The checks go in priority order: a version always shows the version text, a lock held by
        /// someone else shows its owner, and only then is the generic file state used.
        /// </summary>
        public string State
        {
            get
            {
                if (IsVersion)
                {
                    return tr._("Version");
                }
                if (Locked && !OwnLock && LockInfo != null)
                {
                    return tr._("Locked by {0}", LockInfo.LockedBy);
                }
                return Helper.GetFileStateString(FileInfo);
            }
        }
        public override string VersionString
        {
            get
            {
                // The version is formatted through CKVersion, limited to the number of fields that
                // the connection's configuration asks to display.
                if (VersionInfo != null)
                {
                    var cv = new CKVersion(VersionInfo.Version);
                    return cv.ToString(1, SearchParent.Connection.Configuration.DisplayedVersionFields);
                }
                return string.Empty;
            }
        }

        public DateTime CreatedOn
        {
            get { return FileInfo.Created; }
        }

        public string CreatedBy
        {
            get { return FileInfo.CreatedBy; }
        }

        public DateTime? ModifiedOn
        {
            get { return FileInfo.Modified; }
        }

        /// <summary>
        /// The modifier is only reported when a modification time exists, so the two columns stay
        /// in step.
        /// </summary>
        public string ModifiedBy
        {
            get
            {
                if (FileInfo.Modified.HasValue)
                {
                    return FileInfo.ModifiedBy;
                }
                return null;
            }
        }

        public DateTime? VersionedOn
        {
            get
            {
                if (VersionInfo != null)
                {
                    return VersionInfo.Created;
                }
                return null;
            }
        }

        public string VersionedBy
        {
            get
            {
                if (VersionInfo != null)
                {
                    return VersionInfo.CreatedBy;
                }
                return null;
            }
        }

        /// <summary>
        /// The import data of the version takes precedence, and the file's own import data is the
        /// fallback.
        /// </summary>
        public DateTime? ImportedOn
        {
            get
            {
                if (VersionInfo != null)
                {
                    return VersionInfo.Imported;
                }
                return FileInfo.Imported;
            }
        }

        public string ImportedBy
        {
            get
            {
                if (VersionInfo != null)
                {
                    return VersionInfo.ImportedBy;
                }
                return FileInfo.ImportedBy;
            }
        }
        /// <summary>
        /// Only non-version, locked items with lock details get an icon. A lock without the
        /// Permanent flag is shown as someone else's. A permanent lock that is CheckedOut but not
        /// Committed shows the own icon. Otherwise, if PermanentLock is set, a checkout found by
        /// CheckoutManager picks the committed icon. A permanent lock that matches none of these
        /// cases returns null.
        /// </summary>
        public string LockIconName
        {
            get
            {
                if (IsVersion == false)
                {
                    if (Locked)
                    {
                        if (LockInfo != null)
                        {
                            if ((LockInfo.Flags & LockInfoFlags.Permanent) != 0)
                            {
                                if ((LockInfo.Flags & (LockInfoFlags.CheckedOut | LockInfoFlags.Committed)) == LockInfoFlags.CheckedOut)
                                {
                                    return "BWLockOwn16";
                                }
                                else if (PermanentLock)
                                {
                                    if (CheckoutManager.FindCheckout(this) != null)
                                    {
                                        return "BWLockOwnCommitted16";
                                    }
                                    else
                                    {
                                        return "BWLockOwn16";
                                    }
                                }
                            }
                            else
                            {
                                return "BWLockOther16";
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The lookup runs lazily and once, on the version's attachment data when present and
        /// otherwise on the file's.
        /// </summary>
        public override FileAttachmentItemBase PdfAttachment
        {
            get
            {
                if (m_PdfLoaded == false)
                {
                    if (VersionInfo != null)
                    {
                        m_PdfAttachmentItem = PdfAttachmentItem.GetAttachment(Connection, this, VersionInfo.AttachmentData);
                    }
                    else if (FileInfo != null)
                    {
                        m_PdfAttachmentItem = PdfAttachmentItem.GetAttachment(Connection, this, FileInfo.AttachmentData);
                    }

                    m_PdfLoaded = true;
                }
                return m_PdfAttachmentItem;
            }
        }

        /// <summary>
        /// Reading this property has a side effect: on first use it also sets IsZUGFeRD, which
        /// GetPreviewTabHeader relies on.
        /// </summary>
        public override IEnumerable<FileAttachmentItemBase> AdditionalAttachments
        {
            get
            {
                if (!m_additionalAttachmentsLoaded)
                {
                    // Falls back to an empty collection when neither record exists, so the lookups
                    // below always get a value.
                    var attachmentData = VersionInfo != null ? VersionInfo.AttachmentData :
                                         FileInfo != null ? FileInfo.AttachmentData :
                                         [];

                    var items = new List<FileAttachmentItemBase>
                        {
                            EInvoicePreviewItem.GetAttachment(Connection, this, attachmentData),
                            EInvoiceValidationItem.GetAttachment(Connection, this, attachmentData)
                        };

                    // Either lookup may return null, so the nulls are removed and the result is
                    // stored as an array that later reads reuse.
                    m_addtionalAttachments = items.Where(a => a != null).ToArray();
                    m_additionalAttachmentsLoaded = true;

                    // True when any subfile carries the XMLMetaData flag.
                    IsZUGFeRD = attachmentData != null ? attachmentData.Any(a => a.Flags.HasFlag(SubfileFlags.XMLMetaData)) : false;
                }

                return m_addtionalAttachments;
            }
        }
        private bool IsZUGFeRD { get; set; }

        public override string GetPreviewTabHeader(PreviewType tabType)
        {
            // Forces the lazy attachment load so that IsZUGFeRD holds a real value before it is
            // tested below.
            _ = AdditionalAttachments;

            // Only items flagged as ZUGFeRD get the two special headers, and every other case is
            // handed to the base class.
            if (IsZUGFeRD)
            {
                if (tabType == PreviewType.FilePreview)
                {
                    return tr._("Originaldatei");
                }
                else if (tabType == PreviewType.EInvoicePreview)
                {
                    return tr._("Rechnungsvorschau");
                }
            }
            return base.GetPreviewTabHeader(tabType);
        }

        public string MailSubject
        {
            get
            {
                return GetField(Constants.MailSubjectFieldID, string.Empty);
            }
        }

        public DateTime? MailReceived
        {
            get
            {
                try
                {
                    // The value must match the standard sortable pattern "s" exactly, under the
                    // invariant culture; any other text, or a missing field, yields null.
                    if (DateTime.TryParseExact(GetField(Constants.MailReceivedFieldID, string.Empty), Constants.MailReceivedFieldFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ret))
                    {
                        return ret;
                    }
                }
                catch
                {
                }
                return null;
            }
        }

        public string MailSender
        {
            get
            {
                return GetField(Constants.MailSenderFieldID, string.Empty);
            }
        }

        /// <summary>
        /// Recipient lists stored on several lines come back joined with "; ", so "a\nb" becomes
        /// "a; b".
        /// </summary>
        public string MailTo
        {
            get
            {
                return GetField(Constants.MailToFieldID, Constants.MailFieldsNewLineToken);
            }
        }

        public string MailCC
        {
            get
            {
                return GetField(Constants.MailCCFieldID, Constants.MailFieldsNewLineToken);
            }
        }


        /// <summary>
        /// The match is exact and case-sensitive, so only "True" or "False" get a label, and any
        /// other value, or none, gives null.
        /// </summary>
        public string MailHasAttachments
        {
            get
            {
                string attch = GetField(Constants.MailAttachmentsFieldID);

                switch (attch)
                {
                    case Constants.TrueString:
                        return tr._("Attachments");
                    case Constants.FalseString:
                        return tr._("No Attachments");
                }
                return null;

            }
        }


        /// <summary>
        /// Returns null when there is no file record, even if a version record exists. Field data
        /// of the version wins over the file's, and the first entry with a matching id is used. All
        /// backslashes are stripped before each "\n" is replaced, so "a\\b\nc" with "; " gives "ab;
        /// c". The default separator simply drops line breaks.
        /// </summary>
        private string GetField(string id, string newLineSpeparator = "")
        {
            var fid = id;
            if (FileInfo != null)
            {
                FieldData[] fd;
                if (VersionInfo != null)
                {
                    fd = VersionInfo.FieldData;
                }
                else
                {
                    fd = FileInfo.FieldData;
                }
                var fvd = fd?.FirstOrDefault(a => a.FieldId == fid);
                return fvd?.Data?.Replace(Constants.LeftObliqueToken, String.Empty).Replace(Constants.NewLineToken, newLineSpeparator);
            }
            return null;
        }

        /// <summary>
        /// Counts how mail-like the item is: one point each for subject, a parsed received time,
        /// To, sender and CC, plus one point for a ".msg" extension compared without case, so the
        /// result is 0 to 6. If an exception is thrown, the points counted up to that moment are
        /// kept.
        /// </summary>
        internal int GetMailScore()
        {
            int score = 0;
            try
            {
                if (!string.IsNullOrEmpty(MailSubject))
                {
                    score++;
                }
                if (MailReceived != null)
                {
                    score++;
                }
                if (!string.IsNullOrEmpty(MailTo))
                {
                    score++;
                }
                if (!string.IsNullOrEmpty(MailSender))
                {
                    score++;
                }
                if (!string.IsNullOrEmpty(MailCC))
                {
                    score++;
                }
                if (string.Compare(Extension, ".msg", true) == 0)
                {
                    score++;
                }
            }
            catch { }
            return score;
        }


        internal SearchGridItemsSource SearchParent { get; private set; }

        // Further grid values: author, title, keywords (the metadata values), PDF icon and version number.
        public string Author => CreatedBy;
        public string Title => Name;
        /// <summary>
        /// Joins all non-empty field values of the version, or else of the file, with spaces, and
        /// gives an empty string when there are no fields.
        /// </summary>
        public string Tags => string.Join(" ", ((VersionInfo != null ? VersionInfo.FieldData : FileInfo?.FieldData) ?? new FieldData[0]).Select(a => a.Data).Where(a => !string.IsNullOrEmpty(a)));
        public string PdfcolumnImg => PdfAttachment?.DisplayIconName;
        public string VersionNumberString => VersionString;

        public override string HtmlDescription
        {
            get
            {
                return SearchDetailsHtml;
            }
        }

        private string m_SearchDetailsHtml = string.Empty;

        /// <summary>
        /// When the cached HTML is empty, the getter asks the parent to generate it, then returns
        /// whatever is stored at that moment, which may still be empty.
        /// </summary>
        internal string SearchDetailsHtml
        {
            get
            {
                if (string.IsNullOrEmpty(m_SearchDetailsHtml))
                {
                    SearchParent.GenDetailsHtmlCode(this);
                }
                return m_SearchDetailsHtml;
            }
            set
            {
                // The notification is raised only when the new text differs, which avoids needless
                // grid refreshes.
                bool cg = string.Compare(value, m_SearchDetailsHtml) != 0;
                m_SearchDetailsHtml = value;
                if (cg)
                {
                    OnPropertiesChanged();
                }
            }
        }

        bool m_InfoPending;
        /// <summary>
        /// Only clearing the flag raises a change notification, so the grid refreshes once the
        /// pending information has arrived.
        /// </summary>
        internal bool InfoPending
        {
            get
            {
                return m_InfoPending;
            }
            set
            {
                m_InfoPending = value;
                if (m_InfoPending == false)
                {
                    OnPropertiesChanged();
                }
            }
        }

        /// <summary>
        /// Has an event-handler signature, so it can be attached to change events; it regenerates
        /// the details HTML for this item.
        /// </summary>
        internal void FieldChanged(object sender, EventArgs args)
        {
            SearchParent.GenDetailsHtmlCode(this);
        }

        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Hashes only the Id, which fits Equals because equal items always share an Id, although a
        /// file and its versions do collide.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        /// <summary>
        /// Anything that is not a SearchGridItem becomes null here and so compares as greater (1);
        /// as a result Equals returns false for such objects.
        /// </summary>
        public int CompareTo(object obj)
        {
            return CompareTo(obj as SearchGridItem);
        }

        /// <summary>
        /// Orders by Id first. For the same Id, the item without a version comes before any version
        /// of it, and two versions are ordered by their Version values.
        /// </summary>
        public int CompareTo(SearchGridItem other)
        {
            if (other == null)
            {
                return 1;
            }
            int cp = this.Id.CompareTo(other.Id);
            if (cp == 0)
            {
                if (this.VersionInfo == null)
                {
                    if (other.VersionInfo != null)
                    {
                        cp = -1;
                    }
                    else
                    {
                        cp = 0;
                    }
                }
                else
                {
                    if (other.VersionInfo == null)
                    {
                        cp = 1;
                    }
                    else
                    {
                        cp = this.VersionInfo.Version.CompareTo(other.VersionInfo.Version);
                    }
                }
            }
            return cp;
        }

        /// <summary>
        /// This is the count of mail metadata fields that GetMailScore checks; the .msg extension
        /// point is not included in it.
        /// </summary>
        public const int NumberOfMailFields = 5;

    }
}
