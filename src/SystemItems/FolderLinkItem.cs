/*
 * Link entry whose target is a folder, resolved once in the constructor; Created and CreatedBy
 * forward to the target and are null when it did not resolve.
 */
using MelnoTec.DMS.Connection.Types;
using System;

namespace TorroNix.SystemItems
{
	internal class FolderLinkItem : LinkItem<FolderItem>
	{
		public FolderLinkItem(TorroNix.SystemConnection conn, FileSystemEntry fi)
			: base(conn, fi, conn.GetItem(fi.LinkTo) as FolderItem)
		{
        }
        protected override uint SortLevel => 500u;

        public DateTime? Created
		{
			get
			{
				return Source?.Created;
			}
		}
		public string CreatedBy
		{
			get
			{
				return Source?.CreatedBy;
			}
		}
		public static bool IsFolderItem(object tag)
		{
			// Any FolderLinkItem counts, even when its target did not resolve.
			if (tag is FolderLinkItem)
			{
				return true;
			}
			return SystemItems.ProxyItem.Is<FolderItem>(tag);
		}
		public static FolderItem AsFolderItem(object tag)
		{
			if (tag is FolderLinkItem)
			{
				return ((FolderLinkItem)tag).Source;
			}
			return SystemItems.ProxyItem.As<FolderItem>(tag);
		}
    }
}
