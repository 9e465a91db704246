/*
 * Describes an item that file actions work on. It gives the item's identity (parent id, file id,
 * name, version, hash and size), state flags such as favorite or versioned, and settings for
 * version creation and OCR. It also has a set of Can… flags that say which actions are allowed.
 * Dependencies are asked for through a forEdit argument, once for opening and once for editing.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Windows;

namespace TorroNix.SystemItems
{
    internal interface IActionItem
    {
        string ParentId { get; }

        string FileId { get; }

        string FileName { get; }

        CKVersion Version { get; }

        byte[] Hash { get; }

        long Size { get; }

        bool IsVersion { get; }

        bool IsFavorite { get; }

        bool AlertUserOnChange { get; }

        bool CreateVersionCreate { get; }

        bool CreateVersionCheckin { get; }

        bool AutomaticOCR { get; }

        /// <summary>
        /// Pass the same forEdit value to HasFileDeps and GetDeps, so the check and the fetched
        /// list cover the same case.
        /// </summary>
        bool HasFileDeps(bool forEdit);
        FileGroupList GetDeps(bool forEdit);

        bool CanOpen { get; }

        bool CanEdit { get; }

        bool CanCreateVersion { get; }

        bool CanArchive { get; }

        bool CanRevertTo { get; }

        bool CanDelete { get; }

        bool CanDestroy { get; }

        bool CanCheckout { get; }

        bool CanStopCheckout { get; }

        bool CanUpdateCheckout { get; }

        bool CanBeFavorite { get; }

        bool CanAlertUserOnChange { get; }

        bool CanAddFiles { get; }

        bool CanReadInfo { get; }

        bool CanRename { get; }

        bool CanLinkTo { get; }

        bool CanDatevExport { get; }

        /// <summary>
        /// GotoPath gives the navigation target for this item.
        /// </summary>
        GotoPath GotoPath { get; }
    }
}
