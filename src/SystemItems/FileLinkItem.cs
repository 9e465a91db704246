/*
 * Represents a link entry whose target is a file. The constructor resolves the LinkTo id through
 * the connection once and keeps the result as the link's Source. Every file property is forwarded
 * to that source and yields null when the target was not found or is not a FileItem. The static
 * helpers let callers treat a tag that is either such a link or a file proxy as a FileItem.
 */
using MelnoTec.DMS.Connection.Types;
using System;

namespace TorroNix.SystemItems
{
	internal class FileLinkItem : LinkItem<FileItem>
	{
		public FileLinkItem(TorroNix.SystemConnection conn, FileSystemEntry fi)
			: base(conn, fi, conn.GetItem(fi.LinkTo) as FileItem)
		{
        }
		private FileItem m_fileSource
		{
			get
			{
				return base.Source;
			}
		}
        protected override uint SortLevel => 1000;

        public override FileAttachmentItemBase PdfAttachment => m_fileSource?.PdfAttachment;

		public long? SizeValue
		{
			get
			{
				return base.Source?.SizeValue;
			}
		}
		public DateTime? Created
		{
			get
			{
				return m_fileSource?.Created;
			}
		}
		public string CreatedBy
		{
			get
			{
				return m_fileSource?.CreatedBy;
			}
		}
		public DateTime? Imported
		{
			get
			{
				return m_fileSource?.Imported;
			}
		}
		public string ImportedBy
		{
			get
			{
				return m_fileSource?.ImportedBy;
			}
		}
		public DateTime? Archived
		{
			get
			{
				return m_fileSource?.Archived;
			}
		}
		public string ArchivedBy
		{
			get
			{
				return m_fileSource?.ArchivedBy;
			}
		}
		public DateTime? ExpirationDate
		{
			get
			{
				return m_fileSource?.ExpirationDate;
			}
		}
		public TimeSpan? ArchiveSpan
		{
			get
			{
				return m_fileSource?.ArchiveSpan;
			}
		}
		public TimeSpan? RemainingArchiveSpan
		{
			get
			{
				return m_fileSource?.RemainingArchiveSpan;
			}
		}
        public override string HtmlDescription => m_fileSource?.HtmlDescription;

        /// <summary>
        /// A link counts as a file only when its target resolved; any other tag falls through to
        /// the proxy check.
        /// </summary>
        public static bool IsFileItem(object tag)
		{
			if (tag is FileLinkItem)
			{
				return ((FileLinkItem)tag).Source != null;
			}
			return SystemItems.ProxyItem.Is<FileItem>(tag);
		}
		public static FileItem AsFileItem(object tag)
		{
			if (tag is FileLinkItem)
			{
				return ((FileLinkItem)tag).Source;
			}
			return SystemItems.ProxyItem.As<FileItem>(tag);
		}
    }
}
