/*
 * Static background jobs that run document-management operations for the UI on a SystemConnection:
 * delete, rename, move and copy, upload and update, download, open, print, mail, metadata refresh,
 * versioning, archiving, OCR and linking. Most public methods report through the window's progress
 * object, show failures through Message and end by refreshing the affected folders with
 * UpdateCache and UpdateItems, often inside a RequestDelayedUpdates scope. Dialogs are built in
 * lambdas and run through pwin.Invoke when the caller is off the UI thread, with the answers
 * copied back into captured locals. Uploads and updates feed into DoVersionArchiveOCR, which locks
 * the items, shows or auto-saves the version dialog, can archive afterwards and finally passes
 * PDFs to OcrFiles. Move locks travel in SummaryInfos from MoveCopyFilesHelper to MoveCopyItems,
 * which releases them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using TorroNix.Config;
using TorroNix.DatevExport;
using TorroNix.Mail;
using TorroNix.Models;
using TorroNix.SystemItems;
using TorroNix.Utility;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    /// <summary>
    /// Holds no state of its own; shared state lives in the arguments, in captured locals and in
    /// Program.TempFiles and Program.TempPaths, where temp files and folders are registered.
    /// </summary>
    internal static class BgJobs
    {
        /// <summary>
        /// Bit flags combined with | and tested with &amp; or HasFlag; each member is a distinct
        /// power of two. UploadFiles and UploadFilesDirect add EnforceCreateVersion,
        /// VersionWithoutDialog and DoOcr from the target folder's settings, and UploadFiles clears
        /// the version, archive and OCR bits again as soon as a directory is in the batch.
        /// </summary>
        [Flags]
        public enum UploadFlags
        {
            None = 0,
            CreateVersion = 1,
            Archive = 2,
            /// <summary>
            /// Off the UI thread, makes DoVersionArchiveOCR invoke the version dialog synchronously
            /// and wait for its result instead of using InvokeAsync.
            /// </summary>
            WaitForDialog = 4,
            /// <summary>
            /// Makes UploadFilesDirect add the default mail field ids to the target folder before
            /// anything is uploaded.
            /// </summary>
            AddDefaultMailMetaDataToDestinationFolder = 8,
            /// <summary>
            /// Selects PDFConversionSource.MainServiceSaveFile for the NewVersionModel instead of
            /// Unrestricted.
            /// </summary>
            StartedInMainServiceSaveFile = 16,
            /// <summary>
            /// UploadFilesDirect then uploads new files into the versions destination folder first;
            /// DoVersionArchiveOCR works on the tmpItems keys instead of the passed ids unless
            /// CreateVersion is set as well.
            /// </summary>
            EnforceCreateVersion = 32,
            /// <summary>
            /// After any version step, DoVersionArchiveOCR passes the non-attachment PDF items to
            /// OcrFiles; this flag also forces the synchronous dialog path.
            /// </summary>
            DoOcr = 64,
            /// <summary>
            /// Saves the version without a dialog, but only when the model has no metadata fields
            /// to edit; with fields present the dialog is shown as if the flag were absent.
            /// </summary>
            VersionWithoutDialog = 128,
            /// <summary>
            /// Passed to OcrFiles as noVersion, so every PDF is treated as being on its last
            /// version and no version conflict dialog appears.
            /// </summary>
            DoOcrNoVersion = 256
        }

        /// <summary>
        /// Set by GetUploadType: Directory only for a path without a stream factory that exists as
        /// a folder on disk.
        /// </summary>
        public enum UploadType
        {
            File,
            Directory
        }

        /// <summary>
        /// Per-item decision. UploadFilesDirect uses New, Rename and Update to pick the server
        /// call; MoveCopyFilesHelper uses NotSet for "no apply-to-all answer chosen yet" and Ignore
        /// to drop an item from the plan.
        /// </summary>
        public enum OperationType
        {
            NotSet = 0,
            New = 1,
            Update = 2,
            Rename = 3,
            Ignore = 4
        }

        /// <summary>
        /// Handed unchanged to ChangeFolderConfigBgProgress by ChangeFolderConfig.
        /// </summary>
        [Flags]
        public enum ChangeFolderConfigFlag
        {
            None = 0,
            OCR = 1,
            Version = 2
        }

        /// <summary>
        /// Describes one local file or folder, or a stream factory, for UploadFiles and
        /// CopyBgFSProgress.
        /// </summary>
        public class UploadFile
        {
            public DateTime? Modified;
            public DateTime? Created;
            public bool IsTempPath;
            public FileSystemEditOptions Options;
            /// <summary>
            /// -1 stands for an unknown size.
            /// </summary>
            public long Size = -1;
            private string fullPath = string.Empty;
            private string fileName;

            public UploadType UploadType { get; set; }

            public Func<Stream> FileStream { get; set; }

            public string FullPath
            {
                get { return fullPath; }
                // Setting a non-empty path classifies it as file or directory at once; an
                // exception from the disk check is swallowed and leaves UploadType unchanged.
                // UploadFiles classifies every item again, which also covers a FileStream assigned
                // after the path.
                set
                {
                    fullPath = value;
                    try
                    {
                        if (!string.IsNullOrEmpty(value))
                            GetUploadType(this);
                    }
                    catch
                    {
                    }
                }
            }

            public string FileName
            {
                // An explicitly set name wins; otherwise the last segment of FullPath is used,
                // which lets ConvertToPdf upload a temp file under a different name.
                get { return fileName ?? System.IO.Path.GetFileName(FullPath); }
                set { fileName = value; }
            }

            public string Path
            {
                get
                {
                    // Everything before the last DirectorySeparatorChar, e.g. C:\in\a.pdf gives
                    // C:\in; a path without that separator gives an empty string.
                    // AltDirectorySeparatorChar is not considered.
                    if (fullPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) >= 0)
                        return fullPath.Substring(0, fullPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                    return string.Empty;
                }
            }

            public EntryLock EntryLock { get; set; }
        }

        /// <summary>
        /// One step for UploadFilesDirect. Without FileStream, FileName is handed to the connection
        /// as the local source for New, Rename and Update; with it, the stream is uploaded and then
        /// closed. For Update a null EntryLock is acquired before the write, and the lock is
        /// released once content and metadata were written.
        /// </summary>
        public class UploadOperation
        {
            public FieldData[] Metadata;
            public Stream FileStream;
            public BaseItem UpdateItem;
            public EntryLock EntryLock;
            public FileSystemEditOptions Options;
            public OperationType Type = OperationType.New;
            public string FileName = string.Empty;
            public string NewName = string.Empty;
        }

        /// <summary>
        /// Per-item plan built by MoveCopyFilesHelper and carried out by MoveCopyItems. Upload
        /// means the content is streamed into a new file (copies and VersionItems); otherwise the
        /// item is moved, which needs MoveableItem, the lock held from planning until the move.
        /// Rename and NewName carry a conflict-free name from GenNewName.
        /// </summary>
        private sealed class SummaryInfos
        {
            public bool Upload;
            public bool Rename;
            public BaseItem Item;
            public EntryLock MoveableItem;
            public string DisplayName = string.Empty;
            public string NewName = string.Empty;
        }

        /// <summary>
        /// Shares one bulk EntryLock among several per-item handles: each Lock() call increments
        /// the count and returns a handle whose release decrements it, and the inner lock is
        /// released when the count is back at zero. Example: three items locked in bulk get three
        /// handles; after releasing two the bulk lock is still held, releasing the third releases
        /// it. lock(this) keeps the count consistent across threads.
        /// </summary>
        private sealed class RefCountLock
        {
            private int count;
            private readonly EntryLock innerLock;

            public RefCountLock(EntryLock innerLock)
            {
                this.innerLock = innerLock;
            }

            public EntryLock Lock()
            {
                lock (this)
                {
                    count++;
                }

                return new EntryLock(new Action(() =>
                {
                    lock (this)
                    {
                        count--;
                        if (count == 0)
                            innerLock.Release(false);
                    }
                }));
            }
        }

        /// <summary>
        ///     Synchronous FileSystem operations
        /// </summary>
        public static void RemoveItems(IProgressParentWindow pwin, List<BaseItem> items)
        {
            // All ids are deleted in one DeleteBgProgress run on the first item's connection, so
            // the list is expected to come from one connection. Each distinct parent id is
            // collected once, so every affected folder is refreshed exactly once afterwards. An
            // empty list returns before any progress is shown.
            if (items.Count == 0)
                return;
            pwin?.Progress?.Status(-1, string.Empty);
            var conn = items[0].Connection;
            List<string> IDs = new List<string>();
            List<string> ParentIDs = new List<string>();
            foreach (var item in items)
            {
                IDs.Add(item.Id);

                if (!ParentIDs.Contains(item.Parent.Id))
                    ParentIDs.Add(item.Parent.Id);
            }

            // The delete run and the per-parent UpdateCache and UpdateItems calls all happen
            // inside the RequestDelayedUpdates scope, which is disposed after the last refresh
            // call.
            using (conn.RequestDelayedUpdates())
            {
                var dbProgress = new DeleteBgProgress(pwin, conn, IDs.ToArray());
                dbProgress.Run();
                foreach (string Id in ParentIDs)
                {
                    conn.UpdateCache(Id);

                    conn.UpdateItems(Id);
                }
            }

            // hide possible progress
            pwin.Progress.Status(100.0, tr._("jobs.done"));
        }

        /// <summary>
        ///     Synchronous FileSystem operations
        /// </summary>
        public static void DestroyItems(IProgressParentWindow pwin, List<BaseItem> items)
        {
            // Same flow as RemoveItems, but the ids go to DestroyBgProgress with its flag argument
            // false; parents are again collected without duplicates and refreshed after the run.
            if (items.Count == 0)
                return;
            pwin?.Progress?.Status(-1, string.Empty);
            var conn = items[0].Connection;
            List<string> Ids = new List<string>();
            List<string> ParentIDs = new List<string>();
            foreach (var item in items)
            {
                Ids.Add(item.Id);

                if (!ParentIDs.Contains(item.Parent.Id))
                    ParentIDs.Add(item.Parent.Id);
            }

            using (conn.RequestDelayedUpdates())
            {
                var dbProgress = new DestroyBgProgress(pwin, conn, Ids.ToArray(), false);
                dbProgress.Run();
                foreach (string id in ParentIDs)
                {
                    conn.UpdateCache(id);

                    conn.UpdateItems(id);
                }
            }

            // hide possible progress
            pwin.Progress.Status(100.0, tr._("jobs.done"));
        }

        /// <summary>
        /// Returns true when the rename job finished without an exception. The item's lock is held
        /// only around RenameEntry and is released by the using block even if the rename throws;
        /// suppressExceptionIfNoLockAquired is passed straight to AcquireLock. A lost session gives
        /// false without a message, any other error is shown and also gives false.
        /// </summary>
        public static bool RenameItem(IParentWindow pwin, BaseItem item,
            string newName, bool suppressExceptionIfNoLockAquired = false)
        {
            bool result = true;
            string Name = item.Name;

            (pwin as IProgressParentWindow)?.Progress?.Status(0,
                tr._("jobs.rename_entry_progress_status", Name, newName));
            try
            {
                ProgressWrapper.RunJob(
                    pwin,
                    tr._("jobs.rename_entry_progress_status", Name, newName),
                    delegate(IProgressParentWindow _)
                    {
                        using (item.Connection.AcquireLock(item.Id, suppressExceptionIfNoLockAquired))
                        {
                            item.Connection.RenameEntry(item, newName);
                        }
                    },
                    ProgressWindow.Options.CancelButton);
            }
            catch (DMSSessionLostException)
            {
                return false;
            }
            catch (Exception x)
            {
                Message.Error(pwin, 08, x, null, tr._("jobs.rename_entry_error", Name, x.Unwrap().Message));
                result = false;
            }

            return result;
        }

        public static void MoveCopyItems(IProgressParentWindow pwin, BaseItem newParent,
            List<BaseItem> moveItems, List<BaseItem> copyItems, IList<string> newItems,
            FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            // for FolderLinkItem link as real folder
            newParent = FolderLinkItem.AsFolderItem(newParent) ?? newParent;
            // Returning here means MoveCopyFilesHelper has not run, so no locks have been taken
            // yet.
            if (moveItems.Count == 0 && copyItems.Count == 0)
                return;
            // Only this first item's parent is refreshed at the end, next to the target.
            BaseItem origParent = moveItems.Count > 0 ? moveItems[0].Parent : copyItems[0].Parent;

            SummaryInfos[] items = MoveCopyFilesHelper(pwin, newParent, moveItems, copyItems);
            // null means the user cancelled a dialog or every item was skipped; the helper has
            // already released all of its locks in that case.
            if (items == null)
                // Abbruch bei Dateikonflikt
                return;

            List<BaseItem> movedItems = new List<BaseItem>();
            double len = items.Length;
            double i = 0;

            bool hasVersions = false;
            // When the target folder creates versions on creation, moved files that have no
            // version yet (MaxVersion zero) first get one, without a dialog, through
            // DoVersionArchiveOCR. If that step fails or is cancelled, the planned move locks are
            // released and the whole move is abandoned.
            if ((newParent as IActionItem)?.CreateVersionCreate ?? false)
                hasVersions = true;
            if (hasVersions)
            {
                List<BaseItem> onlyVersionItems = new List<BaseItem>();
                foreach (var item in moveItems)
                {
                    if (item is FileItem fitem && fitem.MaxVersion.IsZero)
                        onlyVersionItems.Add(item);
                }

                if (onlyVersionItems.Any())
                {
                    UploadFlags versionFlags = UploadFlags.None;
                    versionFlags |= UploadFlags.EnforceCreateVersion | UploadFlags.VersionWithoutDialog;

                    if (!DoVersionArchiveOCR(pwin, newParent,
                            onlyVersionItems.Select(item => item.Id)
                                .ToArray(),
                            versionFlags))
                    {
                        // falls es abgebrochen wurde
                        ReleaseMoveLocks(items);
                        return;
                    }
                }
            }

            using (newParent.Connection.RequestDelayedUpdates())
            {
                // i counts finished items and drives the progress: with len 4, the third item (i =
                // 2) reports 50 and gets the sub-range 50 to 75.
                foreach (var item in items)
                {
                    if (item.Upload)
                    {
                        pwin.Progress.Status(i * 100 / len,
                            tr._("jobs.copy_fs_entry_progress_status", item.DisplayName));
                        try
                        {
                            using (var innerStatus = pwin.Progress.GetProgressRange(i * 100 / len, (i + 1) * 100 / len,
                                       tr._("jobs.copy_fs_entry_progress_status", item.DisplayName)))
                            {
                                // avoid deadlock in GetFileInfo
                                var pipe = new PipeStream();
                                // ExtractToStream writes into the pipe on its own thread while
                                // UploadNewFile reads from it on this thread, so download and
                                // upload run at the same time. An exception in the writer thread
                                // is only logged.
                                var thread = new Thread(() =>
                                {
                                    try
                                    {
                                        item.Item.Connection.ExtractToStream(
                                            Singleton<DummyProgressStatus, DummyProgressStatus>.Instance,
                                            item.Item, pipe);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logging.WriteException(ex);
                                    }
                                });
                                thread.Start();

                                // A planned rename uses the GenNewName result; otherwise the
                                // display name, which for a VersionItem includes its version.
                                string target = item.Rename ? item.NewName : item.DisplayName;

                                // Metadata Hotfolder
                                FieldData[] fieldData =
                                    DMSConnection.GetDefaultMetadata(Helper.GetFolderInfo(newParent), target, null);

                                // Default field values are computed for the target folder from the
                                // target name, so a renamed copy gets metadata derived from its
                                // new name; the new id goes to newItems.
                                newItems.Add(item.Item.Connection.UploadNewFile(innerStatus,
                                    newParent.Id, pipe, target, fieldData, opt));
                            }
                        }
                        catch (DMSSessionLostException)
                        {
                            // A lost session releases every move lock still held and ends the job
                            // silently.
                            ReleaseMoveLocks(items);
                            pwin.Progress.Status(100, tr._("jobs.done"));
                            return;
                        }
                        catch (Exception x)
                        {
                            Message.Error(pwin, 09, x, null,
                                tr._("jobs.copy_fs_entry_error", item.DisplayName, x.Unwrap().Message));
                            // break leaves the remaining items untouched; their locks are released
                            // right after the loop.
                            break;
                        }

                        ++i;
                    }
                    else if (item.MoveableItem != null)
                    {
                        pwin.Progress.Status(i * 100 / len,
                            tr._("jobs.move_fs_entry_progress_status", item.DisplayName));
                        // null keeps the item's current name in MoveEntry.
                        string newName = item.Rename ? item.NewName : null;
                        try
                        {
                            item.Item.Connection.MoveEntry(item.Item, newParent, newName, opt);
                            movedItems.Add(item.Item);
                        }
                        catch (DMSSessionLostException)
                        {
                            ReleaseMoveLocks(items);
                            pwin.Progress.Status(100, tr._("jobs.done"));
                            return;
                        }
                        catch (Exception x)
                        {
                            Message.Error(pwin, 10, x, null,
                                tr._("jobs.move_fs_entry_error", item.DisplayName, x.Unwrap().Message));
                            break;
                        }

                        // The move lock is released here once MoveEntry succeeded; a failed item
                        // breaks out of the loop and its lock is released after the loop.
                        item.MoveableItem.Release(false);
                        item.MoveableItem = null;
                        ++i;
                    }
                }

                // Releases the locks of items not reached because of a break; locks already
                // released above are null by now and skipped.
                ReleaseMoveLocks(items);

                newParent.Connection.UpdateCache(newParent.Id);
                newParent.Connection.UpdateItems(newParent.Id);

                newParent.Connection.UpdateCache(origParent.Id);
                newParent.Connection.UpdateItems(origParent.Id);
                // Moved entries are also refreshed by id, as their parent has changed.
                newParent.Connection.UpdateItems(movedItems.Select(a => a.Id).ToArray());
            }

            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Releases every remaining move lock with Release(false) and clears the field, so a later
        /// call or the per-item release in MoveCopyItems never releases the same lock twice.
        /// </summary>
        private static void ReleaseMoveLocks(SummaryInfos[] items)
        {
            foreach (var info in items)
            {
                info.MoveableItem?.Release(false);
                info.MoveableItem = null;
            }
        }

        #region CopyMoveItems Helper

        /// <summary>
        /// Builds the move/copy plan: takes move locks, lists the target's children without cache
        /// and asks the user about locked items and name collisions. Returns the planned items, or
        /// null when any dialog is cancelled or every item was skipped. Locks of items that will
        /// really be moved stay held and travel in SummaryInfos.MoveableItem; every other lock
        /// taken here is released in the finally block, including on null returns and exceptions.
        /// </summary>
        private static SummaryInfos[] MoveCopyFilesHelper(IProgressParentWindow pwin, BaseItem newParent,
            List<BaseItem> moveItems, List<BaseItem> copyItems)
        {
            List<SummaryInfos> summaryInfosResult = new List<SummaryInfos>();
            List<SummaryInfos> SummaryInfosCopyItems = new List<SummaryInfos>();
            List<EntryLock> locks = new List<EntryLock>();
            // Counters for the apply-to-all checkbox texts; each is decremented before its dialog,
            // so it counts the conflicts still to come after the current one.
            int lockedFoldersLeft = 0;
            int lockedFilesLeft = 0;
            int filesOverwriteLeft = 0;
            bool skipLockedFolders = false;
            try
            {
                foreach (var item in moveItems)
                {
                    SummaryInfos Infos = new SummaryInfos();
                    // A VersionItem is marked for upload, so it becomes a new file in the target
                    // rather than being moved, and it gets no move lock below.
                    Infos.Upload = item is VersionItem;
                    Infos.Item = item;
                    Infos.DisplayName = item is VersionItem ? (item as VersionItem).FileNameWithVersion : item.Name;
                    SummaryInfosCopyItems.Add(Infos);
                }


                // Items to be moved are grouped by connection, since each lock request goes to one
                // connection. A group of two or more first tries one bulk lock; a group of one, or
                // a bulk request that returns null, falls back to one lock per item.
                var bundles = SummaryInfosCopyItems.Where(f => !f.Upload)
                    .GroupBy(i => i.Item.Connection);
                foreach (var bundle in bundles)
                {
                    EntryLock bulkLock = null;
                    if (bundle.Count() > 1)
                        bulkLock = bundle.Key.AcquireLock(
                            bundle.Select(@is => @is.Item.Id)
                                .ToArray(),
                            true);
                    // Every item gets its own RefCountLock handle, so MoveCopyItems can release
                    // item by item and the bulk lock goes away with the last handle.
                    if (bulkLock != null)
                    {
                        var releaslock = new RefCountLock(bulkLock);
                        foreach (var item in bundle)
                            locks.Add(item.MoveableItem = releaslock.Lock());
                    }
                    else
                    {
                        foreach (var item in bundle)
                        {
                            // A null result leaves MoveableItem null, which the conflict loop
                            // below treats as a locked item; the counters record how many folders
                            // and files will need a decision.
                            item.MoveableItem = bundle.Key.AcquireLock(item.Item.Id, true);

                            // count the items that could not be locked
                            if (item.MoveableItem == null)
                                if (item.Item is FolderItem)
                                    ++lockedFoldersLeft;
                                else
                                    ++lockedFilesLeft;
                            else
                                locks.Add(item.MoveableItem);
                        }
                    }
                }


                // copied items are always uploaded
                foreach (var item in copyItems)
                {
                    SummaryInfos Infos = new SummaryInfos();
                    Infos.Upload = true;
                    Infos.Item = item;
                    Infos.DisplayName = item is VersionItem ? (item as VersionItem).FileNameWithVersion : item.Name;
                    SummaryInfosCopyItems.Add(Infos);
                }


                List<BaseItem> existingItems = new List<BaseItem>();
                List<string> newParentChildrenNames = new List<string>();
                IEnumerable<BaseItem> childItems;
                // Fresh, non-cached listing of files, folders and both link kinds in the target; a
                // null listing leaves both lists empty, so no collisions are found.
                childItems = ChildItemsExtensions.GetItemsNonCached(newParent.Connection,
                    newParent,
                    new[]
                    {
                        typeof(FileItem),
                        typeof(FolderItem),
                        typeof(FileLinkItem),
                        typeof(FolderLinkItem)
                    },
                    true);
                if (childItems != null)
                    foreach (BaseItem child in childItems)
                    {
                        existingItems.Add(child);
                        newParentChildrenNames.Add(child.Name);
                    }


                var overwrite = OperationType.NotSet;
                var lockedOperation = OperationType.NotSet;

                //calculate count of files to overwrite
                foreach (var checkSummaryInfos in SummaryInfosCopyItems)
                {
                    // Counts collisions up front for the checkbox text. Names are compared
                    // case-insensitively under the current culture, e.g. Report.PDF collides with
                    // report.pdf; an item matching two children counts twice.
                    foreach (var childitem in existingItems)
                        if (checkSummaryInfos.DisplayName.Equals(childitem.Name,
                                StringComparison.CurrentCultureIgnoreCase))
                            ++filesOverwriteLeft;
                }

                //process locks and overwrites
                foreach (var checkSummaryInfos in SummaryInfosCopyItems)
                {
                    // Each item starts as New; the collision loop may turn it into Rename or
                    // Ignore, or into the apply-to-all answer stored in overwrite.
                    var operation = OperationType.New;
                    bool isFile = checkSummaryInfos.Item is FileItem || checkSummaryInfos.Item is VersionItem;
                    // The candidate name is computed before any dialog so it can be shown on the
                    // "new" button; it only becomes NewName when the item ends up as Rename.
                    string newName = GenNewName(checkSummaryInfos.DisplayName, isFile, newParentChildrenNames);

                    // Move candidates that got no lock and are lockable. Items that are not
                    // ILockableItem skip this block even without a lock and stay in the plan.
                    if (!checkSummaryInfos.Upload && checkSummaryInfos.MoveableItem == null &&
                        checkSummaryInfos.Item is ILockableItem lockable)
                    {
                        if (checkSummaryInfos.Item is FolderItem)
                        {
                            // Once the folder checkbox was ticked, every further locked folder is
                            // dropped without asking.
                            if (skipLockedFolders)
                                continue;
                            --lockedFoldersLeft;

                            var folderResult = SimpleTaskResult.Cancel;
                            Action folderFunc = () =>
                            {
                                var window = new SimpleTaskDialogModel(tr._("jobs.dialog_copy_many_folder"));
                                if (lockable.Locked)
                                    window.AddControl(new SimpleTaskLabel
                                    {
                                        Text = tr._("jobs.dialog_copy_folder_locked_by", lockable.LockInfo.LockedBy),
                                        Description = tr._("jobs.dialog_copy_override")
                                    });
                                else
                                    window.AddControl(new SimpleTaskLabel
                                    {
                                        Text = tr._("jobs.dialog_copy_folder_locked"),
                                        Description = tr._("jobs.dialog_copy_override")
                                    });
                                window.AddControl(new SimpleTaskInfoButton
                                {
                                    Text = tr._("jobs.dialog_copy_info_existing"),
                                    Description = tr._("jobs.dialog_copy_folder_locked_skip_description"),
                                    Infos = Helper.GenButtonInfos(checkSummaryInfos.Item, null),
                                    Result = SimpleTaskResult.Skip
                                });

                                if (lockedFoldersLeft > 0)
                                {
                                    window.CheckBoxText =
                                        tr.P_("jobs.dialog_copy_apply_folder_many",
                                            string.Empty, lockedFoldersLeft,
                                            lockedFoldersLeft);
                                    window.CheckBoxVisible = true;
                                }
                                else
                                {
                                    window.CheckBoxVisible = false;
                                }

                                var dlg = new SimpleTaskDialog { DataContext = window };
                                pwin.HostDialog(dlg);
                                folderResult = window.Result;
                                skipLockedFolders = window.CheckBoxChecked;
                            };
                            if (pwin.InvokeRequired)
                                pwin.Invoke(folderFunc);
                            else
                                folderFunc();

                            // The folder dialog offers only Skip, so any answer other than Cancel
                            // drops the folder from the plan; Cancel aborts the whole operation.
                            if (folderResult != SimpleTaskResult.Cancel)
                                continue;
                            return null;
                        }

                        // Apply-to-all "skip" chosen earlier for locked files.
                        if (lockedOperation == OperationType.Ignore)
                            continue;

                        // Apply-to-all "upload" chosen earlier: the locked file is copied instead
                        // of moved, without a dialog.
                        if (lockedOperation != OperationType.NotSet)
                        {
                            checkSummaryInfos.Upload = true;
                        }
                        else
                        {
                            --lockedFilesLeft;

                            var lockResult = SimpleTaskResult.Cancel;
                            bool lockApplyToAll = false;
                            Action lockFunc = () =>
                            {
                                var window = new SimpleTaskDialogModel(tr._("jobs.dialog_copy_many_file"));
                                if (lockable.Locked)
                                    window.AddControl(new SimpleTaskLabel
                                    {
                                        Text = tr._("jobs.dialog_copy_file_locked_by", lockable.LockInfo.LockedBy),
                                        Description = tr._("jobs.dialog_copy_override")
                                    });
                                else
                                    window.AddControl(new SimpleTaskLabel
                                    {
                                        Text = tr._("jobs.dialog_copy_file_locked"),
                                        Description = tr._("jobs.dialog_copy_override")
                                    });
                                window.AddControl(new SimpleTaskInfoButton
                                {
                                    Text = tr._("jobs.dialog_copy_info_existing"),
                                    Description = tr._("jobs.dialog_copy_file_locked_skip_description"),
                                    Infos = Helper.GenButtonInfos(checkSummaryInfos.Item, null),
                                    Result = SimpleTaskResult.Skip
                                });
                                window.AddControl(new SimpleTaskInfoButton
                                {
                                    Text = tr._("jobs.dialog_copy_many_file_upload_version"),
                                    Description = tr._("jobs.dialog_copy_file_locked_upload_description"),
                                    Infos = Helper.GenButtonInfos(checkSummaryInfos.Item, newName),
                                    Result = SimpleTaskResult.Internal
                                });

                                if (lockedFilesLeft > 0)
                                {
                                    window.CheckBoxText =
                                        tr.P_("jobs.dialog_copy_apply_folder_many",
                                            string.Empty, lockedFilesLeft,
                                            lockedFilesLeft);
                                    window.CheckBoxVisible = true;
                                }
                                else
                                {
                                    window.CheckBoxVisible = false;
                                }

                                var dlg = new SimpleTaskDialog { DataContext = window };
                                pwin.HostDialog(dlg);
                                lockResult = window.Result;
                                lockApplyToAll = window.CheckBoxChecked;
                            };
                            if (pwin.InvokeRequired)
                                pwin.Invoke(lockFunc);
                            else
                                lockFunc();

                            if (lockResult == SimpleTaskResult.Cancel)
                                return null;

                            // Internal turns the locked move into an upload. With the checkbox
                            // ticked it also sets overwrite to New, so later name collisions are
                            // answered with New without a dialog and keep their names.
                            if (lockResult == SimpleTaskResult.Internal)
                            {
                                checkSummaryInfos.Upload = true;
                                if (lockApplyToAll)
                                    lockedOperation = OperationType.New;
                            }
                            else
                            {
                                // Skip drops the item; with the checkbox ticked every further
                                // locked file is dropped too.
                                if (lockApplyToAll)
                                    lockedOperation = OperationType.Ignore;
                                continue;
                            }

                            if (lockApplyToAll)
                                overwrite = operation;
                        }
                    }

                    // For each child with a matching name the user chooses to keep the existing
                    // entry (Ignore) or to add under the GenNewName name (Rename). A stored
                    // apply-to-all answer is reused without a dialog.
                    foreach (var childitem in existingItems)
                    {
                        if (!checkSummaryInfos.DisplayName.Equals(childitem.Name,
                                StringComparison.CurrentCultureIgnoreCase))
                            continue;

                        --filesOverwriteLeft;
                        if (overwrite != OperationType.NotSet)
                        {
                            operation = overwrite;
                            continue;
                        }

                        // Missing DataInfo is loaded for both sides before the dialog, whose info
                        // buttons are built from these items by GenButtonInfos.
                        if (checkSummaryInfos.Item as FileItem != null
                            && (checkSummaryInfos.Item as FileItem).DataInfo == null)
                        {
                            (checkSummaryInfos.Item as FileItem).UpdateInfo(false);
                        }

                        if (checkSummaryInfos.Item as FolderItem != null
                            && (checkSummaryInfos.Item as FolderItem).DataInfo == null)
                        {
                            (checkSummaryInfos.Item as FolderItem).UpdateInfo(false);
                        }

                        if (childitem as FileItem != null && (childitem as FileItem).DataInfo == null)
                        {
                            (childitem as FileItem).UpdateInfo(false);
                        }

                        if (childitem as FolderItem != null && (childitem as FolderItem).DataInfo == null)
                        {
                            (childitem as FolderItem).UpdateInfo(false);
                        }

                        var result = SimpleTaskResult.Cancel;
                        bool applyToAll = false;
                        Action uiFunc = () =>
                        {
                            // Title and button texts depend on the kind of item being placed
                            // (folder, version, upload or plain move) and on whether the existing
                            // child is a folder.
                            SimpleTaskDialogModel window;
                            if (checkSummaryInfos.Item is FolderItem)
                                window = new SimpleTaskDialogModel(tr._("jobs.dialog_copy_many_folder"));
                            else if (checkSummaryInfos.Item is VersionItem)
                                window = new SimpleTaskDialogModel(tr._("jobs.dialog_copy_version"));
                            else if (checkSummaryInfos.Upload)
                                window = new SimpleTaskDialogModel(
                                    tr._("jobs.dialog_copy_many_file_upload_version"));
                            else
                                window = new SimpleTaskDialogModel(tr._("jobs.dialog_copy_many_file"));

                            bool existingIsFolder = childitem is FolderItem;
                            if (existingIsFolder)
                                window.AddControl(new SimpleTaskLabel
                                {
                                    Text = tr._("jobs.dialog_copy_folder_exists", childitem.Name),
                                    Description = tr._("jobs.dialog_copy_override")
                                });
                            else
                                window.AddControl(new SimpleTaskLabel
                                {
                                    Text = tr._("jobs.dialog_copy_file_exists"),
                                    Description = tr._("jobs.dialog_copy_override")
                                });

                            string existingText;
                            string existingDescription;
                            string newText;
                            string newDescription;
                            // Only the file name part of the candidate is shown.
                            string newFileName = Path.GetFileName(newName);
                            if (checkSummaryInfos.Item is FolderItem)
                            {
                                existingText = tr._("jobs.dialog_copy_info_existing");
                                existingDescription = existingIsFolder
                                    ? tr._("jobs.dialog_copy_info_existing_description")
                                    : tr._("jobs.dialog_copy_info_existing_file_description");
                                newText = tr._("jobs.dialog_copy_info_new");
                                newDescription = tr._("jobs.dialog_copy_info_new_description", newFileName);
                            }
                            else if (checkSummaryInfos.Item is VersionItem)
                            {
                                existingText = tr._("jobs.dialog_copy_version_overview");
                                existingDescription = existingIsFolder
                                    ? tr._("jobs.dialog_copy_version_existing_description")
                                    : tr._("jobs.dialog_copy_version_existing_file_description");
                                newText = tr._("jobs.dialog_copy_info_new");
                                newDescription = tr._("jobs.dialog_copy_version_description", newFileName);
                            }
                            else if (checkSummaryInfos.Upload)
                            {
                                existingText = tr._("jobs.dialog_copy_version_overview");
                                existingDescription = existingIsFolder
                                    ? tr._("jobs.dialog_copy_many_file_upload_version_existing_description")
                                    : tr._("jobs.dialog_copy_many_file_upload_version_existing_file_description");
                                newText = tr._("jobs.dialog_copy_new_version");
                                newDescription = tr._("jobs.dialog_copy_many_file_new_file_description",
                                    newFileName);
                            }
                            else
                            {
                                existingText = tr._("jobs.dialog_copy_info_existing");
                                existingDescription = existingIsFolder
                                    ? tr._("jobs.dialog_copy_many_file_existing_description")
                                    : tr._("jobs.dialog_copy_many_file_existing_file_description");
                                newText = tr._("jobs.dialog_copy_info_new");
                                newDescription = tr._("jobs.dialog_copy_many_file_new_file_description",
                                    newFileName);
                            }

                            window.AddControl(new SimpleTaskInfoButton
                            {
                                Text = existingText,
                                Description = existingDescription,
                                Infos = Helper.GenButtonInfos(childitem, null),
                                Result = SimpleTaskResult.Skip
                            });
                            window.AddControl(new SimpleTaskInfoButton
                            {
                                Text = newText,
                                Description = newDescription,
                                Infos = Helper.GenButtonInfos(checkSummaryInfos.Item, newName),
                                Result = SimpleTaskResult.Internal
                            });

                            // filesOverwriteLeft was decremented above, so the checkbox appears
                            // only while further collisions remain.
                            if (filesOverwriteLeft > 0)
                            {
                                window.CheckBoxText =
                                    tr.P_("jobs.dialog_copy_apply_folder_many",
                                        string.Empty, filesOverwriteLeft,
                                        filesOverwriteLeft);
                                window.CheckBoxVisible = true;
                            }
                            else
                            {
                                window.CheckBoxVisible = false;
                            }


                            var dlg = new SimpleTaskDialog { DataContext = window };
                            pwin.HostDialog(dlg);
                            result = window.Result;
                            applyToAll = window.CheckBoxChecked;
                        };
                        if (pwin.InvokeRequired)
                            pwin.Invoke(uiFunc);
                        else
                            uiFunc();

                        if (result == SimpleTaskResult.Cancel)
                            return null;

                        // Internal (the "new" button) means Rename, Skip means Ignore; with the
                        // checkbox ticked the answer is stored in overwrite for all later
                        // collisions.
                        operation = result == SimpleTaskResult.Internal
                            ? OperationType.Rename
                            : OperationType.Ignore;
                        if (applyToAll)
                            overwrite = operation;
                    }

                    if (operation == OperationType.Ignore)
                        continue;
                    // The new name joins the known names, so a later item colliding with it gets
                    // the next number.
                    if (operation == OperationType.Rename)
                    {
                        checkSummaryInfos.Rename = true;
                        checkSummaryInfos.NewName = newName;
                        newParentChildrenNames.Add(newName);
                    }

                    summaryInfosResult.Add(checkSummaryInfos);
                }

                // An empty plan is reported like a cancel.
                if (summaryInfosResult.Count == 0)
                    return null;

                // keep the locks of the items that get moved, release all others
                foreach (var Info in summaryInfosResult)
                    if (Info.MoveableItem != null)
                        locks.Remove(Info.MoveableItem);

                return summaryInfosResult.ToArray();
            }
            finally
            {
                // Runs on every exit. Kept locks were removed from the list just before the
                // successful return, so only locks of skipped, uploaded or dropped items are
                // released there; a null return or an exception releases all of them.
                foreach (EntryLock Lock in locks)
                    Lock.Release(false);
            }
        }

        #endregion

        /// <summary>
        /// Copies items with their folder structure into baseDir on the local disk. Phase one
        /// creates all directories and collects one job per file; phase two downloads the jobs one
        /// by one into new files. Returns true when the user cancelled at any point and false when
        /// it ran to the end.
        /// </summary>
        internal static bool DownloadFileTrees(IProgressParentWindow pwin,
            IEnumerable<BaseItem> items, string baseDir)
        {
            // a single job buffer must be created first
            pwin.Progress.Status(-1, tr._("jobs.extract_fs_filetree_progress_status"));

            // Each tuple holds the item, the target file path and the name shown in the progress
            // text.
            var jobs = new List<Tuple<BaseItem, string, string>>();

            foreach (var item in items)
                if (CreatePathAndAddJob(pwin, baseDir, item, jobs))
                    return true;

            if (pwin.Progress.Cancel)
                return true;

            // download. os calls or saving to file is slow, so execute this only
            // when the directory structure succeeded
            if (jobs.Count > 0)
                for (int i = 0; i < jobs.Count; i++)
                {
                    var item = jobs[i];
                    // Integer arithmetic: with 3 jobs, job 1 reports 33 and job 2 reports 66.
                    pwin.Progress.Status(i * 100 / jobs.Count,
                        tr._("jobs.extract_fs_filetree_progress_status"),
                        tr._("jobs.extract_fs_filetree_download_info", item.Item3),
                        true);
                    if (pwin.Progress.Cancel)
                        return true;

                    // FileMode.Create overwrites a file that already exists at the target path.
                    using (var fs = new FileStream(item.Item2, FileMode.Create))
                    {
                        // recursion of ExtractToStream creates thread pool deadlock :(
                        item.Item1.Connection.ExtractToStream(
                            Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, item.Item1, fs);
                    }
                }

            return false;
        }

        /// <summary>
        /// Recursive helper for DownloadFileTrees. Returns true only to report cancellation, which
        /// unwinds the whole recursion; an item whose properties cannot be read, or whose name
        /// would land outside baseDir, is skipped and returns false.
        /// </summary>
        private static bool CreatePathAndAddJob(IProgressParentWindow pwin, string baseDir,
            BaseItem item, IList<Tuple<BaseItem, string, string>> jobs)
        {
            FileSystemDragDrop.GetItemProperties(item, out string name, out DateTime? _, out long? _, out bool suc);
            if (suc && !IsInsideFolder(baseDir, Path.Combine(baseDir, name)))
                return false;
            if (suc)
            {
                if (item is FolderItem)
                {
                    string targetPath = Path.Combine(baseDir, name);
                    // CreateDirectory leaves an existing folder as it is, so downloading into an
                    // existing tree merges with it.
                    Directory.CreateDirectory(targetPath);

                    // Children are read in content view and placed under the folder just created.
                    foreach (var subItem in item.GetChildItemsLegacy(ViewMode.ContentView))
                        if (pwin.Progress.Cancel || CreatePathAndAddJob(pwin,
                                targetPath, subItem, jobs))
                            return true;
                }
                else
                {
                    jobs.Add(new Tuple<BaseItem, string, string>(
                        item,
                        Path.Combine(baseDir, name),
                        name));
                }
            }

            return false;
        }

        /// <summary>
        /// True only when path resolves to something strictly below baseDir. The base gets exactly
        /// one trailing separator, so C:\out does not accept C:\outside\x, and a path equal to the
        /// base itself fails the length check. A name like ..\x resolves above the base and fails.
        /// Case is ignored. An empty baseDir means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            basePath = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > basePath.Length
                   && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces the content of file with the local file at filename, then runs the version,
        /// archive and OCR step for it according to flags. The lock is held only during the upload,
        /// and the update runs if the lock was granted or the item already owns its lock; if
        /// neither holds the content stays as it is and the version step still runs. An exception
        /// shows an error and skips the version step.
        /// </summary>
        public static void UpdateFile(IProgressParentWindow pwin, FileItem file, string filename,
            UploadFlags flags, FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            try
            {
                using (var Lock = file.Connection.AcquireLock(file.Id, file.OwnLock))
                {
                    if (Lock != null || file.OwnLock)
                        file.Connection.UpdateFile(pwin.Progress, file.Id, filename, opt);
                }
            }
            catch (Exception x)
            {
                Message.Error(pwin, 11, x, null,
                    tr._("jobs.update_fs_entry_error", x.Unwrap().Message));
                return;
            }

            DoVersionArchiveOCR(pwin, file.Parent, new[] {file.Id}, flags);
            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Same flow as UpdateFile, with a stream as the source of the new content.
        /// </summary>
        public static void UpdateFileFromStream(IProgressParentWindow pwin, FileItem file, Stream filename,
            UploadFlags flags,
            FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            try
            {
                using (var Lock = file.Connection.AcquireLock(file.Id, file.OwnLock))
                {
                    if (Lock != null || file.OwnLock)
                        file.Connection.UpdateFile(pwin.Progress, file.Id, filename, opt);
                }
            }
            catch (Exception x)
            {
                Message.Error(pwin, 12, x, null,
                    tr._("jobs.update_fs_entry_error", x.Unwrap().Message));
                return;
            }

            DoVersionArchiveOCR(pwin, file.Parent, new[] {file.Id}, flags);
            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Uploads local files or folders into parent through CopyBgFSProgress, adds the new ids to
        /// newItems and runs DoVersionArchiveOCR on them with the copy job's temp-item map. The
        /// target folder's settings add flags: CreateVersionCreate forces versioning without dialog
        /// and AutomaticOCR adds DoOcr. The target is refreshed even when the copy fails.
        /// </summary>
        public static void UploadFiles(IProgressParentWindow pwin, BaseItem parent, UploadFile[] items, UploadFlags flags,
            IList<string> newItems, IFSExtension extension = null)
        {
            // A folder link is resolved so the uploads land in the linked folder.
            if (FolderLinkItem.IsFolderItem(parent))
                parent = FolderLinkItem.AsFolderItem(parent);
            if ((parent as IActionItem)?.CreateVersionCreate ?? false)
                flags |= UploadFlags.EnforceCreateVersion | UploadFlags.VersionWithoutDialog;
            bool hasVersions = false;
            if ((parent as IActionItem)?.AutomaticOCR ?? false)
                flags |= UploadFlags.DoOcr;
            // first resolve directories and their children to real file paths
            foreach (var t in items)
                GetUploadType(t);

            // One directory in the batch switches versioning, archiving and OCR off for the whole
            // batch; hasVersions is handed to the copy job instead.
            if (items.Any(a => a.UploadType == UploadType.Directory))
            {
                flags &= ~UploadFlags.EnforceCreateVersion;
                flags &= ~UploadFlags.CreateVersion;
                flags &= ~UploadFlags.Archive;
                flags &= ~UploadFlags.DoOcr;
                hasVersions = true;
            }

            bool fileflag = false;
            if ((flags & UploadFlags.EnforceCreateVersion) != 0)
                fileflag = true;
            var copy = new CopyBgFSProgress(pwin, parent, null, items, extension, fileflag, hasVersions);


            // now go
            using (parent.Connection.RequestDelayedUpdates())
            {
                if (copy.Run())
                {
                    foreach (var newitem in copy.NewItems)
                        newItems.Add(newitem);

                    // TmpItems becomes the tmpItems map of DoVersionArchiveOCR, where its entries
                    // are moved to their folder when versioned and deleted otherwise.
                    var names = copy.TmpItems;
                    if (copy.NewItems.Count > 0)
                        DoVersionArchiveOCR(pwin, parent, copy.NewItems.ToArray(), flags, names);
                }
            }

            parent.Connection.UpdateCache(parent.Id);
            parent.Connection.UpdateItems(parent.Id);
        }

        /// <summary>
        /// Directory only when no stream factory is set and the path exists as a folder; everything
        /// else, including a path that does not exist, counts as a file.
        /// </summary>
        private static void GetUploadType(UploadFile file)
        {
            if (file.FileStream == null && Directory.Exists(file.FullPath))
                file.UploadType = UploadType.Directory;
            else
                file.UploadType = UploadType.File;
        }

        /// <summary>
        /// Executes prepared UploadOperations against parent one by one: new uploads, uploads under
        /// a new name and content updates, each with merged metadata. With EnforceCreateVersion,
        /// new files go to the versions destination folder first and are recorded in destFolders
        /// with their real parent, so DoVersionArchiveOCR can move the versioned ones. The first
        /// error stops the loop and skips the version step.
        /// </summary>
        public static bool UploadFilesDirect(IProgressParentWindow pwin, BaseItem parent,
            UploadOperation[] uos, UploadFlags flags, IList<string> newItems)
        {
            if (uos == null || uos.Length == 0)
                return false;
            if ((parent as IActionItem)?.CreateVersionCreate ?? false)
                flags |= UploadFlags.EnforceCreateVersion | UploadFlags.VersionWithoutDialog;
            if ((parent as IActionItem)?.AutomaticOCR ?? false)
                flags |= UploadFlags.DoOcr;

            double len = uos.Length;
            double i = 0;
            bool failed = false;
            bool createVersion = false;
            // Created only when versions are enforced and maps each temporary upload id to
            // parent.Id; otherwise null, so the ?.Add calls below do nothing.
            Dictionary<string, string> destFolders = null;
            List<string> itemsCreated = new List<string>();
            FolderInfo folderInfo = Helper.GetFolderInfo(parent);
            // Adds missing mail fields to the folder first; folderInfo.Fields is updated in place,
            // so the field check below accepts mail metadata passed in op.Metadata.
            if (flags.HasFlag(UploadFlags.AddDefaultMailMetaDataToDestinationFolder))
            {
                SetFolderPropertiesForMailIfNeeded(parent.Connection, folderInfo);
            }

            createVersion = flags.HasFlag(UploadFlags.EnforceCreateVersion);
            if (createVersion)
                destFolders = new Dictionary<string, string>();
            foreach (var op in uos)
            {
                // A cancel returns true at once, with no refresh, no version step and no deletion
                // of temporary uploads made so far.
                if (pwin.Progress.Cancel)
                    return true;

                // The name drives default metadata and the progress text; for Ignore it stays
                // null.
                string name = null;
                switch (op.Type)
                {
                    case OperationType.New:
                        name = op.FileName;
                        break;
                    case OperationType.Rename:
                        name = op.NewName;
                        break;
                    case OperationType.Update:
                        name = op.UpdateItem.Name;
                        break;
                }

                // Defaults from the folder and the name apply only to new entries; caller metadata
                // then overrides them field by field, but only for fields the folder defines.
                // Example: folder fields A and B, defaults A=1 and B=2, op.Metadata A=9 and C=5
                // give A=9 and B=2, and C is dropped.
                var allMetaData = new Dictionary<string, FieldData>();
                if (op.Type == OperationType.New || op.Type == OperationType.Rename)
                    foreach (var item in DMSConnection.GetDefaultMetadata(folderInfo, name, null))
                        allMetaData[item.FieldId] = item;

                if (op.Metadata != null)
                    foreach (var field in op.Metadata)
                        if (folderInfo.Fields.Any(a => a.FieldId == field.FieldId))
                            allMetaData[field.FieldId] = field;

                // Versioned uploads go to the versions destination folder named by this constant
                // instead of parent.
                string parentId = createVersion ? RegistryKeys.VERSIONS_DEST_FOLDER_ID : parent.Id;
                string id = null;
                using (var innerStatus = pwin.Progress.GetProgressRange(i * 100 / len, (i + 1) * 100 / len,
                           name))
                {
                    try
                    {
                        // Each operation runs while holding newItems as a monitor, so code
                        // elsewhere that locks the same list waits until the operation has ended.
                        if (newItems != null)
                            Monitor.Enter(newItems);
                        switch (op.Type)
                        {
                            case OperationType.New:
                                if (op.FileStream != null)
                                {
                                    id = parent.Connection.UploadNewFile(innerStatus,
                                        parentId, op.FileStream,
                                        op.FileName, allMetaData.Values.ToArray(), op.Options);
                                    op.FileStream.Close();
                                }
                                else
                                {
                                    id = parent.Connection.UploadNewFile(innerStatus,
                                        parentId,
                                        op.FileName, allMetaData.Values.ToArray(), op.Options);
                                }

                                itemsCreated.Add(id);
                                destFolders?.Add(id, parent.Id);
                                break;
                            case OperationType.Rename:
                                if (op.FileStream != null)
                                {
                                    id = parent.Connection.UploadNewFile(innerStatus,
                                        parentId, op.FileStream,
                                        op.NewName, allMetaData.Values.ToArray(), op.Options);
                                    op.FileStream.Close();
                                }
                                else
                                {
                                    // Without a stream, FileName is the local source and NewName
                                    // the name on the server.
                                    id = parent.Connection.UploadNewFile(innerStatus,
                                        parentId,
                                        op.FileName, op.NewName, allMetaData.Values.ToArray(), op.Options);
                                }

                                itemsCreated.Add(id);
                                destFolders?.Add(id, parent.Id);
                                break;
                            case OperationType.Update:
                                // An update needs the item's lock; a lock supplied by the caller
                                // is used as it is.
                                if (op.EntryLock == null)
                                    op.EntryLock =
                                        parent.Connection.AcquireLock(op.UpdateItem.Id, false);
                                if (op.FileStream != null)
                                {
                                    parent.Connection.UpdateFile(innerStatus, op.UpdateItem.Id,
                                        op.FileStream, op.Options);
                                    op.FileStream.Close();
                                }
                                else
                                {
                                    parent.Connection.UpdateFile(innerStatus,
                                        op.UpdateItem.Id,
                                        op.FileName, op.Options);
                                }


                                // Existing field values are kept unless the caller supplied the
                                // same field, then the merged set is written back. Example:
                                // existing A=1 and B=2 with caller B=7 give A=1 and B=7.
                                if (allMetaData.Count > 0)
                                {
                                    FileDataInfo fileDataInfo =
                                        parent.Connection.GetFile(op.UpdateItem.Id);
                                    foreach (var field in fileDataInfo.FieldData)
                                        if (!allMetaData.ContainsKey(field.FieldId))
                                            allMetaData[field.FieldId] = field;
                                    fileDataInfo.FieldData = allMetaData.Values.ToArray();
                                    parent.Connection.ModifyFile(fileDataInfo,
                                        FileSystemEditOptions.None);
                                }

                                // Released after both content and metadata were written.
                                op.EntryLock.Release(false);
                                itemsCreated.Add(op.UpdateItem.Id);
                                break;
                        }

                        // The id just handled is published to the caller's list while the monitor
                        // is still held.
                        if (newItems != null)
                            newItems.Add(itemsCreated.Last());
                    }
                    catch (DMSSessionLostException)
                    {
                        // A lost session ends the method with false, without refresh or version
                        // step.
                        pwin.Progress.Status(100, tr._("jobs.done"));
                        return false;
                    }
                    catch (Exception x)
                    {
                        switch (op.Type)
                        {
                            case OperationType.New:
                                Message.Error(pwin, 13, x, null,
                                    tr._("jobs.import_fs_entry_error", op.FileName,
                                        x.Unwrap().Message));
                                break;
                            case OperationType.Rename:
                                Message.Error(pwin, 13, x, null,
                                    tr._("jobs.import_fs_entry_error", op.NewName,
                                        x.Unwrap().Message));
                                break;
                            case OperationType.Update:
                                Message.Error(pwin, 14, x, null,
                                    tr._("jobs.import_fs_update_error", op.FileName,
                                        x.Unwrap().Message));
                                break;
                        }

                        // Marks the batch as failed, which skips the version step below, and stops
                        // processing further operations.
                        failed = true;
                        break;
                    }
                    finally
                    {
                        // make sure it's released in case of failure
                        if (newItems != null)
                            Monitor.Exit(newItems);
                        // Reported after every operation, whether it succeeded or not.
                        pwin.Progress.Status(100, tr._("jobs.update_fs_entry_done"), true);
                    }
                }

                ++i;
            }

            parent.Connection.UpdateCache(parent.Id);
            parent.Connection.UpdateItems(parent.Id);
            bool success = false;
            // Versions are created only if every operation succeeded; destFolders is passed as
            // tmpItems, so each versioned temp entry is moved into parent and taken out of the
            // map.
            if (!failed)
                success = DoVersionArchiveOCR(pwin,
                    parent,
                    itemsCreated.ToArray(), flags, destFolders);

            // What is still in destFolders was not versioned: those ids are removed from newItems
            // under the monitor and the entries are deleted.
            if (destFolders != null && destFolders.Any())
            {
                if (newItems != null && newItems.Any() && destFolders != null && destFolders.Any())
                {
                    Monitor.Enter(newItems);

                    foreach (var key in destFolders.Keys)
                        if (newItems.Contains(key))
                            newItems.Remove(key);
                    Monitor.Exit(newItems);
                }

                RemapUploadedItemsToVersionlessParents(destFolders, parent.Connection);
            }

            pwin.Progress.Status(100, tr._("jobs.done"));
            // Return value: true whenever newItems holds any id; otherwise, with enforced
            // versions, true when the version step failed or was skipped; otherwise false.
            // Example: newItems null, versions enforced and versioning succeeded gives false.
            if (newItems != null && newItems.Any())
                return true;
            if (flags.HasFlag(UploadFlags.EnforceCreateVersion))
                return !success;
            return false;
        }

        /// <summary>
        /// Adds each default mail field id the folder lacks as a visible field at the end and
        /// writes the folder under its lock. Positions continue from the current count: with 3
        /// fields, two new ones get positions 3 and 4. If nothing is missing the folder is not
        /// written. folderInfo.Fields is replaced in place, so the caller sees the new fields.
        /// </summary>
        private static void SetFolderPropertiesForMailIfNeeded(SystemConnection conn, FolderInfo folderInfo)
        {
            var properties = new List<FolderField>();
            if (folderInfo.Fields != null && folderInfo.Fields.Any())
                properties.AddRange(folderInfo.Fields);

            var missingMetaData = DMSOutlookActionLinkModel.GetDefaultMailMetaData(conn)
                .Where(c => !properties.Any(p => p.FieldId == c)).ToArray();
            if (missingMetaData == null || missingMetaData.Length == 0)
                return;

            foreach (var field in missingMetaData)
                properties.Add(new FolderField
                {
                    FieldId = field, Flags = FieldFlags.Visible, FolderId = folderInfo.Id,
                    Position = properties.Count
                });

            folderInfo.Fields = properties.ToArray();
            using (conn.AcquireLock(folderInfo.Id, true))
            {
                conn.ModifyFolder(folderInfo, FileSystemEditOptions.None);
            }
        }

        /// <summary>
        /// Returns a name not in existingItems by adding or raising a number in parentheses before
        /// the extension. report.pdf with report (2).pdf present gives report (3).pdf; report
        /// (4).pdf gives report (5).pdf. Names are compared case-insensitively under the current
        /// culture, and a leading directory part is put back in front.
        /// </summary>
        public static string GenNewName(string file, bool isFile, List<string> existingItems)
        {
            var regex = new Regex(@"^(?<filename>.*?)\s*\((?<number>\d+)\)$");
            string returnName = string.Empty;
            string name = file;
            string extension = string.Empty;
            // For folders the whole string is the base name, so a.b becomes a.b (2), not a (2).b.
            if (isFile)
            {
                name = Path.GetFileNameWithoutExtension(file);
                extension = Path.GetExtension(file);
            }

            string directory = string.Empty;
            if (file.LastIndexOf(Path.DirectorySeparatorChar) >= 0)
                directory = file.Substring(0, file.LastIndexOf(Path.DirectorySeparatorChar) + 1);


            // 2 is the first number used for a name that carries none yet.
            int index = 2;
            var matches = regex.Match(name);
            if (matches.Success)
            {
                // A name already ending in (n) continues at n+1; digits beyond the Int32 range
                // make Convert.ToInt32 throw.
                index = Convert.ToInt32(matches.Groups["number"].Value);
                name = matches.Groups["filename"].Value;
                ++index;
            }

            int oldIndex;
            // Each hit raises the number and rescans the whole list; the loop ends after a full
            // pass without a hit. A null list returns the first candidate.
            do
            {
                oldIndex = index;
                returnName = name + " " + string.Format("({0})", index) + extension;
                if (existingItems != null)
                    foreach (string item in existingItems)
                        if (returnName.Equals(item, StringComparison.CurrentCultureIgnoreCase))
                        {
                            ++index;
                            break;
                        }
            } while (oldIndex != index);

            return directory + returnName;
        }

        /// <summary>
        /// Deletes every entry whose id is still a key in newitems; versioned temp entries have
        /// been taken out of the map by then, so only unversioned ones are deleted.
        /// </summary>
        private static void RemapUploadedItemsToVersionlessParents(Dictionary<string, string> newitems,
            SystemConnection conn)
        {
            if (newitems != null && newitems.Any())
                conn.DeleteEntries(newitems.Select(a => a.Key).ToArray());
        }

        /// <summary>
        /// Moves the temp entry into the folder id recorded for it; ids missing from the map are
        /// left alone.
        /// </summary>
        private static void MapUploadedItemsToVersionlessParents(string id, Dictionary<string, string> newitems,
            SystemConnection conn)
        {
            if (newitems.TryGetValue(id, out string fileID))
                conn.MoveEntry(id, fileID, null);
        }

        /// <summary>
        /// Releases every per-item and subfile lock collected by DoVersionArchiveOCR and then the
        /// bulk lock, skipping nulls; all are released with true, unlike the move locks, which use
        /// false.
        /// </summary>
        private static void ReleaseVersionLocks(Dictionary<string, EntryLock> locks, EntryLock folderLock)
        {
            foreach (var l in locks.Values)
                l?.Release(true);
            folderLock?.Release(true);
        }

        /// <summary>
        /// Drops a versioned temp id from the map so the later cleanup does not delete it.
        /// </summary>
        private static void RemoveUploadedItemToVersionlessParents(string id, Dictionary<string, string> newitems)
        {
            if (newitems.ContainsKey(id))
                newitems.Remove(id);
        }

        /// <summary>
        /// Runs up to three follow-up steps for the given ids in parent: versioning (CreateVersion
        /// or EnforceCreateVersion), archiving (Archive, after a saved version) and OCR of PDFs
        /// (DoOcr). The version step locks the items, loads file and version info, checks dependent
        /// subfiles and then shows or auto-saves NewVersionModel. Returns false when the version
        /// step is cancelled or fails, which also skips OCR, and true otherwise.
        /// </summary>
        public static bool DoVersionArchiveOCR(IProgressParentWindow pwin, BaseItem parent, string[] items,
            UploadFlags flags, Dictionary<string, string> tmpItems = null)
        {
            if ((flags & (UploadFlags.CreateVersion | UploadFlags.EnforceCreateVersion)) != 0)
            {
                string[] validItems;
                // in case of creation of new files, version entries are beeing created but the item is the real one
                if (!flags.HasFlag(UploadFlags.CreateVersion) && tmpItems != null)
                    validItems = tmpItems.Keys?.ToArray() ?? Array.Empty<string>();
                else
                    validItems = items;

                // With no ids left, versioning is skipped and the method goes on to OCR.
                if (validItems?.Any() ?? false)
                {
                    FolderInfo folder = null;
                    FileDataInfo[] infos = new FileDataInfo[validItems.Length];
                    Dictionary<string, VersionInfo> versions =
                        new Dictionary<string, VersionInfo>();

                    Dictionary<string, EntryLock> locks = new Dictionary<string, EntryLock>();
                    List<NewVersionModel.VersionData> Items = new List<NewVersionModel.VersionData>();
                    bool fail = false;

                    // Loads the folder, the file infos and, for files with a version, the highest
                    // version info per id. It runs once here and again before archiving, so the
                    // archive dialog sees the state after the new version.
                    Action func = delegate
                    {
                        folder = parent.Connection.GetFolder(parent.Id);
                        infos = parent.Connection.GetFiles(validItems);

                        // Version ids are file id, separator and MaxVersion; files whose
                        // MaxVersion is zero have no version entry yet and are left out.
                        var versionIds = infos
                            .Where(a => !new CKVersion(a.MaxVersion).IsZero)
                            .Select(a => a.Id + VersionGroupItem.IdSeparator + a.MaxVersion)
                            .ToArray();

                        if (versionIds.Length != 0)
                        {
                            var newVersions = parent.Connection.GetVersions(versionIds);

                            if (newVersions != null)
                                foreach (var version in newVersions)
                                    if (!versions.ContainsKey(version.Id) ||
                                        new CKVersion(version.Version).IsHigher(
                                            new CKVersion(versions[version.Id].Version)))
                                        versions[version.Id] = version;
                        }
                    };

                    EntryLock folderLock = null;
                    try
                    {
                        // One lock for all ids is tried first; if it is not granted, each id is
                        // locked on its own, and such an entry may stay null.
                        folderLock = parent.Connection.AcquireLock(validItems, true);
                        if (folderLock == null)
                        {
                            foreach (var item in validItems)
                                locks[item] = parent.Connection.AcquireLock(item, false);
                        }

                        func();
                    }
                    catch (DMSSessionLostException)
                    {
                        ReleaseVersionLocks(locks, folderLock);
                        return false;
                    }
                    catch (Exception x)
                    {
                        Message.Error(pwin, 15, x, null,
                            tr.@_("ocr_or_version.get_info_error",
                                x.Unwrap().Message));
                        ReleaseVersionLocks(locks, folderLock);
                        return false;
                    }

                    // Several files can be versioned together only if none of them has dependent
                    // subfiles (GroupData).
                    if (infos.Length > 1)
                    {
                        var versioning = infos.FirstOrDefault(a => a.GroupData != null && a.GroupData.Length > 0);
                        if (versioning != null)
                        {
                            Message.ErrorBox(pwin, tr._("archive.version_only_single_file", versioning.Name));
                            ReleaseVersionLocks(locks, folderLock);
                            return false;
                        }
                    }

                    // Each file gets its latest known version, or null without one, plus the
                    // folder info.
                    Items.AddRange(infos.Select(a =>
                    {
                        VersionInfo version;
                        versions.TryGetValue(a.Id, out version);
                        return new NewVersionModel.VersionData(a, version, folder);
                    }));

                    //WPF view on dependent files
                    if (infos.Length == 1 && infos[0].GroupData != null && infos[0].GroupData.Length > 0)
                    {
                        // Single file with subfiles: every subfile is checked before the dialog,
                        // and problems are collected in error instead of showing UI inside the
                        // loop.
                        FileDataInfo file = infos[0];
                        SystemConnection conn = parent.Connection;
                        var folderCache = new Dictionary<string, FolderInfo>
                        {
                            [folder.Id] = folder
                        };
                        string error = null;


                        Action func2 = delegate
                        {
                            // The first deleted subfile ends the check with an error.
                            foreach (var groupData in file.GroupData.Where(a => a.Deleted != null))
                            {
                                error = tr._("version.file_deleted_error", groupData.LastName);
                                return;
                            }

                            // Subfiles flagged Update must be locked; the lock joins locks and is
                            // released with the others. A subfile already on its last version has
                            // its name and version recorded and the flag cleared; otherwise its
                            // pending version is added to the dialog as a dependent file with
                            // version 0.
                            foreach (var groupData in file.GroupData.Where(a => a.Flags.HasFlag(SubfileFlags.Update)))
                            {
                                var subfileLock = conn.AcquireLock(groupData.SubfileId, true);
                                // Without a lock, the file info is fetched only to name the holder
                                // of the lock in the message.
                                if (subfileLock == null)
                                {
                                    FileDataInfo info = null;
                                    try
                                    {
                                        info = conn.GetFiles(groupData.SubfileId)[0];
                                    }
                                    catch
                                    {
                                        // ignored
                                    }

                                    if (info != null)
                                    {
                                        if (info.Lock != null)
                                            error = tr._("version.lock_acquire_error_with_locker",
                                                info.Name, info.Lock.LockedBy);
                                        else
                                            error = tr._("version.lock_acquire_error", info.Name);
                                    }
                                    else
                                    {
                                        error = tr._("version.lock_acquire_error_and_no_file_found",
                                            groupData.SubfileId);
                                    }

                                    return;
                                }

                                locks[groupData.SubfileId] = subfileLock;

                                var item = conn.GetItem(groupData.SubfileId) as FileItem;

                                if (item == null)
                                {
                                    error = tr._("version.file_not_found", groupData.SubfileId);
                                    return;
                                }

                                item.UpdateInfo(false);
                                if (item.OnLastVersion)
                                {
                                    groupData.LastName = item.Name;
                                    // The version is written with three fields.
                                    groupData.SubfileVersion = item.MaxVersion.ToString(3);
                                    groupData.Flags &= ~SubfileFlags.Update;
                                }
                                // if version is not saved yet, save the new subfile
                                else
                                {
                                    if (!item.CanCreateVersion)
                                    {
                                        error = tr._("version.only_lastversion_error", item.Name);
                                        return;
                                    }

                                    groupData.LastName = item.Name;
                                    groupData.SubfileVersion = CKVersion.Zero.ToString(3);
                                    // collect folders appearing multiple times in the subfiles
                                    FolderInfo subFolder = null;
                                    // Folders are cached by id, seeded with the main folder, so
                                    // subfiles in the same folder load it only once.
                                    if (folderCache.ContainsKey(item.ParentId))
                                    {
                                        subFolder = folderCache[item.ParentId];
                                    }
                                    else
                                    {
                                        try
                                        {
                                            subFolder = conn.GetFolder(item.ParentId);
                                            folderCache[item.ParentId] = subFolder;
                                        }
                                        catch (Exception x)
                                        {
                                            error = tr._("version.parent_folder_error", item.Name)
                                                    + "\r\n" + x.Message;
                                            return;
                                        }
                                    }

                                    Items.Add(new NewVersionModel.VersionData(item.DataInfo, null, subFolder)
                                        { IsDepFile = true });
                                }
                            }

                            // The filter is evaluated after the loop above, so subfiles whose
                            // Update flag was just cleared are visited here too. Each gets its
                            // current name, and a Version flag is replaced by the file's
                            // MaxVersion.
                            foreach (var groupData in file.GroupData.Where(a => !a.Flags.HasFlag(SubfileFlags.Update)))
                            {
                                FileDataInfo item;
                                try
                                {
                                    item = conn.GetFiles(groupData.SubfileId)[0];
                                }
                                catch (Exception x)
                                {
                                    error = tr._("version.fetch_file_info_failed", groupData.SubfileId)
                                            + "\r\n" + x.Unwrap().Message;
                                    return;
                                }

                                groupData.LastName = item.Name;
                                if (groupData.Flags.HasFlag(SubfileFlags.Version))
                                {
                                    groupData.SubfileVersion = item.MaxVersion;
                                    groupData.Flags &= ~SubfileFlags.Version;
                                }
                            }
                        };
                        func2();

                        // A subfile problem is shown here, outside the dialog function, and fail
                        // makes that function return false without building the model.
                        if (!string.IsNullOrEmpty(error))
                        {
                            Message.ErrorBox(pwin, error);
                            fail = true;
                        }
                    }

                    // Show Version Dialog
                    NewVersionModel vm = null;
                    // Builds and shows the version dialog on the window it is given and returns
                    // whether the version, and the archive if requested, was saved. All collected
                    // locks are released on every return path.
                    Func<IParentWindow, bool> newverFunc = (w) =>
                    {
                        bool versionSuccess = true;
                        // note: must avoid nested GUI call
                        if (fail)
                        {
                            versionSuccess = false;
                        }
                        else
                        {
                            vm = new NewVersionModel(w, parent.Connection, Items,
                                flags.HasFlag(UploadFlags.StartedInMainServiceSaveFile)
                                    ? PDFConversionSource.MainServiceSaveFile
                                    : PDFConversionSource.Unrestricted);
                            // With temp entries, each one is moved to its real folder just before
                            // its version is made and dropped from the map afterwards; cancelling
                            // warns the user.
                            if (tmpItems != null && tmpItems.Any())
                            {
                                vm.BevoreVersionAction = (string a) =>
                                {
                                    MapUploadedItemsToVersionlessParents(a, tmpItems, parent.Connection);
                                };
                                vm.AfterVersionAction = (string a) =>
                                {
                                    RemoveUploadedItemToVersionlessParents(a, tmpItems);
                                };
                                vm.WarnIfCancel = true;
                            }

                            bool? result = vm.ValidateInitialState();

                            // without dialog, save automatically if there are no metadata fields to edit
                            var processAutomatically = flags.HasFlag(UploadFlags.VersionWithoutDialog)
                                ? vm.MetaFields?.Any() != true
                                : false;
                            // Auto-save applies only with VersionWithoutDialog and an empty field
                            // list, and the model must validate; otherwise an error is shown and
                            // false returned. With fields present, the dialog is shown as without
                            // the flag.
                            if (processAutomatically)
                            {
                                if (result == true)
                                    vm.Save();
                                else
                                {
                                    Message.ErrorBox(pwin,
                                        tr._("version.automatic_version_error"));
                                    ReleaseVersionLocks(locks, folderLock);
                                    return false;
                                }
                            }
                            else if (result == true)
                            {
                                var dlg = new NewVersionDialog { DataContext = vm };
                                result = w.HostDialog(dlg);
                            }

                            // Temp entries that were never versioned are deleted whether the
                            // dialog succeeded or not.
                            if (tmpItems != null && tmpItems.Any())
                                RemapUploadedItemsToVersionlessParents(tmpItems, parent.Connection);

                            if (result != true)
                                versionSuccess = false;

                            // Infos are reloaded under a progress job before the archive dialog
                            // opens.
                            if (result == true && (flags & UploadFlags.Archive) != 0)
                            {
                                try
                                {
                                    // first load files data synchronously
                                    // status for user
                                    ProgressWrapper.RunJob(w,
                                        tr._("version.gather_file_info"), (a1) =>
                                        {
                                            func();
                                        }, ProgressWindow.Options.CancelButton);
                                }
                                catch (DMSSessionLostException)
                                {
                                    ReleaseVersionLocks(locks, folderLock);
                                    return false;
                                }
                                catch (Exception x)
                                {
                                    Message.Error(w, 16, x, null,
                                        tr.@_("ocr_or_version.get_info_error",
                                            x.Unwrap().Message));
                                    ReleaseVersionLocks(locks, folderLock);
                                    return false;
                                }

                                ArchiveFile archDlg =
                                    new ArchiveFile(parent.Connection, infos, false);
                                result = archDlg.ValidateAndShow(w);
                                if (result != true)
                                    versionSuccess = false;
                            }
                        }

                        ReleaseVersionLocks(locks, folderLock);
                        return versionSuccess;
                    };

                    bool success;
                    // Off the UI thread the dialog is invoked synchronously when the caller needs
                    // its result (WaitForDialog, EnforceCreateVersion or DoOcr); otherwise it runs
                    // asynchronously on the parent window and success is taken as true.
                    if (pwin.InvokeRequired)
                    {
                        if ((flags & (UploadFlags.WaitForDialog | UploadFlags.EnforceCreateVersion | UploadFlags.DoOcr)) !=
                            0)
                        {
                            success = pwin.Invoke(() => newverFunc(pwin));
                        }
                        else
                        {
                            pwin.InvokeAsync(() => newverFunc(pwin.Parent));
                            success = true;
                        }
                    }
                    else
                    {
                        success = newverFunc(pwin);
                    }

                    if (!success)
                        return false;
                }
            }

            // OCR uses items, not validItems. Only entries whose name ends in .pdf in any letter
            // case and that are not attachments are passed; OcrFiles runs silent, and
            // DoOcrNoVersion skips its version conflict handling.
            if ((flags & UploadFlags.DoOcr) != 0)
            {
                List<BaseItem> fitems = new List<BaseItem>();
                foreach (var item in items)
                {
                    var hitem = parent.Connection.GetItem(item);
                    if (!(hitem is FileAttachmentItemBase) &&
                        Path.GetExtension(hitem.Name).Equals(".pdf", StringComparison.CurrentCultureIgnoreCase))
                        fitems.Add(hitem);
                }


                if (fitems.Any())
                    OcrFiles(pwin, fitems, true, flags.HasFlag(UploadFlags.DoOcrNoVersion));
            }


            return true;
        }

        /// <summary>
        /// Ordering for CompareFiles: editable items come first, a parent comes before its child,
        /// and two VersionItems of the same parent are ordered by descending version. Items that
        /// are not IActionItem, identical items and every other pair compare equal.
        /// </summary>
        private static int SortCheckoutPriority(BaseItem a, BaseItem b)
        {
            if (!(a is IActionItem) || !(b is IActionItem))
                return 0;

            if (a == b)
                return 0;

            var itema = a as IActionItem;
            var itemb = b as IActionItem;
            bool itema_writable = itema.CanEdit;
            bool itemb_writable = itemb.CanEdit;
            if (itema_writable && !itemb_writable)
                return -1;
            if (itemb_writable && !itema_writable)
                return 1;

            if (a.Parent == b)
                return 1;

            if (b.Parent == a)
                return -1;

            if (b.Parent == a.Parent && a is VersionItem && b is VersionItem)
            {
                var verb = a as VersionItem;
                return (b as VersionItem).Version.CompareTo(verb.Version);
            }

            return 0;
        }

        /// <summary>
        /// Puts exactly two items on disk and hands them to OfficeHelper.CompareDocs; any other
        /// count returns after sorting without doing anything.
        /// </summary>
        public static void CompareFiles(IProgressParentWindow pwin, List<BaseItem> items)
        {
            pwin.Progress.Status(-1, tr._("jobs.compare_files"));
            // sort from oldest to newest
            items.Sort(SortCheckoutPriority);

            // we can't compare anything else yet
            if (items.Count != 2)
                return;

            try
            {
                bool readonlyExtracted; // don't care about implications
                string extractAs;
                List<string> selected = new List<string>(items.Count);
                string tmpFile = null;
                Checkout c;
                // First item: an existing checkout's local file is reused; an item that cannot be
                // checked out is extracted as a temp copy; otherwise a new checkout is created. A
                // null file at any step ends the method quietly.
                var a = items[0] as IActionItem;
                if ((c = CheckoutManager.FindCheckout(items[0])) != null)
                {
                    tmpFile = c?.LocalFile;
                }
                else if (!a.CanCheckout)
                {
                    tmpFile = ExtractAction(pwin, items[0], false, out readonlyExtracted, out extractAs);
                }
                else
                {
                    c = CheckoutManager.CreateCheckout(pwin, pwin.Progress, items[0], null, false);
                    tmpFile = c?.LocalFile;
                }

                if (tmpFile == null)
                    return;
                selected.Add(tmpFile);

                bool writetemp = false;
                // Second item: an existing checkout file is used and writetemp set; otherwise it
                // is extracted. It is never newly checked out.
                if ((c = CheckoutManager.FindCheckout(items[1])) != null)
                {
                    tmpFile = c?.LocalFile;
                    writetemp = true;
                }
                else
                {
                    tmpFile = ExtractAction(pwin, items[1], false, out readonlyExtracted, out extractAs);
                }

                if (tmpFile == null)
                    return;
                selected.Add(tmpFile);

                // The second file is passed first.
                OfficeHelper.CompareDocs(pwin, selected[1], selected[0], writetemp); // older first
                pwin.Progress.Status(100, tr._("jobs.done"));
            }
            catch (Exception x)
            {
                Message.Error(pwin, 96, x, null, tr._("convert_files_failed"));
            }
        }

        /// <summary>
        /// Downloads each item, or uses its checkout file, converts it to PDF and uploads all PDFs
        /// into the folder of the first item. Download and conversion share the first 80% of the
        /// progress, the upload the last 20%. A failed download or a cancel ends the batch before
        /// anything is uploaded.
        /// </summary>
        public static void ConvertToPdf(IProgressParentWindow pwin, IFileSystemView view, List<BaseItem> items)
        {
            var item = pwin as IProgressParentWindow;
            item.Progress.Status(-1, tr._("jobs.convert_to_pdf"));

            var toUpload = new List<UploadFile>();

            try
            {
                // Example with 4 items: each gets 20 points, the third one the range 40 to 60.
                double partDone = 80.0 / items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    var innerStatus =
                        item.Progress.GetProgressRange(i * partDone, (i + 1) * partDone,
                            null);

                    var actionItem = items[i] as IActionItem;
                    string filename = null;
                    var decProgress = item.Progress.GetProgressRange(0, 30, null);
                    if (CheckoutManager.FindCheckout(items[i]) is Checkout c)
                        filename = c.LocalFile;
                    else
                        filename = Singleton<DownloadManager, DownloadManager>.Instance
                            .DownloadFile(innerStatus, items[i], () => item.Progress.Cancel, false);

                    if (item.Progress.Cancel)
                        return;

                    if (string.IsNullOrEmpty(filename))
                    {
                        string filenameStr = items[i]?.DisplayName;
                        if (string.IsNullOrEmpty(filenameStr))
                            filenameStr = tr._("jobs.convert_to_pdf_noname_placeholder");
                        Message.ErrorBox(item,
                            tr._("jobs.convert_to_pdf_file_download_failed", filenameStr));
                        return;
                    }

                    innerStatus.Status(30, tr._("jobs.convert_to_pdf_single",
                        items[i].Name));
                    string pdfFile = OfficeHelper.ConvertToPdf(item, filename);
                    innerStatus.Status(100, tr._("jobs.done"));


                    var uploadFile = new UploadFile();
                    uploadFile.FullPath = pdfFile;
                    // The PDF is named after the item's file name, with version for a VersionItem,
                    // and its extension replaced by .pdf, e.g. offer.docx becomes offer.pdf.
                    uploadFile.FileName = Path.GetFileNameWithoutExtension(actionItem is VersionItem vItem
                        ? vItem.FileNameWithVersion
                        : actionItem.FileName) + ".pdf";
                    toUpload.Add(uploadFile);
                }

                var uploadStatus = pwin.Progress.GetProgressRange(80, 100, null);
                if (item.Progress.Cancel)
                    return;
                item.Progress.Status(80, tr._("jobs.convert_to_pdf_upload_status"));
                var parent = items[0].Parent;
                // When the first item's parent is a file, as for its versions, the PDFs go one
                // level higher into that file's folder.
                if (parent is FileItem)
                    parent = parent.Parent;
                // The upload runs with no flags, so the folder's own version and OCR settings
                // still apply inside UploadFiles; new ids go to the view's AutoselectNodes.
                UploadFiles(new ProgressParentWindow(uploadStatus, item.Parent),
                    parent, toUpload.ToArray(), UploadFlags.None, view.AutoselectNodes);
                item.Progress.Status(100, tr._("jobs.done"));
            }
            catch (Exception x)
            {
                Message.Error(item, 96, x, null,
                    tr._("jobs.convert_to_pdf_failure", x.Unwrap().Message));
            }
        }

        /// <summary>
        /// Writes data to a new read-only temp file named after name and returns its path, or null
        /// if there is no data, the user declines or writing fails. extractAs returns name, and
        /// readonlyExtracted tells whether the user agreed to a read-only copy.
        /// </summary>
        private static string ExtractAction(IProgressParentWindow pwin, byte[] data, string name, bool OpenAs,
            out bool readonlyExtracted, out string extractAs)
        {
            readonlyExtracted = false;
            extractAs = null;
            // hmm, but we don't have an item, so we can only filter by extension :(
            if (data == null || !data.Any())
                return null;

            extractAs = name;
            string ext = Path.GetExtension(extractAs);

            string fullname = null;

            // check for "embeds office into binary files" sure ?
            if (ext.Equals(".doc", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".xls", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".ppt", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".pptx", StringComparison.InvariantCultureIgnoreCase))
                if (!OpenAs)
                {
                    // For .doc, .xls, .ppt and .pptx opened normally, the user confirms opening a
                    // read-only copy; No returns null.
                    if (Message.Question(pwin,
                            tr._("jobs.checkout_readonly_default_question", extractAs)) ==
                        MessageBoxResult.No)
                        return null;

                    readonlyExtracted = true;
                }

            String tmpFileName;
            // avoid conflicting file names in temp directory
            do
            {
                // Name pattern base_tmpfile_XXXX.ext with four hex digits, e.g. offer.doc becomes
                // offer_tmpfile_1A2B.doc; a new random number is drawn while a file of that name
                // exists in the temp folder.
                tmpFileName = string.Format("{0}_tmpfile_{1:X4}{2}",
                    Path.GetFileNameWithoutExtension(extractAs), new Random().Next(0, 0xFFFF), ext);
            } while (File.Exists(Path.GetTempPath() + tmpFileName));

            fullname = Path.GetTempPath() + tmpFileName;
            try
            {
                File.WriteAllBytes(fullname, data);
            }
            catch (DMSSessionLostException)
            {
                pwin.Progress.Status(100, tr._("jobs.done"));
                return null;
            }
            catch (IOException iox)
            {
                Logging.WriteException(iox);
                Message.ErrorBox(pwin,
                    tr._("jobs.open_file_write_temp_error", extractAs, iox.Unwrap().Message));
                return null;
            }
            catch (Exception x)
            {
                Message.Error(pwin, 17, x, null,
                    tr._("jobs.import_fs_entry_error", extractAs, x.Unwrap().Message));
                return null;
            }

            // Registered only once in Program.TempFiles.
            if (!Program.TempFiles.Contains(fullname))
                Program.TempFiles.Add(fullname);

            try
            {
                // Read-only is set as far as possible; a failure leaves the file writable and is
                // ignored.
                var attributes = File.GetAttributes(fullname);
                attributes = attributes | FileAttributes.ReadOnly;
                File.SetAttributes(fullname, attributes);
            }
            catch (Exception)
            {
            }

            return fullname;
        }

        /// <summary>
        /// Produces a local file for an openable item: the local file of a checked-out group
        /// version, a folder tree for items with file dependencies, or a new read-only temp copy.
        /// Returns the path, or null after a message or when the user declines.
        /// </summary>
        private static string ExtractAction(IProgressParentWindow pwin, BaseItem item, bool OpenAs,
            out bool readonlyExtracted, out string extractAs)
        {
            readonlyExtracted = false;
            extractAs = null;
            var actionItem = item as IActionItem;
            if (actionItem == null || !actionItem.CanOpen)
                return null;

            extractAs = actionItem.FileName;
            string ext = Path.GetExtension(extractAs);

            string fullname = null;

            // check for "embeds office into binary files" sure ?
            if (ext.Equals(".doc", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".xls", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".ppt", StringComparison.InvariantCultureIgnoreCase)
                || ext.Equals(".pptx", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!OpenAs)
                {
                    if (Message.Question(pwin, tr._("jobs.open_file_question_readonly", extractAs)) ==
                        MessageBoxResult.No)
                        return null;

                    readonlyExtracted = true;
                }
            }

            if (item is CheckoutGroupVersionItem && !string.IsNullOrEmpty((item as CheckoutGroupVersionItem).LocalFile))
            {
                // checkedout file is favorite (either there is no checkout for this item)
                fullname = (item as CheckoutGroupVersionItem).LocalFile;
            }
            else if (actionItem.HasFileDeps(false))
            {
                // needs a folder structure
                if (CheckoutManager.Connections.Values
                    .SelectMany(x => x.Checkouts)
                    .Any(x => x.Value.Id == actionItem.FileId))
                {
                    Message.ErrorBox(pwin, tr._("jobs.open_file_question_checkout_failure", extractAs));
                    return null;
                }

                // Dependencies are extracted into a folder under the checkout path named after the
                // file with dots turned into underscores, e.g. plan.dwg goes to plan_dwg; the
                // folder is registered in Program.TempPaths and the returned path points to the
                // main file inside it. An existing checkout of the same file id prevents this.
                fullname = UtilityFunctions.PathFileCombine(CheckoutManager.CheckoutPath,
                    actionItem.FileName.Replace('.', '_'));
                try
                {
                    if (!actionItem.GetDeps(false).ExtractTo(pwin, pwin.Progress, fullname, true, true))
                        return null;
                }
                catch (Exception x)
                {
                    Message.Error(pwin, 90, x, null,
                        tr._("jobs.open_item_copy_error", actionItem.FileName, x.Unwrap().Message));
                    return null;
                }

                Program.TempPaths.Add(fullname);
                fullname = UtilityFunctions.PathFileCombine(fullname, actionItem.FileName);
            }
            else
            {
                string name = Path.GetFileNameWithoutExtension(extractAs);
                string versionPostFix = string.Empty;
                // A version adds an underscore and the displayed version text, with opening
                // parentheses removed, to the temp name.
                if (actionItem.IsVersion)
                    versionPostFix = "_" + actionItem.Version
                        .ToString(1, item.Connection.Configuration.DisplayedVersionFields).Replace("(", string.Empty);
                String tmpFileName;
                // avoid conflicting file names in temp directory
                do
                {
                    tmpFileName = string.Format("{0}{1}_tmpfile_{2:X4}{3}",
                        name, versionPostFix, new Random().Next(0, 0xFFFF), ext);
                } while (File.Exists(Path.GetTempPath() + tmpFileName));

                fullname = Path.GetTempPath() + tmpFileName;
                try
                {
                    using (var fs = new FileStream(fullname, FileMode.Create))
                    {
                        item.Connection.ExtractToStream(pwin.Progress, item, fs);
                    }
                }
                catch (DMSSessionLostException)
                {
                    pwin.Progress.Status(100, tr._("jobs.done"));
                    return null;
                }
                catch (IOException iox)
                {
                    Logging.WriteException(iox);
                    Message.ErrorBox(pwin,
                        tr._("jobs.open_file_write_temp_error", extractAs, iox.Unwrap().Message));
                    return null;
                }
                catch (Exception x)
                {
                    Message.Error(pwin, 17, x, null,
                        tr._("jobs.import_fs_entry_error", extractAs, x.Unwrap().Message));
                    return null;
                }

                if (!Program.TempFiles.Contains(fullname))
                    Program.TempFiles.Add(fullname);

                try
                {
                    var attributes = File.GetAttributes(fullname);
                    attributes = attributes | FileAttributes.ReadOnly;
                    File.SetAttributes(fullname, attributes);
                }
                catch (Exception)
                {
                    // WriteAccessRule can have discretionary rights denying write temporarily
                    // this exception might happen when autodeleted files are downloaded and "used".
                    // in this case, the user DOES HAVE READ permissions 
                }
            }

            return fullname;
        }

        /// <summary>
        /// Opens in-memory data through a temp file; returns false when no file was written or the
        /// program could not start.
        /// </summary>
        public static bool OpenFilesBinary(IProgressParentWindow pwin, Byte[] data, string name, bool OpenAs)
        {
            string extractAs;
            bool readonlyExtracted; // don't care about implications
            string tmpFile = ExtractAction(pwin, data, name, OpenAs, out readonlyExtracted, out extractAs);
            if (tmpFile == null)
                return false;
            return OpenAction(pwin, OpenAs, tmpFile, readonlyExtracted, extractAs);
        }

        /// <summary>
        /// Stops at the first item that cannot be extracted or started.
        /// </summary>
        public static void OpenFiles(IProgressParentWindow pwin, List<BaseItem> items, bool OpenAs)
        {
            foreach (var item in items)
            {
                if (!OpenFile(pwin, item, OpenAs))
                    return;
            }
        }

        public static bool OpenFile(IProgressParentWindow pwin, BaseItem item, bool openAs)
        {
            string expLoc;
            bool readonlyExtracted; // don't care about implications
            string tmpFile = ExtractAction(pwin, item, openAs, out readonlyExtracted, out expLoc);
            if (tmpFile == null)
                return false;
            return OpenAction(pwin, openAs, tmpFile, readonlyExtracted, expLoc);
        }

        /// <summary>
        /// Starts a program for tmpFile. Without OpenAs the shell is used with the first available
        /// verb of open, edit and print; if the file type offers openas, no verb is forced. The
        /// Open With dialog (rundll32 with OpenAs_RunDLL) is used when OpenAs is set, or when no
        /// verb was found and the file is neither a read-only copy nor an openas type.
        /// </summary>
        private static bool OpenAction(IProgressParentWindow pwin, bool OpenAs, string tmpFile, bool readonlyExtracted,
            string expLoc)
        {
            ProcessStartInfo procInfo = null;
            bool modifyCheck = false;
            if (!OpenAs)
            {
                procInfo = new ProcessStartInfo(tmpFile);
                procInfo.UseShellExecute = true;

                // try "open", then "edit", fianlly "print". "open" will not open exes. by default
                var actions = MelnoTec.DMS.ShellExecuteVerbs.GetVerbsForFile(tmpFile);

                if (actions.Contains("open"))
                    procInfo.Verb = "open";
                else if (actions.Contains("edit"))
                    procInfo.Verb = "edit";
                else if (actions.Contains("print"))
                    procInfo.Verb = "print";
                else
                    procInfo.Verb = null;

                // this is an office XML. nether open or edit can be forced by the application
                if (actions.Contains("openas"))
                {
                    modifyCheck = true;
                    procInfo.Verb = null;
                }
            }

            if (procInfo == null || (string.IsNullOrEmpty(procInfo.Verb) && !readonlyExtracted && !modifyCheck))
            {
                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "rundll32.exe");
                string arguments = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\SysWOW64\shell32.dll,OpenAs_RunDLL") + " " + tmpFile;
                procInfo = new ProcessStartInfo(fileName, arguments);
            }

            // A start failure shows an error and returns false; the temp file stays where it is.
            var proc = new Process();
            pwin.Progress.Status(-1, tr._("jobs.open_item_start_with"));
            try
            {
                proc.StartInfo = procInfo;
                proc.Start();
            }
            catch (Exception x)
            {
                Message.Error(pwin, 18, x, null,
                    tr._("jobs.open_item_app_error", expLoc, x.Unwrap().Message));
                return false;
            }

            pwin.Progress.Status(100, tr._("jobs.done"));
            return true;
        }

        /// <summary>
        /// Loads full info for all items first so their file names are known, then prints them one
        /// by one and stops at the first failure. An empty list returns false.
        /// </summary>
        public static bool PrintFiles(IProgressParentWindow pwin, List<BaseItem> items)
        {
            // all this just for the file name ! this needs to be done at ListView Level !
            if (items.Count > 0)
                FileView.Models.FileViewModel.UpdateToFullInfo(items[0].Connection, items);

            foreach (var item in items)
                if (!PrintFile(pwin, item))
                    return false;

            return items.Count > 0;
        }


        /// <summary>
        /// Writes the item to a fresh temp file and starts the shell print verb on it. The print
        /// verb is looked up for the planned path before anything is downloaded, so a type without
        /// one shows an error and downloads nothing.
        /// </summary>
        private static bool PrintFile(IProgressParentWindow pwin, BaseItem item)
        {
            var actionItem = item as IActionItem;
            if (actionItem == null || !actionItem.CanOpen)
                return false;

            string filenameExt = string.Empty; // own extension to avoid open dialog confused by double extension
            string extractAs = string.Empty; // selected actual filename
            string filenameOrig = string.Empty; // original extension with dot, or empty
            string filename = actionItem.FileName;
            string versionPostFix = string.Empty;
            if (actionItem.IsVersion)
                versionPostFix = "_" + actionItem.Version
                    .ToString(1, item.Connection.Configuration.DisplayedVersionFields).Replace("(", string.Empty);

            try
            {
                filenameExt = Path.GetExtension(filename);
                filenameOrig = Path.GetFileNameWithoutExtension(filename);
            }
            catch (Exception)
            {
                // If the file name cannot be split, tmpfile is used as base and the extension
                // stays empty.
                filenameOrig = "tmpfile";
            }

            // avoid conflicting file names in temp directory
            do
            {
                extractAs = string.Format("{0}{1}_tmpfile_{2:X4}{3}",
                    filenameOrig, versionPostFix, new Random().Next(0, 0xFFFF), filenameExt);
            } while (File.Exists(Path.GetTempPath() + extractAs));

            string fullname = Path.GetTempPath() + extractAs;
            ProcessStartInfo procInfo = null;
            procInfo = new ProcessStartInfo(fullname);
            procInfo.UseShellExecute = true;

            // try printing
            var actions = MelnoTec.DMS.ShellExecuteVerbs.GetVerbsForFile(fullname);
            if (!actions.Contains("print"))
            {
                Message.ErrorBox(pwin,
                    tr._("jobs.print_no_print_verb", filename));
                return false;
            }

            procInfo.Verb = "print";
            try
            {
                using (var fs = new FileStream(fullname, FileMode.Create))
                {
                    // recursion of ExtractToStream creates thread pool deadlock :(
                    item.Connection.ExtractToStream(pwin.Progress, item, fs);
                }
            }
            catch (DMSSessionLostException)
            {
                pwin.Progress.Status(100, tr._("jobs.done"));
                return false;
            }
            catch (IOException iox)
            {
                Logging.WriteException(iox);
                Message.ErrorBox(pwin,
                    tr._("jobs.open_file_write_temp_error", filename, iox.Unwrap().Message));
                return false;
            }
            catch (Exception x)
            {
                Message.Error(pwin, 19, x, null,
                    tr._("jobs.import_fs_entry_error", filename, x.Unwrap().Message));
                return false;
            }

            if (!Program.TempFiles.Contains(fullname))
                Program.TempFiles.Add(fullname);

            var proc = new Process();
            pwin.Progress.Status(-1, tr._("jobs.print_start_with_application"));
            try
            {
                proc.StartInfo = procInfo;
                proc.Start();
            }
            catch (Exception x)
            {
                Message.Error(pwin, 20, x, null,
                    tr._("jobs.print_app_error", filename, x.Unwrap().Message));
                return false;
            }

            pwin.Progress.Status(100, tr._("jobs.done"));
            return true;
        }


        /// <summary>
        /// Writes the item into a stream owned by the caller and reports errors through a message
        /// instead of throwing.
        /// </summary>
        public static void ExtractToStream(IProgressParentWindow pwin, BaseItem item, Stream stream)
        {
            try
            {
                item.Connection.ExtractToStream(pwin.Progress, item, stream);
                pwin.Progress.Status(100, tr._("jobs.done"));
            }
            catch (Exception x)
            {
                Message.Error(pwin, 94, x, null,
                    tr._("jobs.drag_out_error", item.Name, x.Unwrap().Message));
            }
        }

        /// <summary>
        /// Writes the item to a new temp file for mailing and returns the path, without the
        /// read-only question of ExtractAction. A lost session is rethrown so MailTo can stop;
        /// other errors show a message and return null. The file is not added to Program.TempFiles
        /// here, as MailTo deletes it itself.
        /// </summary>
        private static string ExtractMail(IParentWindow pwin, IProgressStatus status, BaseItem item)
        {
            var actionItem = item as IActionItem;
            if (actionItem == null || !actionItem.CanOpen)
                return null;

            string filenameExt = string.Empty;
            string extractAs = string.Empty;
            string filenameOrig = string.Empty;
            string filename = actionItem.FileName;
            string versionPostFix = string.Empty;
            if (actionItem.IsVersion)
                versionPostFix = "_" + actionItem.Version
                    .ToString(1, item.Connection.Configuration.DisplayedVersionFields).Replace("(", string.Empty);

            try
            {
                filenameExt = Path.GetExtension(filename);
                filenameOrig = Path.GetFileNameWithoutExtension(filename);
            }
            catch (Exception)
            {
                filenameOrig = "tmpfile";
            }

            // avoid conflicting file names in temp directory
            do
            {
                extractAs = string.Format("{0}{1}_tmpfile_{2:X4}{3}",
                    filenameOrig, versionPostFix, new Random().Next(0, 0xFFFF), filenameExt);
            } while (File.Exists(Path.GetTempPath() + extractAs));

            string fullname = Path.GetTempPath() + extractAs;
            try
            {
                using (var fs = new FileStream(fullname, FileMode.Create))
                {
                    item.Connection.ExtractToStream(status, item, fs);
                }
            }
            catch (DMSSessionLostException)
            {
                throw;
            }
            catch (IOException iox)
            {
                Logging.WriteException(iox);
                Message.ErrorBox(pwin,
                    tr._("jobs.open_file_write_temp_error", filename, iox.Unwrap().Message));
                return null;
            }
            catch (Exception x)
            {
                Message.Error(pwin, 21, x, null,
                    tr._("jobs.import_fs_entry_error", filename, x.Unwrap().Message));
                return null;
            }

            return fullname;
        }

        #region Mail methods

        /// <summary>
        /// Mails the items as attachments; if any item is not openable nothing happens. Each item
        /// is extracted into its own progress range, the mail client is invoked synchronously with
        /// all attachments, and then the temp files are deleted.
        /// </summary>
        public static void MailTo(IProgressParentWindow pwin, List<BaseItem> items)
        {
            foreach (var item in items)
                if (!(item is IActionItem) || !(item as IActionItem).CanOpen)
                    return;
            double i = 0;
            double count = items.Count;
            bool abort = false;
            List<KeyValuePair<string, BaseItem>> tempFilesPath = new List<KeyValuePair<string, BaseItem>>();
            foreach (var item in items)
            {
                using (var innerStatus = pwin.Progress.GetProgressRange(i * 100 / count,
                           (i + 1) * 100 / count, null))
                {
                    try
                    {
                        // A null path, with the error already shown, aborts before any mail is
                        // created; files extracted so far are still deleted below.
                        string tempFilePath = ExtractMail(pwin, innerStatus, item);
                        if (string.IsNullOrEmpty(tempFilePath))
                        {
                            abort = true;
                            break;
                        }

                        tempFilesPath.Add(new KeyValuePair<string, BaseItem>(tempFilePath, item));
                    }
                    catch (DMSSessionLostException)
                    {
                        innerStatus.Status(100, tr._("jobs.done"));
                        // A lost session returns right away.
                        return;
                    }
                    catch (Exception x)
                    {
                        MelnoTec.Common.Logging.WriteError(
                            tr._("jobs.open_file_write_temp_error"), x);
                        abort = true;
                        break;
                    }
                }

                ++i;
            }


            if (!abort)
            {
                Action uiFunc;
                MailTo mailto = new MailTo();
                foreach (var FilePath in tempFilesPath)
                {
                    string name = string.Empty;
                    string extension = string.Empty;
                    var item = FilePath.Value as IActionItem;
                    string filenameOrig = item.FileName;
                    string versionPostFix = string.Empty;
                    if (item.IsVersion)
                        versionPostFix = "_" + item.Version
                            .ToString(1, FilePath.Value.Connection.Configuration.DisplayedVersionFields).Replace("(",
                                string.Empty);

                    try
                    {
                        // split name and extension. avoid directory seperator in name
                        extension = Path.GetExtension(filenameOrig);
                        name = Path.GetFileNameWithoutExtension(filenameOrig);
                    }
                    catch (Exception)
                    {
                        name = "tmpfile";
                    }

                    // The attachment's display name is the item's file name with the version
                    // postfix inserted before the extension.
                    mailto.AddAttachment(FilePath.Key,
                        name + versionPostFix + extension);
                }

                pwin.Progress.Status(-1, tr._("jobs.mail_start_with_application"), true);
                uiFunc = delegate { MailTo(pwin, mailto, string.Empty, "\r\n", 22); };
                if (pwin.InvokeRequired)
                    pwin.Invoke(uiFunc);
                else
                    uiFunc();
            }

            // async operation is not allowed, as we delete the files afterwards


            foreach (KeyValuePair<string, BaseItem> FilePath in tempFilesPath)
                try
                {
                    // Files that cannot be deleted now are added to Program.TempFiles instead.
                    if (File.Exists(FilePath.Key))
                        File.Delete(FilePath.Key);
                }
                catch
                {
                    // WriteAccessRule can have discretionary rights denying write temporarily
                    // this exception might happen when autodeleted files are downloaded and "used".
                    // in this case, the user DOES HAVE READ permissions 
                    if (!Program.TempFiles.Contains(FilePath.Key))
                        Program.TempFiles.Add(FilePath.Key);
                }

            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Opens a new mail with the given text as body and an empty subject; empty text does
        /// nothing.
        /// </summary>
        public static void MailLinks(IProgressParentWindow pwin, string links)
        {
            if (string.IsNullOrEmpty(links))
                return;
            MailTo mailto = new MailTo();
            pwin.Progress.Status(-1, tr._("jobs.mail_start_with_application"), true);
            Action uiFunc = delegate { MailTo(pwin, mailto, string.Empty, links, 23); };
            if (pwin.InvokeRequired)
                pwin.Invoke(uiFunc);
            else
                uiFunc();
            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Writes an invitation HTML built from the inviteuser.cel template to a temp file,
        /// attaches it to a new mail with the invite subject and deletes the file afterwards. The
        /// recipient comes from the MailAddress attribute only if present; the template sees the
        /// display name (or the login name when that is empty), the login name and the connection.
        /// </summary>
        public static void InviteUser(IProgressParentWindow pwin, SystemConnection conn, UserManagementUser user)
        {
            if (user == null)
                return;
            MailTo mailto = new MailTo();

            if (user.EntityAttributes.TryGetValue("MailAddress", out string email))
                mailto.AddRecipient(email, MailRecipientType.To);

            var context = new EvaluationVars();
            context["InterpolatedRecipient"] = !string.IsNullOrEmpty(user.DisplayName)
                ? user.DisplayName
                : user.Name;
            context["InterpolatedUserName"] = user.Name;
            context["Connection"] = conn;
            string content =
                ExpressionProcessing.Process(TorroNix.Helper.GetContentOfResourceFile("inviteuser.cel", true),
                    context);

            // avoid conflicting file names in temp directory
            string tmpFileName;
            do
            {
                // Random four-hex-digit suffix, drawn again while a file of that name exists in
                // the temp folder.
                tmpFileName = RegistryKeys.TEMP_FILE_NAME_MAIL_ATTACHMENT_HTML_INVITE + string.Format("{0:X4}",
                    new Random().Next(0, 0xFFFF)) + ".html";
            } while (File.Exists(Path.GetTempPath() + tmpFileName));

            string path = Path.GetTempPath() + tmpFileName;
            using (var fileStream = new FileStream(path, FileMode.Create))
            using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8))
            {
                streamWriter.Write(content);
            }

            mailto.AddAttachment(path, null);

            pwin.Progress.Status(-1, tr._("jobs.mail_start_with_application"), true);


            Action uiFunc = () => MailTo(pwin, mailto, tr._("jobs.invite_user_mail_subject"), null, 23);
            if (pwin.InvokeRequired)
                pwin.Invoke(uiFunc);
            else
                uiFunc();

            // Invoke above runs the mail call synchronously, so the attachment is only deleted
            // after it returns.
            System.IO.File.Delete(path);
            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Sends the prepared mail and turns failures into messages: MAPI errors are shown with the
        /// given error number; other errors are unwrapped to the innermost COM exception and shown
        /// unless their HResult is in the ignore list.
        /// </summary>
        private static void MailTo(IProgressParentWindow pwin, MailTo mailto, string subject, string message, int errNo)
        {
            try
            {
                mailto.SendMail(subject, message, true);
            }
            catch (MAPIException mx)
            {
                MelnoTec.Common.Logging.WriteException(mx);
                Message.Error(pwin, errNo, mx, null,
                    tr._("jobs.mail_exception_encountered", mx.Unwrap().Message));
            }
            // we get <No Message> if there is no email client installed ?
            catch (Exception X)
            {
                Exception com = X;
                if (X.Is<COMException>())
                    while (com?.InnerException != null)
                        com = com.InnerException;
                Logging.WriteException(com);
                // ignore "No email client configured"
                string[] ignore = {"80040154"};
                // HResult formatted as eight lowercase hex digits to match the ignore list
                // entries.
                string errId = com.HResult.ToString("x8");
                if (!ignore.Contains(errId))
                {
                    string message2 = string.Empty;
                    string detail = com?.Message;
                    // if there is no error message, return custom message, otherwise message with exception detail 
                    if (string.IsNullOrWhiteSpace(detail))
                        message2 = tr._("jobs.mail_no_detail_error_encountered");
                    else
                        message2 = tr._("jobs.mail_exception_encountered", detail);

                    Message.ErrorBox(pwin, message2);
                }
            }
        }

        #endregion

        #region Metadata

        /// <summary>
        /// Recomputes default field values for each file from the folder settings, its name and the
        /// extension's metadata for its parent, and writes only files whose values changed. Nothing
        /// happens if any item is not a FileItem or the parent has no folder info.
        /// </summary>
        public static void UpdateMetadata(IProgressStatus progress, List<BaseItem> items, BaseItem parent,
            IFSExtension fsExtension = null)
        {
            if (items.Any(a => !(a is FileItem)))
                return;
            FolderInfo folderInfo = Helper.GetFolderInfo(parent);
            if (folderInfo == null)
                return;

            progress.Status(-1, string.Empty);
            for (int i = 0; i < items.Count; i++)
            {
                FileItem file = items[i] as FileItem;
                progress.Status(i * 100.0 / items.Count, file.Name);

                Dictionary<string, string> newMetadata =
                    DMSConnection.GetDefaultMetadata(folderInfo, file.Name,
                        fsExtension?.GetMetadata(file.Parent?.Id))?.ToDictionary(a => a.FieldId, a => a.Data);
                if (newMetadata != null)
                {
                    if (file.DataInfo == null)
                        file.UpdateInfo(false);
                    bool fileChanged = false;
                    // Existing fields take the new value when it differs; every matched field is
                    // removed from newMetadata, so what remains are fields the file lacks,
                    // appended below as new FieldData.
                    foreach (var field in file.DataInfo.FieldData)
                        if (newMetadata.ContainsKey(field.FieldId))
                        {
                            if (field.Data != newMetadata[field.FieldId])
                            {
                                field.Data = newMetadata[field.FieldId];
                                fileChanged = true;
                            }

                            newMetadata.Remove(field.FieldId);
                        }

                    if (newMetadata.Count > 0)
                    {
                        var fieldList = new List<FieldData>(file.DataInfo.FieldData);
                        foreach (var field in newMetadata)
                        {
                            fieldList.Add(new FieldData
                            {
                                Data = field.Value, FieldId = field.Key, FileId = file.Id, Version = null,
                                Flags = FieldDataFlags.None
                            });
                            fileChanged = true;
                        }

                        file.DataInfo.FieldData = fieldList.ToArray();
                    }

                    // The file is locked only for the write.
                    if (fileChanged)
                        using (file.Connection.AcquireLock(file.Id, false))
                        {
                            file.Connection.ModifyFile(file.DataInfo, FileSystemEditOptions.None);
                        }
                }
            }

            progress.Status(100, tr._("jobs.done"));
        }

        #endregion

        #region Datev methods

        /// <summary>
        /// Adds a ledger entry per file to the exporter from the file's field values; items that
        /// are not FileItem are skipped. The first failure throws an Exception naming the file, so
        /// the remaining items are not exported and the caller deals with it.
        /// </summary>
        public static void DoDatevExport(IProgressParentWindow pw, List<BaseItem> items, DatevExporter exporter)
        {
            foreach (var item in items)
            {
                // this should be the case here
                if (item is FileItem file)
                {
                    string error;
                    bool suc = true;
                    try
                    {
                        if (file.DataInfo == null)
                            file.UpdateInfo(false);
                        // ToDictionary throws if a field id appears twice, which also ends up in
                        // the exception below.
                        suc = exporter.AddLedger(file,
                            file.DataInfo.FieldData.ToDictionary(a => a.FieldId, a => a.Data),
                            out error);
                    }
                    catch (Exception x)
                    {
                        MelnoTec.Common.Logging.WriteException(x);
                        throw new Exception(tr._("datev.export_ledger_add_error", file.Name, x.Message));
                    }

                    if (!suc)
                        throw new Exception(tr._("datev.export_ledger_add_error", file.Name, error));
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns true unless the background job was cancelled.
        /// </summary>
        public static bool ChangeFolderConfig(IProgressParentWindow pwin, FolderInfo[] folderInfos,
            ChangeFolderConfigFlag flag, SystemConnection connection)
        {
            var cofbgProgress = new ChangeFolderConfigBgProgress(pwin, folderInfos, flag, connection);
            cofbgProgress.Run();
            return !cofbgProgress.Canceled;
        }

        /// <summary>
        /// Returns true unless the background job was cancelled.
        /// </summary>
        public static bool ChangeFolderMetadata(IProgressParentWindow pwin, FolderInfo[] folderInfos,
            SystemConnection connection)
        {
            var cmfbgProgress = new ChangeFolderMetadataBgProgress(pwin, folderInfos, connection);
            cmfbgProgress.Run();
            return !cmfbgProgress.Canceled;
        }

        /// <summary>
        /// Copies items on the server side through CopyBgDBProgress into newParent, adds the new
        /// ids to newItems when the job succeeds and refreshes the target and the first item's
        /// parent. The target's CreateVersionCreate setting is passed on to the job.
        /// </summary>
        public static void CopyItems(IProgressParentWindow pwin, BaseItem newParent,  List<BaseItem> copyItems, IList<string> newItems, FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            if (copyItems.Count == 0)
                return;

            pwin.Progress.Status(-1, tr._("jobs.copy_fs_entry_progress_status"));

            List<string> copyIds = new List<string>();
            foreach (var item in copyItems)
                copyIds.Add(item.Id);

            bool hasVersions = false;
            if ((newParent as IActionItem)?.CreateVersionCreate ?? false)
                hasVersions = true;

            using (newParent.Connection.RequestDelayedUpdates())
            {
                CopyBgDBProgress copyBgDBProgress =
                    new CopyBgDBProgress(pwin, newParent, copyItems[0].Connection, copyItems, opt, hasVersions);

                if (copyBgDBProgress.Run())
                {
                    foreach (var item in copyBgDBProgress.NewItems)
                        newItems.Add(item);
                }

                var parent = copyItems[0].Parent;
                newParent.Connection.UpdateCache(newParent.Id);
                newParent.Connection.UpdateItems(newParent.Id);
                if (parent != null)
                {
                    newParent.Connection.UpdateCache(parent.Id);
                    newParent.Connection.UpdateItems(parent.Id);
                }
            }

            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        /// <summary>
        /// Imports a data stream with its password into parent; the parent is refreshed whether the
        /// import succeeded or not, and the return value tells which.
        /// </summary>
        public static bool ImportDMSX(IProgressParentWindow pwin, BaseItem parent, Stream data, string password)
        {
            bool success = false;
            pwin.Progress.Status(-1, tr._("progress.DMSX_import"));

            var backup = new ImportBgProgress(pwin, parent, data, password);
            if (backup.Run())
            {
                pwin.Progress.Status(100, tr._("jobs.done"));
                success = true;
            }
            else
            {
                pwin.Progress.Status(100, tr._("progress.DMSX_import_failed"));
            }

            parent.Connection.UpdateCache(parent.Id);
            parent.Connection.UpdateItems(parent.Id);

            return success;
        }

        #region Ocr and Index

        /// <summary>
        /// OCRs the file items in the list. Files not on their last version, unless noVersion is
        /// set, first need a decision: make a version through DoVersionArchiveOCR or OCR the
        /// current state anyway. Errors per file can be shown with an option to ignore later ones;
        /// silent hides both the error and the summary dialogs.
        /// </summary>
        public static void OcrFiles(IProgressParentWindow pwin,
            List<BaseItem> items,
            bool silent = false,
            bool noVersion = false)
        {
            bool ignorewarning = false;
            int OcrCount = 0;
            List<FileItem> SelectedNotLastVersion = new List<FileItem>();
            List<FileItem> SelectedLastVersion = new List<FileItem>();
            for (var i = 0; i < items.Count; i++)
            {
                // Proxy items are resolved to their FileItem; anything else is skipped.
                var item = ProxyItem.As<FileItem>(items[i]);
                if (item != null)
                {
                    if (!item.HasInfo)
                        item.UpdateInfo(false);
                    if (item.OnLastVersion || noVersion)
                        SelectedLastVersion.Add(item);
                    else
                        SelectedNotLastVersion.Add(item);
                }
            }

            if (SelectedNotLastVersion.Count > 0)
            {
                var result = SimpleTaskResult.Cancel;
                Action versionFunc = () =>
                {
                    var window = new SimpleTaskDialogModel(tr._("jobs.dialog_ocr_version_conflict"));
                    window.CheckBoxVisible = false;
                    window.AddControl(new SimpleTaskLabel
                    {
                        Text = tr._("jobs.dialog_ocr_version_conflict_content"),
                        Description = tr._("jobs.dialog_ocr_version_conflict_detail")
                    });
                    if (SelectedNotLastVersion.Count == 1)
                    {
                        var file = SelectedNotLastVersion.First();
                        window.AddControl(new SimpleTaskInfoButton
                        {
                            Text = tr._("jobs.dialog_ocr_versioning"),
                            Description = tr._("jobs.dialog_ocr_versioning_single_detail"),
                            Infos = Helper.GenButtonInfos(file, null),
                            Result = SimpleTaskResult.CreateVersion
                        });
                        window.AddControl(new SimpleTaskInfoButton
                        {
                            Text = tr._("jobs.dialog_ocr_skip"),
                            Description = tr._("jobs.dialog_ocr_skip_detail"),
                            Infos = Helper.GenButtonInfos(file, null),
                            Result = SimpleTaskResult.Overwrite
                        });
                    }
                    else
                    {
                        window.AddControl(new SimpleTaskButton
                        {
                            Text = tr._("jobs.dialog_ocr_versioning"),
                            Description = tr._("jobs.dialog_ocr_versioning_detail"),
                            Result = SimpleTaskResult.CreateVersion
                        });
                        window.AddControl(new SimpleTaskButton
                        {
                            Text = tr._("jobs.dialog_ocr_skip"),
                            Description = tr._("jobs.dialog_ocr_skip_detail"),
                            Result = SimpleTaskResult.Overwrite
                        });
                    }

                    var dlg = new SimpleTaskDialog { DataContext = window };
                    pwin.HostDialog(dlg);
                    result = window.Result;
                };
                if (pwin.InvokeRequired)
                    pwin.Invoke(versionFunc);
                else
                    versionFunc();

                if (result == SimpleTaskResult.Cancel)
                    return;
                if (result == SimpleTaskResult.Overwrite)
                {
                    // Overwrite means OCR without a new version, so those files join the ready
                    // list.
                    SelectedLastVersion.AddRange(SelectedNotLastVersion);
                    SelectedNotLastVersion.Clear();
                }
            }

            if (SelectedNotLastVersion.Count > 0)
            {
                string[] validItems =
                    SelectedNotLastVersion.Select(a => a.Id).ToArray();
                // All files are versioned with the parent of the first one; the flags include no
                // DoOcr, so this call does not OCR on its own. A failed or cancelled version step
                // ends OcrFiles.
                if (!DoVersionArchiveOCR(pwin,
                        SelectedNotLastVersion.First().Parent,
                        validItems,
                        UploadFlags.CreateVersion | UploadFlags.WaitForDialog))
                    return;
                SelectedLastVersion.AddRange(SelectedNotLastVersion);
                SelectedNotLastVersion.Clear();
            }

            int j = 0;
            // Progress is reported before each file as its share of the total, e.g. with 3 files
            // 33.3, 66.7 and 100.
            while (j < SelectedLastVersion.Count)
            {
                string errorDlgString = null;
                {
                    // update statusbar
                    pwin.Progress.Status((j + 1) * 100.0 / SelectedLastVersion.Count,
                        tr._("jobs.ocr_file_start_progress",
                            SelectedLastVersion[j].Name));

                    try
                    {
                        SelectedLastVersion[j].Connection.OcrFile(SelectedLastVersion[j]);
                        OcrCount++;
                    }
                    catch (DMSSessionLostException)
                    {
                        pwin.Progress.Status(100, tr._("jobs.done"));
                        return;
                    }
                    catch (DMSException dmsEx) when (dmsEx.Type == RequestResultType.OcrNotPossible)
                    {
                        Logging.WriteException(dmsEx);
                        // OcrNotPossible with a negative code is shown as too old a file version,
                        // otherwise as an unsupported file.
                        if (dmsEx.Code < 0)
                            errorDlgString = tr._("jobs.ocr_file_failed_too_old_fileversion");
                        else
                            errorDlgString = tr._("jobs.ocr_file_failed_unsupported_file");
                    }
                    catch (Exception x)
                    {
                        Logging.WriteException(x);
                        errorDlgString = tr._("jobs.ocr_file_failed", x.Message);
                    }

                    // The error dialog appears unless silent is set or the user chose earlier to
                    // ignore further errors; Cancel stops the remaining files.
                    if (!string.IsNullOrEmpty(errorDlgString) && !ignorewarning && !silent)
                    {
                        var errorResult = SimpleTaskResult.Cancel;
                        Action errorFunc = () =>
                        {
                            var window = new SimpleTaskDialogModel(tr._("jobs.dialog_ocr_version_conflict"));

                            window.AddControl(new SimpleTaskLabel
                            {
                                Text = tr._("jobs.ocr_single_file_failed_ignore"),
                                Description = errorDlgString
                            });

                            window.AddControl(new SimpleTaskInfoButton
                            {
                                Text = tr._("jobs.ocr_single_file_failed_ignore_open"),
                                Description = tr._("jobs.ocr_single_file_failed_ignore_olink_description"),
                                Infos = Helper.GenButtonInfos(SelectedLastVersion[j], null),
                                Result = SimpleTaskResult.Skip
                            });
                            // Show the "ignore" checkbox only if there are any
                            // other items in the list to ignore the error for.
                            if (j + 1 < SelectedLastVersion.Count)
                            {
                                window.CheckBoxText = tr._("jobs.ocr_many_files_cancel_warning");
                                window.CheckBoxVisible = true;
                            }
                            else
                            {
                                window.CheckBoxVisible = false;
                            }

                            var dlg = new SimpleTaskDialog { DataContext = window };
                            pwin.HostDialog(dlg);
                            errorResult = window.Result;
                            ignorewarning = window.CheckBoxChecked;
                        };
                        if (pwin.InvokeRequired)
                            pwin.Invoke(errorFunc);
                        else
                            errorFunc();

                        if (errorResult == SimpleTaskResult.Cancel)
                            return;
                    }
                }
                j++;
            }

            string message = "jobs.ocr_file_done";

            // Summary of OCRed files unless silent or dismissed for good through its checkbox,
            // which stores the message key as ignored.
            if (OcrCount > 0 && !silent && !Helper.IsWarningIgnored(message))
            {
                Action uiJob = delegate
                {
                    SimpleTaskDialogModel window =
                        new SimpleTaskDialogModel(tr._("jobs.dialog_ocr_version_conflict"));
                    window.ButtonText = tr._("jobs.ocr_many_dialog_ok");
                    window.CheckBoxText = tr._("jobs.ocr_many_dialog_ignore_warning");
                    window.CheckBoxVisible = true;
                    window.AddControl(new SimpleTaskLabel
                    {
                        Text = tr.P_("jobs.ocr_many_dialog_sub_text", string.Empty, OcrCount),
                        Description = tr.P_("jobs.ocr_many_dialog_sub_desc", string.Empty, OcrCount)
                    });

                    var dlg = new SimpleTaskDialog { DataContext = window };
                    pwin.HostDialog(dlg);
                    if (window.CheckBoxChecked)
                        Helper.AddWarningToIgnore(message);
                };

                if (pwin.InvokeRequired)
                    pwin.Invoke(uiJob);
                else
                    uiJob();
            }
        }

        #endregion

        #region LinkItems methods

        /// <summary>
        /// Creates a link in parent for each item, named from the link prefix text and the item
        /// name, adds the link ids to newItems and refreshes parent. The first error shows a
        /// message and stops further links.
        /// </summary>
        public static void LinkItems(IProgressParentWindow pwin, BaseItem parent, List<BaseItem> linkItems,
            IList<string> newItems)
        {
            if (linkItems.Count == 0)
                return;
            pwin.Progress.Status(-1, tr._("jobs.link_fs_entry_progress_status"));

            List<string> newParentChildrenNames = ChildItemsExtensions.GetItemsNonCached(parent.Connection, parent,
                    new[]
                    {
                        typeof(FileItem),
                        typeof(FolderItem),
                        typeof(FileLinkItem),
                        typeof(FolderLinkItem)
                    },
                    true)
                .Select(a => a.Name).ToList();

            foreach (var item in linkItems)
            {
                try
                {
                    string target = tr._("jobs.link_fs_entry_link_name_prefix", item.Name);
                    // The link name gets a number only if it already exists; each chosen name is
                    // added to the list, so two links with the same name in one batch do not clash.
                    if (newParentChildrenNames.Contains(target))
                        target = GenNewName(target, false, newParentChildrenNames);
                    newParentChildrenNames.Add(target);
                    newItems.Add(item.Connection.CreateLink(parent.Id, item.Id, target));
                }
                catch (Exception x)
                {
                    x.GetType().ToString();
                    Message.ErrorBox(pwin,
                        tr._("jobs.link_fs_entry_error", x.Unwrap().Message));
                    break;
                }
            }

            parent.Connection.UpdateCache(parent.Id);
            parent.Connection.UpdateItems(parent.Id);

            pwin.Progress.Status(100, tr._("jobs.done"));
        }

        #endregion
    }
}
