/*
 * Handles drag and drop of document-management items, both out of the client views and into them.
 * StartDrag stores the dragged items, a fresh GUID and the source view in static fields. It then
 * builds a VirtualFileDataObject that carries that GUID under a per-process format, plus either
 * on-demand file contents or temporary file paths, and runs the drag. While the pointer moves,
 * DragOver reads the same static fields to tell an internal drag from an external one and returns
 * the feedback state and allowed effect. DragDrop repeats that recognition and starts copy, move,
 * link, content-update or upload jobs, while DragEnter and DragLeave toggle the flag that decides
 * whether the deferred temporary download runs. Two adapters put WinForms and WPF drag events
 * behind IDragEventArgs, so the same logic serves both.
 */
using MelnoTec.Common.GUI;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Progress;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Com = System.Runtime.InteropServices.ComTypes;

namespace TorroNix
{
    /// <summary>
    /// All drag state is static, so only one drag started here is tracked at a time; each new
    /// StartDrag overwrites the items, GUID and source view that DragOver and DragDrop read.
    /// </summary>
    internal class FileSystemDragDrop
    {
        #region private stuff

        /// <summary>
        /// Upper bound, in bytes, on the summed IActionItem sizes of a drag whose contents are
        /// delivered through CopyToStream; a larger or unknown total falls back to pipe streams
        /// handed out via GetIStream.
        /// </summary>
        private const long MAX_MEMMODE_SIZE = 67108864; // 64M
        /// <summary>
        /// Format name for internal drags and name of the temp subfolder. It embeds the current
        /// process id, so another running instance registers a different format and its drags are
        /// seen as external here.
        /// </summary>
        private static string m_nodeId = string.Format(CultureInfo.InvariantCulture, "CKD_{0}", Process.GetCurrentProcess().Id);
        /// <summary>
        /// Identifies the drag started last by StartDrag. Receivers compare the 16 bytes found
        /// under m_nodeId with it, so marker data left over from an earlier drag stops matching
        /// once a new GUID is issued.
        /// </summary>
        private static Guid m_dndGuid = Guid.NewGuid();
        /// <summary>
        /// View that started the current drag; DragDrop compares it with the target view to decide
        /// whether the folder copy or move confirmation applies.
        /// </summary>
        private static object m_dndFrom = null;
        /// <summary>
        /// Items of the current drag, read by DragOver and DragDrop; null until the first drag and
        /// kept after a drag ends.
        /// </summary>
        private static SystemItems.BaseItem[] m_dndNodes = null;
        /// <summary>
        /// True when the pointer last left a view (DragLeave) rather than entering or moving over
        /// one; the deferred temporary download in StartDrag only runs while it is true.
        /// </summary>
        private static bool m_dndToExternal = false;

        #endregion

        #region public main functions

        /// <summary>
        /// Starts a drag of toDrop from dndView and returns once the drag call has come back.
        /// onBegin and onEnd run from the data object's start and finish callbacks, notMove leaves
        /// out the internal marker, and additionalData adds extra formats. The method returns
        /// without dragging when the list is empty, holds a virtual folder or server item, or when
        /// notMove is set for items that are not all file-like.
        /// </summary>
        public static void StartDrag(IFileSystemDragDropView dndView, SystemItems.BaseItem parent, List<SystemItems.BaseItem> toDrop,
            Action onBegin, Action onEnd, bool notMove = false, Dictionary<string, byte[]> additionalData = null)
        {
            #region check settings

            // Null or empty input ends here before any static field is written, so the previous
            // drag's state stays as it was.
            if (toDrop == null || toDrop.Count == 0)
                return;
            // Stays true only if every item is a file, file link, version, search result or
            // attachment. Such drags offer virtual file contents; any other item, for example a
            // folder, switches to the temporary-folder path below.
            bool bFullyAsync = true;
            List<SystemItems.BaseItem> dndToDrop = new List<SystemItems.BaseItem>();
            foreach (SystemItems.BaseItem item in toDrop)
            {
                // A single virtual folder or server item anywhere in the selection cancels the
                // whole drag, not just that item.
                if (item is SystemItems.VirtualFolderItem)
                    return;
                if (item is SystemItems.ServerItem)
                    return;
                if (!SystemItems.FileLinkItem.IsFileItem(item) && !(item is SystemItems.VersionItem) &&
                    !(item is FileView.Models.SearchGridItem) && !(item is SystemItems.FileAttachmentItemBase))       // si.att
                    bFullyAsync = false;
                dndToDrop.Add(item);
            }
            // The static fields are written only after the per-item checks, so a rejected
            // selection never replaces the state of the previous drag.
            m_dndNodes = dndToDrop.ToArray();
            m_dndGuid = Guid.NewGuid();
            m_dndFrom = dndView;
            // Reset for each new drag, so a leave recorded during an earlier drag cannot trigger
            // the deferred download of this one.
            m_dndToExternal = false;

            // Pipe streams handed out through GetIStream are collected here so they can be closed
            // when the drag finishes; every access to the list is made under a lock on it.
            List<Stream> vOpenedStreams = new List<Stream>();
            // Set by the start callback. If the drag never reached that callback, the streams are
            // closed after DoDragDrop returns instead of in the finish callback.
            bool vIsClosed = false;

            #endregion
            // The first delegate runs when the data object starts the drag and the second when it
            // finishes; the second closes every collected pipe stream before calling onEnd.
            VirtualFileDataObject vDataObject = new VirtualFileDataObject(
                delegate (VirtualFileDataObject dataObject)
                {
                    //DataObject started dragdrop
                    vIsClosed = true;
                    onBegin?.Invoke();
                },
                delegate (VirtualFileDataObject dataObject)
                {
                    //DataObject finished dragdrop
                    lock (vOpenedStreams)
                    {
                        foreach (Stream stream in vOpenedStreams)
                            stream.Close();
                    }
                    onEnd?.Invoke();
                }
            );
            // Asynchronous mode is enabled only when all items are file-like, because only those
            // get on-demand content delegates below.
            vDataObject.IsAsynchronous = bFullyAsync;

            Action tempCleanUpAction = null;
            string tempPath = null;

            // Dragging out of a virtual folder never offers a move, so its items are handled as if
            // notMove had been passed.
            notMove |= (parent is SystemItems.VirtualFolderItem);

            // Non-file items are exported only through the temporary-folder path, which is set up
            // as a move; when no move is allowed there, the method returns without starting a
            // drag.
            if (notMove && !bFullyAsync)
                return;

            // The 16 GUID bytes under the per-process format are what DragOver and DragDrop look
            // for. Without them a drop onto the application's own views is handled as an external
            // drag that can only receive file contents.
            if (!notMove)
                vDataObject.SetData((short)DataFormats.GetDataFormat(m_nodeId).Id, m_dndGuid.ToByteArray());

            if (additionalData != null && additionalData.Any())
            {
                // Each extra format is registered under its key name; an entry with a blank key or
                // a value over 1024 bytes is skipped without notice.
                foreach (KeyValuePair<string, byte[]> additionalPair in
                    additionalData.Where(e => !string.IsNullOrWhiteSpace(e.Key) && e.Value.Length <= 1024)) // limit the data to a reasonable amount
                {
                    vDataObject.SetData((short)DataFormats.GetDataFormat(additionalPair.Key).Id, additionalPair.Value);
                }
            }

            //prepare data for virtual file (/async) & for temporarily file copy (/sync)
            if (bFullyAsync)
            {
                // One descriptor per dragged item, in m_dndNodes order; a receiver requests
                // contents by this index.
                VirtualFileDataObject.FileDescriptor[] vFileDescr =
                    new VirtualFileDataObject.FileDescriptor[m_dndNodes.Length];
                // Memory mode needs a known, non-negative size for every item and a total within
                // MAX_MEMMODE_SIZE. Example: sizes of 10, 20 and 40 MiB sum to 70 MiB, which is
                // above the limit, so all items use pipe streams. A single item that is not an
                // IActionItem, or has size -1, has the same effect whatever the total.
                bool useMemStreams = true;
                long totalSize = 0;
                for(int i = 0; i < m_dndNodes.Length; i++)
                {
                    SystemItems.IActionItem actItem = m_dndNodes[i] as SystemItems.IActionItem;
                    if(actItem == null)
                    {
                        useMemStreams = false;
                        break;
                    }
                    if (actItem.Size < 0)
                    {
                        useMemStreams = false;
                        break;
                    }
                    totalSize += actItem.Size;
                }

                if (totalSize > MAX_MEMMODE_SIZE)
                    useMemStreams = false;

                // Builds a descriptor and a content delegate for each item; the delegates run
                // later, when a receiver asks for a file while the drag is in progress.
                for (int i = 0; i < m_dndNodes.Length; i++)
                {
                    // Declared inside the loop, so each delegate captures its own item rather than
                    // the last one.
                    SystemItems.BaseItem node = m_dndNodes[i];

                    // Name, UTC change time and length come from GetItemProperties; readAllowed is
                    // not used on this path.
                    GetItemProperties(node, out string filename, out DateTime? changeTime, out long? fileLen, out bool readAllowed);
                    vFileDescr[i] = new VirtualFileDataObject.FileDescriptor { Name = filename, Length = fileLen, ChangeTimeUtc = changeTime };

                    // Window and progress are looked up for each item while the descriptors are
                    // built, not when the delegate runs.
                    IParentWindow wnd = dndView.Window;
                    IExtProgressStatus progress = Helper.GetProgress(wnd);
                    if (useMemStreams)
                    {
                        // Writes directly into the stream the receiver supplies and blocks the
                        // calling thread until the background extraction has finished. An
                        // extraction failure is stored in the task and rethrown by Wait wrapped in
                        // an AggregateException, so the delegate fails instead of returning
                        // normally.
                        vFileDescr[i].CopyToStream = (outStream) =>
                        {
                            System.Threading.Tasks.TaskCompletionSource<bool> extractionDone = new System.Threading.Tasks.TaskCompletionSource<bool>();
                            Action<IProgressParentWindow> vSpecificExtractionJob = (parentWindow) =>
                            {
                                try
                                {
                                    node.Connection.ExtractToStream(parentWindow.Progress, node, outStream, false);
                                    // Status 100 is reported before the result is set, so it comes
                                    // before the waiting thread resumes.
                                    parentWindow.Progress.Status(100, tr._("Fertig"));
                                    extractionDone.SetResult(true);
                                }
                                catch (Exception exc)
                                {
                                    extractionDone.SetException(exc);
                                }
                            };
                            // The job is started without waiting for it; the TaskCompletionSource
                            // turns the call into a blocking one.
                            ProgressWrapper.RunBackgroundJob(progress, wnd, vSpecificExtractionJob, smallInbetweenView: true);
                            extractionDone.Task.Wait();
                        };
                    }
                    else
                    {
                        // For large or unsized drags, the receiver gets a pipe that a background
                        // job fills while the receiver reads; the stream is returned as soon as
                        // the job has been started.
                        vFileDescr[i].GetIStream = delegate ()
                        {
                            // Example: a known length of 5,000,000 bytes is below 16 MiB, so the
                            // pipe is created with that value. A length of 0, an unknown length,
                            // or 16 MiB and above uses the parameterless constructor. The upper
                            // bound also keeps the cast to int from overflowing.
                            long fileLength = fileLen ?? 0;
                            const long maxSize = 16L*1024*1024; // 16M
                            PipeStream strFileContent = (fileLength > 0 && fileLength < maxSize)
                                ? new PipeStream((int)fileLength)
                                : new PipeStream();

                            Action<IProgressParentWindow> biggerExtractJob = delegate (IProgressParentWindow parentWindow)
                            {
                                BgJobs.ExtractToStream(parentWindow, node, strFileContent);
                            };
                            ProgressWrapper.RunBackgroundJob(progress, wnd, biggerExtractJob, smallInbetweenView: true);

                            // Registered so that the finish callback, or the code after
                            // DoDragDrop, closes the pipe.
                            lock (vOpenedStreams)
                            {
                                vOpenedStreams.Add(strFileContent);
                            }
                            // The pipe is wrapped together with the expected length, which is 0
                            // when unknown.
                            return new MelnoTec.Common.StreamWrapper(strFileContent, fileLen ?? 0);
                        };
                    }
                }

                // The descriptors for all items are set in one call; the FileNameW entry and the
                // Copy preference follow.
                vDataObject.SetData(vFileDescr);
                vDataObject.SetData((short)System.Windows.Forms.DataFormats.GetFormat("FileNameW").Id, new byte[] { }); // recommended to export at least one blank character, to define the operation mode of the source
                // Virtual contents are offered with Copy as the preferred effect, whereas the
                // temporary-folder path below prefers Move.
                vDataObject.PreferredDropEffect = System.Windows.Forms.DragDropEffects.Copy;
            }
            else
            {
                //We need a copy to the drag path for process sharing memory functions like mail or msofficefunctions
                tempPath = Path.Combine(Path.GetTempPath(), m_nodeId);
                try
                {
                    // A failure to create the folder is ignored, and the drag still starts with
                    // the paths listed.
                    Directory.CreateDirectory(tempPath);
                }
                catch
                {
                }
                // Only items the user may read get a path. The paths point into the temp folder,
                // and nothing is written to them at this point.
                List<string> paths = new List<string>();
                for (int i = 0; i < m_dndNodes.Length; i++)
                {
                    // For folders, readAllowed reflects the ChangeName credential, as set in
                    // GetItemProperties.
                    GetItemProperties(m_dndNodes[i], out string filename, out _, out _, out bool readAllowed);
                    if (readAllowed)
                        paths.Add(Path.Combine(tempPath, filename));
                }
                // If no item is readable, no FileDrop data is set, but the drag still runs with
                // the internal marker and any additional data.
                if (paths.Count > 0)
                {
                    vDataObject.SetData_FileDrop(paths.ToArray());
                }
                // Move is the preferred effect here, in line with the deferred download that fills
                // the temp folder for the receiver.
                vDataObject.PreferredDropEffect = System.Windows.Forms.DragDropEffects.Move;
                // The local function is passed to DoDragDrop as its third argument; it does
                // nothing unless the pointer has left the views.
                tempCleanUpAction = DownloadTheTreesToTemporary;
            }
            try
            {
                // DnDActive is cleared in the finally block, so an exception in DoDragDrop cannot
                // leave it set.
                Helper.DnDActive = true;
                // All four effects are allowed to the target; the preferred effect set above only
                // guides the receiver's choice.
                VirtualFileDataObject.DoDragDrop(vDataObject, System.Windows.Forms.DragDropEffects.Copy | System.Windows.Forms.DragDropEffects.Move | System.Windows.Forms.DragDropEffects.Link | System.Windows.Forms.DragDropEffects.Scroll, tempCleanUpAction);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                // The error is logged and shown with the unwrapped message, and the cleanup below
                // still runs.
                Message.ErrorBox(dndView.Window, tr._("Fehler bei Drag&Drop: {0}", ex.Unwrap().Message));
            }
            finally
            {
                Helper.DnDActive = false;
            }

            try
            {
                // Removes the temp folder if tempPath is still set, including anything the
                // deferred download wrote there. After a cancelled download tempPath is already
                // null, and any deletion error is ignored.
                if (!string.IsNullOrEmpty(tempPath))
                    Directory.Delete(tempPath, true);
            }
            catch
            {
            }
            // Runs only when the start callback never ran; otherwise the finish callback has
            // already closed the streams.
            if (!vIsClosed)
                lock (vOpenedStreams)
                {
                    foreach (Stream stream in vOpenedStreams)
                        stream.Close();
                }

            #region delayed file copy to achieve real move operation

            // Captures tempPath, dndToDrop and dndView from StartDrag. Because the variable is
            // shared, setting tempPath to null here also turns the delete after DoDragDrop into a
            // no-op.
            void DownloadTheTreesToTemporary()
            {
                // A drag that stayed over the application's own views downloads nothing.
                if (!m_dndToExternal)
                    return;

                // DownloadFileTrees returns true only when the user cancelled: then the folder is
                // deleted and tempPath cleared, and the outer delete has nothing left to do. After
                // a finished download the files stay for the receiver to take over.
                if (ProgressWrapper.RunJob(dndView.Window, tr._("Nach Windows kopieren..."), pw => BgJobs.DownloadFileTrees(pw, dndToDrop, tempPath)))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(tempPath))
                            Directory.Delete(tempPath, true);
                        tempPath = null;
                    }
                    catch
                    {
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Maps an item to the name, UTC change time, length and read permission used when
        /// exporting it by drag. Versions, search results and attachments are always readable;
        /// files need the Read credential, folders the ChangeName credential, and any other item
        /// counts as not readable. Length and time stay null when the item kind does not supply
        /// them.
        /// </summary>
        internal static void GetItemProperties(SystemItems.BaseItem item, out string filename, out DateTime? changeTime, out long? fileLength, out bool readAllowed)
        {
            changeTime = null;
            fileLength = null;
            // The branches are tested in this order and the first match decides, so a version
            // takes its version-qualified file name.
            if (item is SystemItems.VersionItem)
            {
                SystemItems.VersionItem si = (SystemItems.VersionItem)item;
                filename = si.FileNameWithVersion;
                fileLength = si.Size;
                changeTime = si.Date;
                readAllowed = true;
            }
            else if (SystemItems.FileLinkItem.IsFileItem(item))
            {
                SystemItems.FileItem si = SystemItems.FileLinkItem.AsFileItem(item);
                filename = si.Name;
                readAllowed = si.Credentials.Contains(Credential.Read);
                // Without DataInfo a file has neither length nor change time. A change time is
                // taken only when reading is allowed, preferring Modified and falling back to
                // Created.
                if (si.DataInfo != null)
                {
                    fileLength = si.DataInfo.Size;
                    if (readAllowed)
                        changeTime = si.DataInfo.Modified != null ? si.DataInfo.Modified : si.DataInfo.Created;
                }
            }
            else if (item is FileView.Models.SearchGridItem)
            {
                FileView.Models.SearchGridItem si = item as FileView.Models.SearchGridItem;
                filename = si.FileName;
                fileLength = si.Size;
                changeTime = si.ModifiedOn != null ? si.ModifiedOn : si.CreatedOn;
                readAllowed = true;
            }
            else if (item is SystemItems.FileAttachmentItemBase) // si.att
            {
                SystemItems.FileAttachmentItemBase si = item as SystemItems.FileAttachmentItemBase;
                filename = si.FileName;
                fileLength = si.Size;
                changeTime = si.Modified;
                readAllowed = true;
            }
            else if (item is SystemItems.FolderItem)
            {
                filename = item.Name;
                // A folder counts as readable for export only if the user may rename it.
                readAllowed = (item as SystemItems.FolderItem).Credentials.Contains(Credential.ChangeName);
            }
            else
            {
                filename = item.Name;
                readAllowed = false;
            }
            // A default DateTime counts as no time. Any remaining value is converted with
            // ToUniversalTime, which treats a value of Unspecified kind as local time.
            if (changeTime != null && changeTime.Value == new DateTime())
                changeTime = null;
            if (changeTime != null)
                changeTime = changeTime.Value.ToUniversalTime();
        }

        /// <summary>
        /// Performs the drop that DragOver approved and returns true when a job was started. It
        /// handles three kinds of data, checked in this order: this process's internal marker, a
        /// FileDrop path list, and file-group descriptors with contents. False means nothing was
        /// done, for example no parent, a virtual folder target, a foreign or stale marker, a
        /// cancelled dialog, a disallowed external add or an unrecognised format.
        /// </summary>
        internal static bool DragDrop(IFileSystemView view, IFileSystemDragDropView dndView, IDragEventArgs args, SystemItems.BaseItem parentNode, SystemItems.BaseItem dropNode, bool canAddExternal,
            bool warnSameSourceCopyMove, IFSExtension extension = null)
        {
            if (parentNode == null)
                return false;

            if (parentNode is SystemItems.VirtualFolderItem)
                return false;

            // The internal branch is taken whenever the marker format is present; if it does not
            // carry the current GUID, the method returns false rather than trying the external
            // formats.
            if (args.GetDataPresent(m_nodeId))
            {
                MemoryStream vStrm = args.GetData(m_nodeId) as MemoryStream;
                // The marker must be exactly the 16 bytes produced by Guid.ToByteArray; anything
                // else is rejected.
                if (vStrm == null || vStrm.Length != 16)
                    return false;

                byte[] vBts = new byte[16];
                vStrm.Read(vBts, 0, 16);

                if (vStrm == null || m_dndGuid != new Guid(vBts))
                    return false;
                if (m_dndNodes == null || m_dndNodes.Length == 0)
                    return false;

                // Items are split into three lists according to the effect the drop carries;
                // versions always go to the copy list.
                List<SystemItems.BaseItem> vMove = new List<SystemItems.BaseItem>();
                List<SystemItems.BaseItem> vLink = new List<SystemItems.BaseItem>();
                List<SystemItems.BaseItem> vCopy = new List<SystemItems.BaseItem>();

                #region ask user for update

                // Dropping one file or version onto another file with the same extension, with
                // neither Ctrl nor Alt held, replaces that file's content instead of adding a
                // copy. An item dropped onto its own file (same FileId) falls through to copy or
                // move.
                if (m_dndNodes.Length == 1)
                {
                    if (m_dndNodes[0] is SystemItems.FileItem || m_dndNodes[0] is SystemItems.VersionItem)
                    {
                        // Without a drop node, the update check is skipped.
                        if (dropNode != null && ((args.KeyStates & (DragDropKeyStates.ControlKey | DragDropKeyStates.AltKey)) == 0))
                        {
                            SystemItems.FileItem fileItem = SystemItems.FileLinkItem.AsFileItem(dropNode);
                            SystemItems.IActionItem fileOrVersionItem = m_dndNodes[0] as SystemItems.IActionItem;
                            // Example: dragging report.docx onto a file named summary.DOCX
                            // matches, because the extension comparison ignores case; onto
                            // summary.pdf it does not, and the drop continues as a copy or move
                            // into parentNode.
                            if (fileItem != null && Path.GetExtension(fileOrVersionItem.FileName).Equals(Path.GetExtension(fileItem.Name), StringComparison.CurrentCultureIgnoreCase) && fileItem.Id != fileOrVersionItem.FileId)
                            {
                                // A target that cannot be edited aborts the whole drop instead of
                                // falling back to a copy.
                                if (fileItem.CanEdit)
                                {
                                    string warningId = "quickUpdateFile";
                                    bool asNew = false;
                                    // The confirmation appears only when the target is not on its
                                    // latest version and the user has not suppressed it. Custom_1
                                    // (the "Update" button) continues into the update below;
                                    // Custom_0 ("Neu") copies the item as a new file; any other
                                    // result aborts.
                                    if (!fileItem.OnLastVersion && !Helper.IsWarningIgnored(warningId))
                                    {
                                        MelnoTec.Common.WPF.Models.SimpleTaskDialogModel dialogModel = new MelnoTec.Common.WPF.Models.SimpleTaskDialogModel(tr._("Benutzerinteraktion notwendig"))
                                        {
                                            CheckBoxVisible = true,
                                            CheckBoxText = tr._("Hinweis nicht mehr anzeigen")
                                        };
                                        dialogModel.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskLabel
                                        {
                                            Text = tr._("Die Datei '{0}' wird ersetzt!", fileItem.Name),
                                            Description = tr._("Bitte beachten Sie, dass nur die aktuellste Version der Datei überschrieben werden kann.")
                                        });
                                        dialogModel.AddControl(new Models.SimpleTaskInfoButton() { Text = tr._("Update"), Description = tr._("Datei wird aktualisiert"), Infos = Helper.GenButtonInfos(fileItem), Result = MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1 });
                                        dialogModel.AddControl(new Models.SimpleTaskInfoButton() { Text = tr._("Neu"), Description = tr._("Neue Datei wird angelegt"), Infos = Helper.GenButtonInfos(m_dndNodes[0]), Result = MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_0 });
                                        MelnoTec.Common.WPF.SimpleTaskDialog taskDlg = new MelnoTec.Common.WPF.SimpleTaskDialog
                                        {
                                            DataContext = dialogModel
                                        };
                                        dndView.Window.HostDialog(taskDlg);
                                        // The "do not show again" choice is stored only when the
                                        // user picks Custom_1, the same result that lets the
                                        // update go ahead.
                                        if (dialogModel.Result == MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1 && dialogModel.CheckBoxChecked)
                                            Helper.AddWarningToIgnore(warningId);

                                        // Example: for a target that is not on its latest version
                                        // and whose warning is not suppressed, choosing Neu skips
                                        // the update block below, and the item is copied or moved
                                        // into parentNode like any other drop.
                                        asNew = dialogModel.Result == MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_0;
                                        if (!asNew && dialogModel.Result != MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1)
                                        {
                                            return false;
                                        }
                                    }

                                    // Also reached without a dialog when the target is on its
                                    // latest version or the warning has been suppressed.
                                    if (!asNew)
                                    {
                                        dndView.ClearSelection();
                                        dndView.SelectItem(dropNode);
                                        // Extraction writes into the pipe on a pool thread while
                                        // the upload job reads from it, so the two run
                                        // concurrently and neither waits for the whole file.
                                        PipeStream ps = new PipeStream();
                                        System.Threading.ThreadPool.QueueUserWorkItem((o) =>
                                        {
                                            try
                                            {
                                                // Extraction errors are reported to the user here;
                                                // the pipe ends with the error, so the upload job
                                                // fails too and stores nothing.
                                                m_dndNodes[0].Connection.ExtractToStream(Singleton<MelnoTec.Common.DummyProgressStatus, MelnoTec.Common.DummyProgressStatus>.Instance, m_dndNodes[0], ps, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                Message.Error(view.Window, Message.CommandMessageCode.DNDError, ex, null, tr._("Kopieren von '{0}' nicht möglich: {1}", m_dndNodes[0].Name, ex.Unwrap().Message));
                                            }
                                        });
                                        // The method returns true after this call even when the
                                        // extraction failed, because that failure is reported by
                                        // the pool thread.
                                        ProgressWrapper.RunJob(view.Window, tr._("Daten von '{0}' übernehmen...", m_dndNodes[0].Name), progressParent => BgJobs.UpdateFileFromStream(progressParent, fileItem, ps, BgJobs.UploadFlags.None), ProgressWindow.Options.ModalWithoutCancel);

                                        return true;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                #endregion

                #region copy & move

                if (parentNode == null)
                    return false;

                foreach (SystemItems.BaseItem item in m_dndNodes)
                {
                    // Example: with Effects set to Move, a file goes to vMove and a version to
                    // vCopy; with Copy set, both go to vCopy. Copy takes precedence when both the
                    // Copy and Link bits are set.
                    if ((item is SystemItems.VersionItem || (args.Effects & DragDropEffects.Copy) != 0))
                        vCopy.Add(item);
                    else if ((args.Effects & DragDropEffects.Link) != 0)
                        vLink.Add(item);
                    else
                        vMove.Add(item);
                }

                // The main window and the target view are activated before any question or job.
                view.MainWindowActivate();
                dndView.Focus();

                // AutoselectNodes is emptied and then passed to the job started below.
                view.AutoselectNodes.Clear();
                view.ClearSelection();

                // Applies only to a drop back into the view the drag came from, with no modifier
                // key held, and only when the whole drag is a single folder; files and multi-item
                // drags are never confirmed.
                if (warnSameSourceCopyMove && m_dndFrom == dndView && ((args.KeyStates & (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey | DragDropKeyStates.AltKey)) == 0))
                {
                    if (vCopy.Count == 1 && vMove.Count == 0 && vLink.Count == 0 && (vCopy[0] is SystemItems.FolderItem))
                    {
                        if (Message.Question(dndView.Window, tr._("Möchten Sie den Ordner '{0}' in den Ordner '{1}' kopieren?", vCopy[0].Name, parentNode.Name)) != MessageBoxResult.Yes)
                            return false;
                    }
                    else if (vCopy.Count == 0 && vMove.Count == 1 && vLink.Count == 0 && (vMove[0] is SystemItems.FolderItem))
                    {
                        if (Message.Question(dndView.Window, tr._("Möchten Sie den Ordner '{0}' in den Ordner '{1}' verschieben?", vMove[0].Name, parentNode.Name)) != MessageBoxResult.Yes)
                            return false;
                    }
                }

                // The job is chosen by Effects, not by the list contents. Copy runs CopyItems on
                // vCopy and Link runs LinkItems on vLink. Otherwise MoveCopyItems receives both
                // vMove and vCopy, so versions dragged along with a move are copied in the same
                // job.
                if ((args.Effects & DragDropEffects.Copy) != 0)
                {
                    ProgressWrapper.RunJob(view.Window, tr._("Kopieren..."), pw => BgJobs.CopyItems(pw, parentNode, vCopy, view.AutoselectNodes));
                }
                else if ((args.Effects & DragDropEffects.Link) != 0)
                {
                    ProgressWrapper.RunJob(view.Window, tr.P_("Das Element wird verlinkt...", "Die {0} Elemente werden verlinkt...", vLink.Count), pw => BgJobs.LinkItems(pw, parentNode, vLink, view.AutoselectNodes));
                }
                else
                {
                    // Unlike the other branches, this one uses RunBackgroundJob with the window's
                    // progress, and nothing here waits for the move to complete.
                    ProgressWrapper.RunBackgroundJob(Helper.GetProgress(view.Window), view.Window, pw => BgJobs.MoveCopyItems(pw, parentNode, vMove, vCopy, view.AutoselectNodes), smallInbetweenView: false);
                }

                return true;

                #endregion
            }
            else if (args.GetDataPresent(DataFormats.FileDrop))      // files from Explorer
            {
                // FileDrop holds the full paths of the dragged files and folders.
                string[] files = (string[])args.GetData(DataFormats.FileDrop);
                if (files == null || files.Length == 0)
                    return false;

                if (!canAddExternal)
                    return false;

                // A single missing path rejects the whole drop; folders pass because
                // Directory.Exists is also accepted.
                foreach (string filename in files)
                    if (!File.Exists(filename) && !Directory.Exists(filename))
                        return false;

                view.MainWindowActivate();
                dndView.Focus();

                bool vAlsoNewVersion = false;
                bool vAlsoArchiveVersion = false;
                // Ctrl+Shift requests both a new version and an archive version, and Ctrl alone
                // only a new version; Shift alone sets neither flag.
                if ((args.KeyStates & (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey))    // strg+shift
                    vAlsoNewVersion = vAlsoArchiveVersion = true;
                else if ((args.KeyStates & (DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ControlKey))    // strg
                    vAlsoNewVersion = true;

                view.AutoselectNodes.Clear();
                view.ClearSelection();

                BgJobs.UploadFlags flags = BgJobs.UploadFlags.None;
                if (vAlsoArchiveVersion) flags |= BgJobs.UploadFlags.Archive;
                if (vAlsoNewVersion) flags |= BgJobs.UploadFlags.CreateVersion;

                // A direct update needs exactly one path, no Alt key and a drop node; Ctrl and
                // Shift still take effect through flags.
                if ((args.KeyStates & DragDropKeyStates.AltKey) == 0 && files != null && files.Length == 1 && dropNode != null)
                {
                    // update (direct)

                    SystemItems.FileItem fileItem = SystemItems.FileLinkItem.AsFileItem(dropNode);
                    if (fileItem != null && Path.GetExtension(files[0]).Equals(Path.GetExtension(fileItem.Name), StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (fileItem.CanEdit)
                        {
                            string warningId = "quickUpdateFile";
                            bool asNew = false;
                            if (!fileItem.OnLastVersion && !Helper.IsWarningIgnored(warningId))
                            {
                                MelnoTec.Common.WPF.Models.SimpleTaskDialogModel dialogModel = new MelnoTec.Common.WPF.Models.SimpleTaskDialogModel(tr._("Benutzerinteraktion notwendig"))
                                {
                                    CheckBoxVisible = true,
                                    CheckBoxText = tr._("Hinweis nicht mehr anzeigen")
                                };
                                dialogModel.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskLabel
                                {
                                    Text = tr._("Die Datei '{0}' wird ersetzt!", fileItem.Name),
                                    Description = tr._("Bitte beachten Sie, dass nur die aktuellste Version der Datei überschrieben werden kann.")
                                });
                                dialogModel.AddControl(new Models.SimpleTaskInfoButton() { Text = tr._("Update"), Description = tr._("Datei wird aktualisiert"), Infos = Helper.GenButtonInfos(fileItem), Result = MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1 });
                                // The Neu button describes the local file through GenerateInfo,
                                // which may return null.
                                dialogModel.AddControl(new Models.SimpleTaskInfoButton() { Text = tr._("Neu"), Description = tr._("Neue Datei wird angelegt"), Infos = GenerateInfo(files[0]), Result = MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_0 });
                                MelnoTec.Common.WPF.SimpleTaskDialog taskDlg = new MelnoTec.Common.WPF.SimpleTaskDialog
                                {
                                    DataContext = dialogModel
                                };
                                dndView.Window.HostDialog(taskDlg);
                                if (dialogModel.Result == MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1 && dialogModel.CheckBoxChecked)
                                    Helper.AddWarningToIgnore(warningId);
                                asNew = dialogModel.Result == MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_0;
                                if (!asNew && dialogModel.Result != MelnoTec.Common.WPF.Models.SimpleTaskResult.Custom_1)
                                {
                                    return false;
                                }
                            }

                            if (!asNew)
                            {
                                dndView.ClearSelection();
                                dndView.SelectItem(dropNode);
                                // Unlike the internal update, the local file path is passed
                                // directly, and flags carry the Ctrl and Shift version choices.
                                ProgressWrapper.RunJob(view.Window, tr._("Übernehme neue Version der Datei..."), pw => BgJobs.UpdateFile(pw, fileItem, files[0], flags), ProgressWindow.Options.ModalWithoutCancel);

                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // Every path becomes one upload entry, folders included. Metadata is filled in
                // only when FileInfo reports an existing file, which is false for a folder, so a
                // folder keeps the default size and times.
                BgJobs.UploadFile[] uploadFiles = new BgJobs.UploadFile[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    uploadFiles[i] = new BgJobs.UploadFile();
                    uploadFiles[i].FullPath = files[i];
                    uploadFiles[i].Options = FileSystemEditOptions.None;
                    try
                    {
                        FileInfo fi = new FileInfo(files[i]);
                        if (fi.Exists)
                        {
                            uploadFiles[i].Size = fi.Length;
                            uploadFiles[i].Created = fi.CreationTime;
                            uploadFiles[i].Modified = fi.LastWriteTime;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure reading metadata is logged, and the entry is still uploaded
                        // with defaults.
                        Logging.WriteException(ex);
                    }
                }

                // tr.P_ chooses the singular or plural text by the entry count, which is also
                // passed as the format argument.
                ProgressWrapper.RunJob(view.Window, tr.P_("Dateien werden hochgeladen...", "{0} Dateien werden hochgeladen...", uploadFiles.Length, uploadFiles.Length), progressParent => BgJobs.UploadFiles(progressParent, parentNode, uploadFiles, flags, view.AutoselectNodes, extension), ProgressWindow.Options.Default | ProgressWindow.Options.ModalWithoutCancel);

                return true;
            }
            // we want the OutlookDataFile to support access in lowtrust environments (e. g. from web browser drag drop)
            // so we use our own formats
            else if (args.GetDataPresent("FileGroupDescriptorA?") || args.GetDataPresent("FileGroupDescriptor?"))      // files from OutlookMail
            {
                // The descriptors are read before the permission check; the contents are fetched
                // later through each entry's FileStream delegate.
                var files = args.GetDataFiles();
                if (!canAddExternal) // dnd is not allowed at all
                    return false;

                try
                {
                    List<BgJobs.UploadFile> uploadFiles = new List<BgJobs.UploadFile>();
                    for (int i = 0; i < files.Length; i++)
                    {
                        // Fill in all files in an temporary directory. The are removed after upload in: BgJobs.UploadFiles()
                        // Full files are either copied in this temporary directory or in temporary memory streams

                        BgJobs.UploadFile file = new BgJobs.UploadFile();

                        // A per-iteration copy of the index. The for-loop variable is shared
                        // across iterations, so capturing i would make every delegate read the
                        // value it has after the loop.
                        int idx = i;
                        // Names from the descriptors are trimmed and placed in the temp folder by
                        // GetTempFilePath, which throws for a name it cannot keep inside that
                        // folder; that exception ends the branch through the catch below.
                        file.FullPath = GetTempFilePath(files[i].FileName.Trim());
                        file.FileStream = () => args.GetFileData("FileContents?", idx, files[idx]);
                        file.IsTempPath = true;
                        file.Created = files[i].CreationTime;
                        file.Modified = files[i].LastWriteTime;
                        // The descriptor size is cast to long for the upload entry.
                        file.Size = (long)files[i].Size;
                        file.Options = FileSystemEditOptions.None;

                        uploadFiles.Add(file);
                    }

                    view.MainWindowActivate();
                    dndView.Focus();

                    bool vAlsoNewVersion = false;
                    bool vAlsoArchiveVersion = false;
                    if ((args.KeyStates & (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey))    // strg+shift
                        vAlsoNewVersion = vAlsoArchiveVersion = true;
                    else if ((args.KeyStates & (DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ControlKey))    // strg
                        vAlsoNewVersion = true;

                    BgJobs.UploadFlags flags = BgJobs.UploadFlags.None;
                    if (vAlsoArchiveVersion) flags |= BgJobs.UploadFlags.Archive;
                    if (vAlsoNewVersion) flags |= BgJobs.UploadFlags.CreateVersion;

                    // if only one mail is dropped (and there are no other files in parallel) then check if m_dropNode is a file or not
                    if (files != null && files.Length == 1 && dropNode != null)
                    {
                        // update (direct)
                        SystemItems.FileItem fileItem = dropNode as SystemItems.FileItem;
                        // This source updates without the latest-version dialog, CanEdit check or
                        // Alt test used for the other sources. The contents for index 0 are
                        // fetched inside the job lambda, so only when the job runs.
                        if (fileItem != null && Path.GetExtension(files[0].FileName).Equals(Path.GetExtension(fileItem.Name), StringComparison.CurrentCultureIgnoreCase))
                        {
                            dndView.ClearSelection();
                            dndView.SelectItem(dropNode);

                            ProgressWrapper.RunJob(view.Window, tr._("Übernehme neue Version der Datei..."), pw => BgJobs.UpdateFileFromStream(pw, fileItem,
                                args.GetFileData("FileContents?", 0, files[0]), flags), ProgressWindow.Options.Default | ProgressWindow.Options.ModalWithoutCancel);
                            return true;
                        }
                    }

                    view.AutoselectNodes.Clear();
                    view.ClearSelection();

                    ProgressWrapper.RunJob(view.Window, tr._("Hochladen von {0} Dateien...", uploadFiles.Count), pw => BgJobs.UploadFiles(pw, parentNode, uploadFiles.ToArray(), flags,
                        view.AutoselectNodes, null /* ignore additional upload extension */), ProgressWindow.Options.Default | ProgressWindow.Options.ModalWithoutCancel);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception from preparing the entries or starting a job is logged, and
                    // execution falls through to return false.
                    Logging.WriteException(ex);
                }
            }

            // Also the result when none of the three formats is present.
            return false;
        }

        /// <summary>
        /// Resolves a dropped file name to a full path inside the user's temp folder. The name is
        /// first appended as given; if the result lies outside the folder, only its last path
        /// segment is used. Example: with temp folder T, 'a.msg' gives T\a.msg, while '..\a.msg'
        /// resolves to the folder above T and is retried as T\a.msg. A result still outside T, or
        /// one equal to T itself (such as an empty name), throws ArgumentException.
        /// </summary>
        private static string GetTempFilePath(string fileName)
        {
            string basePath = Path.GetFullPath(Path.GetTempPath());
            // Plain concatenation works because GetTempPath returns a path ending with a directory
            // separator.
            string fullPath = Path.GetFullPath(basePath + fileName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                fullPath = Path.GetFullPath(Path.Combine(basePath, Path.GetFileName(fileName)));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length == basePath.Length)
                throw new ArgumentException(tr._("Ungültiger Dateiname: {0}", fileName));
            return fullPath;
        }

        /// <summary>
        /// Builds the button info for the Neu choice from a local file's size and times. Any
        /// failure, such as a missing file, yields null, and the button then carries no info.
        /// </summary>
        private static Models.SimpleTaskButtonInfos GenerateInfo(string fileName)
        {
            // Create dummy upload object, it is not needed for uploading anymore, is is only used to have the same upload count and file size info
            try
            {
                FileInfo fi = new FileInfo(fileName);
                BgJobs.UploadFile uploadFile = new BgJobs.UploadFile()
                {
                    FullPath = fileName,
                    Size = fi.Length,
                    Created = fi.CreationTime,
                    Modified = fi.LastWriteTime
                };

                return Helper.GenUploadHtml(uploadFile, uploadFile.FileName);
            }
#pragma warning disable CA1031 // don't catch general exception types (in this case it the best to leave it just out if something goes wrong)
            catch { }
#pragma warning restore CA1031 // don't catch general exception types (in this case it the best to leave it just out if something goes wrong)

            return null;
        }

        /// <summary>
        /// Called when the pointer leaves a view. If no DragEnter or DragOver follows before the
        /// drag ends, the flag stays true and the deferred download in StartDrag runs.
        /// </summary>
        public static void DragLeave()
        {
            // if started to drag externally, this will be set to true;
            m_dndToExternal = true;
        }
        /// <summary>
        /// Also called at the start of every DragOver, so hovering over any view clears the
        /// external flag.
        /// </summary>
        public static void DragEnter()
        {
            m_dndToExternal = false;
        }

        /// <summary>
        /// Decides, on each pointer move, what a drop onto parent would do, returns a DndState for
        /// feedback and sets e.Effects to match. Internal drags are checked against locks,
        /// credentials, connection and tree position; external drags against add, update and
        /// version permissions. Most rejections set Effects to None and return None, and the rules
        /// match those DragDrop applies at the drop.
        /// </summary>
        public static Views.DndState DragOver(SystemItems.BaseItem parent, SystemItems.BaseItem dropNode, IDragEventArgs e)
        {
            DragEnter();

            Views.DndState retState = Views.DndState.None;

            // A missing, disconnected or virtual target rejects every drop.
            if (parent == null || !parent.Connection.Connected || (parent is SystemItems.VirtualFolderItem))
            {
                e.Effects = DragDropEffects.None;
                return Views.DndState.None;
            }

            SystemItems.ICredentialItem parentCred = parent as SystemItems.ICredentialItem;

            // As in DragDrop, a marker whose bytes differ from m_dndGuid returns None, in this
            // case without changing Effects.
            if (e.GetDataPresent(m_nodeId))		// internal
            {
                MemoryStream vStrm = e.GetData(m_nodeId) as MemoryStream;
                if (vStrm == null || vStrm.Length != 16)
                    return Views.DndState.None;

                byte[] vBts = new byte[16];
                vStrm.Read(vBts, 0, 16);

                if (vStrm == null || m_dndGuid != new Guid(vBts))
                    return Views.DndState.None;

                if (parent != null)
                {
                    // Ctrl means copy, Alt without Ctrl means link, and neither key means move.
                    bool bCopy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey;
                    bool bLink = ((e.KeyStates & (DragDropKeyStates.ControlKey | DragDropKeyStates.AltKey)) == DragDropKeyStates.AltKey);
                    bool bUpdate = false;

                    // Example: if one of two dragged items comes from another connection, the
                    // whole drag is forced to a copy, even with Alt held.
                    foreach (SystemItems.BaseItem npossible in m_dndNodes)
                    {
                        if (!ReferenceEquals(parent.Connection, npossible.Connection))
                        {
                            // copy and link only within the same connection
                            bCopy = true;
                            bLink = false;
                        }
                    }

                    // Same update rule as in DragDrop, extended to attachments and with a lock
                    // check. A target locked by someone else, or one that cannot be edited,
                    // rejects the drop outright instead of falling back to a copy.
                    if (dropNode != null && m_dndNodes != null && m_dndNodes.Length == 1)
                    {
                        if (SystemItems.FileLinkItem.IsFileItem(m_dndNodes[0]) || (m_dndNodes[0] is SystemItems.VersionItem) || (m_dndNodes[0] is SystemItems.FileAttachmentItemBase))           // si.att
                        {
                            SystemItems.FileItem fileItem = SystemItems.FileLinkItem.AsFileItem(dropNode);
                            SystemItems.IActionItem fileOrVersionItem = m_dndNodes[0] as SystemItems.IActionItem;
                            if (fileItem != null && Path.GetExtension(fileOrVersionItem.FileName).Equals(Path.GetExtension(fileItem.Name), StringComparison.CurrentCultureIgnoreCase)
                                && fileItem.Id != fileOrVersionItem.FileId)
                            {
                                if (!fileItem.Locked || fileItem.OwnLock)
                                {
                                    if (fileItem.CanEdit)
                                    {
                                        // Update is offered only without Ctrl and Alt. It counts
                                        // as a copy for the checks below and skips the test for
                                        // the target's Create permission.
                                        if ((e.KeyStates & DragDropKeyStates.AltKey) == 0 && (e.KeyStates & DragDropKeyStates.ControlKey) == 0)
                                        {
                                            retState &= ~Views.DndState.ActionMask;
                                            retState |= Views.DndState.Update;
                                            bCopy = true;
                                            bUpdate = true;
                                            bLink = false;
                                        }
                                    }
                                    else
                                    {
                                        e.Effects = DragDropEffects.None;
                                        return Views.DndState.None;
                                    }
                                }
                                else
                                {
                                    e.Effects = DragDropEffects.None;
                                    return Views.DndState.None;
                                }
                            }
                        }
                    }

                    // moving needs unlocked source items
                    if (!bCopy && !bLink)
                    {
                        foreach (SystemItems.BaseItem node in m_dndNodes)
                        {
                            if (node is SystemItems.ILockableItem)
                            {
                                SystemItems.ILockableItem li = (SystemItems.ILockableItem)node;
                                if (li.Locked && !li.OwnLock)
                                {
                                    e.Effects = DragDropEffects.None;
                                    return Views.DndState.None;
                                }
                            }
                        }
                    }

                    // A drag made up only of versions and attachments is always a copy.
                    if (!bCopy && m_dndNodes.All(n => (n is SystemItems.VersionItem) || (n is SystemItems.FileAttachmentItemBase)))		// si.att
                        bCopy = true;

                    // Link falls back to move when any item is not an IActionItem or cannot be
                    // linked; the move then goes through the move checks below.
                    if (bLink && !m_dndNodes.All(n => ((n is SystemItems.IActionItem) && (n as SystemItems.IActionItem).CanLinkTo)))
                        bLink = false;

                    // do we have enough permissions?
                    if (!bUpdate)
                    {
                        // Copy and link need Create on the target and move needs MoveHere; a
                        // target without credentials rejects all three.
                        if (parentCred == null || ((bCopy | bLink) && !parentCred.Credentials.Contains(Credential.Create))
                            || (!bCopy && !bLink && !parentCred.Credentials.Contains(Credential.MoveHere)))
                        {
                            e.Effects = DragDropEffects.None;
                            return Views.DndState.None;
                        }
                    }

                    // folders can be moved into folders or server roots, but not into files at the moment
                    if (parent is SystemItems.ServerItem)
                    {
                        // A server root without CanAddFiles still accepts folders by copy or move,
                        // but neither links nor any FileItem.
                        if (!(parent as SystemItems.ServerItem).CanAddFiles)
                        {
                            if (bLink)
                            {
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                            else
                            {
                                foreach (SystemItems.BaseItem node in m_dndNodes)
                                {
                                    if (node is SystemItems.FileItem)
                                    {
                                        e.Effects = DragDropEffects.None;
                                        return Views.DndState.None;
                                    }
                                }
                            }
                        }
                    }
                    else if (!SystemItems.FolderLinkItem.IsFolderItem(parent) && !(parent is SystemItems.PACItem))
                    {
                        // Any other target that is neither a folder nor a PACItem, such as a file,
                        // rejects the drop.
                        e.Effects = DragDropEffects.None;
                        return Views.DndState.None;
                    }

                    // The action flag is set once; the item-type flags are added per item in the
                    // loop below.
                    if (bCopy)
                    {
                        retState |= Views.DndState.Copy;
                    }
                    else if (bLink)
                    {
                        retState |= Views.DndState.Link;
                    }
                    else
                    {
                        retState |= Views.DndState.Move;
                    }

                    // Example: one file sets File and a second file replaces it with Files; one
                    // folder adds Folder and a second folder adds Folders. The loop also rejects
                    // the drop as soon as any item fails a check.
                    int cntFolderItems = 0;
                    foreach (SystemItems.BaseItem node in m_dndNodes)
                    {
                        if (SystemItems.FolderLinkItem.IsFolderItem(node) || node is SystemItems.PACItem)
                        {
                            ++cntFolderItems;
                            if (cntFolderItems > 1)
                            {
                                retState |= (retState & ~Views.DndState.File) | Views.DndState.Folders;
                            }
                            else
                            {
                                retState |= Views.DndState.Folder;
                            }
                        }
                        else if ((retState & Views.DndState.File) != 0)
                        {
                            retState = (retState & ~Views.DndState.TypeMask) | Views.DndState.Files;
                        }
                        else if ((retState & (Views.DndState.File | Views.DndState.Files)) == 0)
                        {
                            retState |= Views.DndState.File;
                        }


                        // The same-parent and self checks apply only when source and target share
                        // the same connection object.
                        if (ReferenceEquals(node.Connection, parent.Connection))     // within connection
                        {
                            if (!bCopy && !bLink && (node.Parent != null) && node.Parent.Id == parent.Id)
                            {
                                // if you move the item to the current folder (current parent), do not allow this
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                            if (node.Id == parent.Id)
                            {
                                // if you move (or link/copy) the item onto itself, do not allow this
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }

                        if ((node is SystemItems.VersionItem) || (node is SystemItems.FileAttachmentItemBase)) // si.att
                        {
                            if (!bCopy)
                            {
                                // if you want to move a version or a attachment, do not allow this
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }

                        // if you want to move the item to one of its children, do not allow this
                        for (SystemItems.BaseItem n = parent; n != null; n = n.Parent)
                        {
                            // Walks from the target up through its ancestors. Example: moving
                            // folder A onto A\B\C visits C, then B, then A, matches A and rejects;
                            // copies and links are rejected the same way.
                            if (node.Id == n.Id && ReferenceEquals(node.Connection, n.Connection))
                            {
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }

                        // A copy needs Read on the source. For an attachment the credentials come
                        // from its parent, and if that parent is a version, from the version's
                        // parent; a PACItem source needs no Read.
                        if (bCopy)
                        {
                            try
                            {
                                // we need permission to copy the source node
                                parentCred = null;
                                // parentCred now holds the source's credentials; the target's
                                // credentials were already checked above and are not used again.
                                SystemItems.BaseItem sourceNode = node;
                                if (sourceNode is SystemItems.FileAttachmentItemBase) // si.att
                                    sourceNode = sourceNode.Parent;
                                if (sourceNode is SystemItems.VersionItem)
                                    sourceNode = sourceNode.Parent;
                                parentCred = sourceNode as SystemItems.ICredentialItem;
                            }
                            catch (Exception ex)
                            {
                                Logging.WriteException(ex);
                            }
                            if (!(node is SystemItems.PACItem) && (parentCred == null || !parentCred.Credentials.Contains(Credential.Read)))
                            {
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }
                        else
                        {
                            // we need move permission at the parent of the source node
                            try
                            {
                                parentCred = null;
                                parentCred = node.Parent as SystemItems.ICredentialItem;
                            }
                            catch (Exception ex)
                            {
                                Logging.WriteException(ex);
                            }
                            // A move needs MoveHere on the source's current parent, except for
                            // PACItem sources.
                            if (!(node is SystemItems.PACItem))
                            if (parentCred == null || !parentCred.Credentials.Contains(Credential.MoveHere))
                            {
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }
                    }

                    // same effect as in DoDragDrop
                    if (bCopy)
                        e.Effects = e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Scroll);
                    else if (bLink)
                        e.Effects = e.AllowedEffects & (DragDropEffects.Link | DragDropEffects.Scroll);
                    else
                        e.Effects = e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Scroll);

                    return retState;
                }
                e.Effects = DragDropEffects.None;
                return Views.DndState.None;
            }
            // External data is either a FileDrop path list or file-group descriptors.
            if (e.GetDataPresent(DataFormats.FileDrop) || e.GetDataPresent("FileGroupDescriptorA?") || e.GetDataPresent("FileGroupDescriptor?"))     // external drag & drop
            {
                bool bIsUpdate = false;

                int cntFolderItems = 0;

                // Add is the default action, and a valid update replaces it below.
                retState |= Views.DndState.Add;

                string[] files = null;

                // files from explorer
                if (e.GetDataPresent(DataFormats.FileDrop))
                {
                    files = (string[])e.GetData(DataFormats.FileDrop);

                    if (files == null || files.Length == 0)
                    {
                        e.Effects = DragDropEffects.None;
                        return Views.DndState.None;
                    }

                    List<string> actualFiles = new List<string>(files.Length);
                    foreach (string file in files)
                    {
                        bool isFolderItem = false;
                        try
                        {
                            // A path whose attributes cannot be read, for example one that no
                            // longer exists, is counted as a file.
                            if ((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.Directory)
                                == System.IO.FileAttributes.Directory)
                            {
                                isFolderItem = true;
                                ++cntFolderItems;
                                if (cntFolderItems > 1)
                                {
                                    retState |= (retState & ~Views.DndState.File) | Views.DndState.Folders;
                                }
                                else
                                {
                                    retState |= Views.DndState.Folder;
                                }
                            }
                        }
                        catch
                        {
                            // do nothing
                        }

                        if (!isFolderItem)
                            actualFiles.Add(file);
                    }
                    // From here on, files holds only the non-folder paths; folders are represented
                    // by cntFolderItems alone.
                    files = actualFiles.ToArray();
                }
                else
                {
                    // Descriptor data contributes names only, and all of them are treated as
                    // files.
                    var outFiles = e.GetDataFiles();
                    files = new string[outFiles.Length];
                    for (int i = 0; i < outFiles.Length; i++)
                        files[i] = outFiles[i].FileName;
                }

                // A server root that cannot hold files rejects any drag containing files; folders
                // alone are accepted.
                if (files.Length > 0 && parent is SystemItems.ServerItem && !((parent as SystemItems.ServerItem).CanAddFiles))
                {
                    e.Effects = DragDropEffects.None;
                    return Views.DndState.None;
                }
                else if (files != null && files.Length + cntFolderItems > 1)
                {
                    // Example: two files and one folder give 2 + 1 = 3 items, so Files is set.
                    retState |= Views.DndState.Files;
                }

                // An update is considered only for exactly one file and no folder.
                if (files != null && files.Length == 1 && cntFolderItems == 0)
                {
                    // update
                    retState |= Views.DndState.File;

                    if (dropNode != null)
                    {
                        SystemItems.FileItem fileItem = SystemItems.FileLinkItem.AsFileItem(dropNode);
                        if (fileItem != null && Path.GetExtension(files[0]).Equals(Path.GetExtension(fileItem.Name), StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!fileItem.Locked || fileItem.OwnLock)
                            {
                                if (fileItem.CanEdit)
                                {
                                    // Alt forces a plain add. Otherwise the file is updated, with
                                    // Ctrl adding CreateVersion and Ctrl+Shift also adding
                                    // CreateArchive, when the target permits them.
                                    if ((e.KeyStates & DragDropKeyStates.AltKey) == 0)
                                    {
                                        retState &= ~Views.DndState.ActionMask;
                                        retState |= Views.DndState.Update;
                                        bIsUpdate = true;
                                        if (fileItem.CanCreateVersion)
                                        {
                                            if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                                                retState |= Views.DndState.CreateVersion;
                                            if (fileItem.CanArchive && (e.KeyStates & (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey))
                                                retState |= Views.DndState.CreateArchive;
                                        }
                                    }
                                }
                                else
                                {
                                    e.Effects = DragDropEffects.None;
                                    return Views.DndState.None;
                                }
                            }
                            else
                            {
                                e.Effects = DragDropEffects.None;
                                return Views.DndState.None;
                            }
                        }
                    }
                }

                // we want to add items
                if ((!bIsUpdate && (parentCred == null || !parentCred.Credentials.Contains(Credential.Create))) ||
                    ((parent as SystemItems.IActionItem)?.CreateVersionCreate ?? false) && !parentCred.Credentials.Contains(Credential.CreateVersions))
                {
                    // An add needs Create on the target, and a target flagged CreateVersionCreate
                    // also needs CreateVersions, whether or not this is an update.
                    e.Effects = DragDropEffects.None;
                    return Views.DndState.None;
                }

                // Folders cannot be added to a target flagged CreateVersionCreate.
                if ((!bIsUpdate && cntFolderItems > 0) && parentCred != null)
                {
                    if ((parent as SystemItems.IActionItem)?.CreateVersionCreate ?? false)
                    {
                        e.Effects = DragDropEffects.None;
                        return Views.DndState.None;
                    }
                }
                else if ((!bIsUpdate && cntFolderItems == 0) && parentCred != null && parentCred.Credentials.Contains(Credential.CreateVersions))
                {
                    if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                    {
                        // show quicklook popup for additional version
                        retState |= Views.DndState.CreateVersion;
                    }

                    if (parentCred.Credentials.Contains(Credential.CreateArchive) && (e.KeyStates & (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey)) == (DragDropKeyStates.ShiftKey | DragDropKeyStates.ControlKey))
                    {
                        // show quicklook popup for additional archive version
                        retState |= Views.DndState.CreateArchive;
                    }
                }

                // same flags as in DoDragDrop
                e.Effects = e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Scroll);

                return retState;
            }
            // A drag with none of the recognised formats returns None and leaves Effects as it
            // was.
            return Views.DndState.None;
        }

        #endregion

        #region smaller presentation stuff

        /// <summary>
        /// Adapts a WinForms drag event to IDragEventArgs. Effects and key states are translated
        /// flag by flag, and data is read through a WPF data object recovered from the WinForms one
        /// so that file-group descriptors can be parsed. When that recovery fails, plain format
        /// queries fall back to the WinForms data and the descriptor methods return null.
        /// </summary>
        internal class FormsDragEventArgs : IDragEventArgs
        {
            private System.Windows.Forms.DragEventArgs m_args;
            private System.Windows.IDataObject m_wpfData;

            public FormsDragEventArgs(System.Windows.Forms.DragEventArgs args)
            {
                m_args = args;
                // Converted once per event; the result may be null.
                m_wpfData = ConvertToWpf(args.Data);
            }

            public DragDropEffects AllowedEffects
            {
                get
                {
                    return ConvertEffects(m_args.AllowedEffect);
                }
            }

            public DragDropEffects Effects
            {
                get
                {
                    return ConvertEffects(m_args.Effect);
                }
                set
                {
                    // Setting Effects writes straight back to the WinForms event, so the choice
                    // made in DragOver reaches the drag source.
                    m_args.Effect = ConvertEffectsBack(value);
                }
            }

            public DragDropKeyStates KeyStates
            {
                get
                {
                    // Example: a KeyState of 12 (4 + 8) yields ShiftKey | ControlKey; bits other
                    // than the six tested are ignored.
                    DragDropKeyStates keyStates = DragDropKeyStates.None;
                    if ((m_args.KeyState & 1) != 0)
                        keyStates |= DragDropKeyStates.LeftMouseButton;
                    if ((m_args.KeyState & 2) != 0)
                        keyStates |= DragDropKeyStates.RightMouseButton;
                    if ((m_args.KeyState & 4) != 0)
                        keyStates |= DragDropKeyStates.ShiftKey;
                    if ((m_args.KeyState & 8) != 0)
                        keyStates |= DragDropKeyStates.ControlKey;
                    if ((m_args.KeyState & 16) != 0)
                        keyStates |= DragDropKeyStates.MiddleMouseButton;
                    if ((m_args.KeyState & 32) != 0)
                        keyStates |= DragDropKeyStates.AltKey;

                    return keyStates;
                }
            }

            /// <summary>
            /// Only the Copy, Move, Link and Scroll bits are carried over; any other bit is
            /// dropped.
            /// </summary>
            private System.Windows.DragDropEffects ConvertEffects(System.Windows.Forms.DragDropEffects effects)
            {
                System.Windows.DragDropEffects newEffects = System.Windows.DragDropEffects.None;

                if ((effects & System.Windows.Forms.DragDropEffects.Copy) != 0)
                    newEffects |= System.Windows.DragDropEffects.Copy;
                if ((effects & System.Windows.Forms.DragDropEffects.Move) != 0)
                    newEffects |= System.Windows.DragDropEffects.Move;
                if ((effects & System.Windows.Forms.DragDropEffects.Link) != 0)
                    newEffects |= System.Windows.DragDropEffects.Link;
                if ((effects & System.Windows.Forms.DragDropEffects.Scroll) != 0)
                    newEffects |= System.Windows.DragDropEffects.Scroll;

                return newEffects;
            }

            /// <summary>
            /// Inverse of ConvertEffects, using the same four bits.
            /// </summary>
            private System.Windows.Forms.DragDropEffects ConvertEffectsBack(System.Windows.DragDropEffects effects)
            {
                System.Windows.Forms.DragDropEffects newEffects = System.Windows.Forms.DragDropEffects.None;

                if ((effects & System.Windows.DragDropEffects.Copy) != 0)
                    newEffects |= System.Windows.Forms.DragDropEffects.Copy;
                if ((effects & System.Windows.DragDropEffects.Move) != 0)
                    newEffects |= System.Windows.Forms.DragDropEffects.Move;
                if ((effects & System.Windows.DragDropEffects.Link) != 0)
                    newEffects |= System.Windows.Forms.DragDropEffects.Link;
                if ((effects & System.Windows.DragDropEffects.Scroll) != 0)
                    newEffects |= System.Windows.Forms.DragDropEffects.Scroll;

                return newEffects;
            }

            public bool GetDataPresent(string format)
            {
                // When WPF data exists, its answer is used as it is; the WinForms data is asked
                // only when the conversion returned null.
                return m_wpfData?.GetDataPresent(format) ?? m_args.Data.GetDataPresent(format);
            }

            public object GetData(string format)
            {
                if (m_wpfData != null)
                    return m_wpfData.GetData(format);
                else
                    return m_args.Data.GetData(format);
            }

            /// <summary>
            /// Returns null both when no WPF data exists and when neither descriptor format is
            /// present.
            /// </summary>
            public OutlookDataFile[] GetDataFiles()
            {
                if (m_wpfData == null)
                    return null;

                if (m_wpfData.GetDataPresent("FileGroupDescriptor?"))
                {
                    OutlookDataObjectWpf dataObj = new OutlookDataObjectWpf(m_wpfData);
                    return (OutlookDataFile[])dataObj.GetData("FileGroupDescriptor?");
                }
                if (m_args.Data.GetDataPresent("FileGroupDescriptorA?"))
                {
                    OutlookDataObjectWpf dataObj = new OutlookDataObjectWpf(m_wpfData);
                    return (OutlookDataFile[])dataObj.GetData("FileGroupDescriptorA?");
                }
                return null;
            }

            /// <summary>
            /// Either descriptor format leads to the same wrapper; format and index are passed on
            /// unchanged, so the caller chooses the contents format.
            /// </summary>
            public System.IO.Stream GetFileData(string format, int index, OutlookDataFile fileInfo)
            {
                if (m_wpfData == null)
                    return null;

                OutlookDataObjectWpf dataObj = null;
                if (m_wpfData.GetDataPresent("FileGroupDescriptor?"))
                {
                    dataObj = new OutlookDataObjectWpf(m_wpfData);
                }
                else if (m_wpfData.GetDataPresent("FileGroupDescriptorA?"))
                {
                    dataObj = new OutlookDataObjectWpf(m_wpfData);
                }
                if (dataObj == null)
                    return null;

                return dataObj.GetData(format, index, fileInfo);
            }

            /// <summary>
            /// Uses reflection to read a private field named innerData twice, once on the WinForms
            /// data object and once on the value found there, to reach the COM data object, which
            /// it wraps in a WPF DataObject. If either field is missing or the inner value is not a
            /// COM IDataObject, it returns null.
            /// </summary>
            public static System.Windows.IDataObject ConvertToWpf(System.Windows.Forms.IDataObject src)
            {
                object rawComObject = src.GetType().GetField("innerData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(src);
                if (rawComObject != null)
                {
                    object innerData = rawComObject.GetType().GetField("innerData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(rawComObject);
                    if (innerData is Com.IDataObject anotherData)
                    {
                        return new DataObject(anotherData);
                    }
                }
                return null;
            }

        }

        /// <summary>
        /// Adapts a WPF drag event to IDragEventArgs by passing effects, key states and data
        /// straight through; only descriptor access goes through OutlookDataObjectWpf.
        /// </summary>
        internal class WpfDragEventArgs : IDragEventArgs
        {
            private DragEventArgs m_args;

            public WpfDragEventArgs(DragEventArgs args)
            {
                m_args = args;
            }

            public DragDropEffects AllowedEffects
            {
                get { return m_args.AllowedEffects; }
            }

            public DragDropEffects Effects
            {
                get
                {
                    return m_args.Effects;
                }
                set
                {
                    m_args.Effects = value;
                }
            }

            public DragDropKeyStates KeyStates
            {
                get { return m_args.KeyStates; }
            }

            public bool GetDataPresent(string format)
            {
                return m_args.Data.GetDataPresent(format);
            }

            public object GetData(string format)
            {
                return m_args.Data.GetData(format);
            }

            public OutlookDataFile[] GetDataFiles()
            {
                // Checks the format without the A first, then the one with it, and returns null
                // when neither is present.
                if (m_args.Data.GetDataPresent("FileGroupDescriptor?"))
                {
                    OutlookDataObjectWpf dataObj = new OutlookDataObjectWpf(m_args.Data);
                    return (OutlookDataFile[])dataObj.GetData("FileGroupDescriptor?");
                }
                if (m_args.Data.GetDataPresent("FileGroupDescriptorA?"))
                {
                    OutlookDataObjectWpf dataObj = new OutlookDataObjectWpf(m_args.Data);
                    return (OutlookDataFile[])dataObj.GetData("FileGroupDescriptorA?");
                }
                return null;
            }

            /// <summary>
            /// Returns null when neither descriptor format is present.
            /// </summary>
            public System.IO.Stream GetFileData(string format, int index, OutlookDataFile fileInfo)
            {
                OutlookDataObjectWpf dataObj = null;
                if (m_args.Data.GetDataPresent("FileGroupDescriptor?"))
                {
                    dataObj = new OutlookDataObjectWpf(m_args.Data);
                }
                else if (m_args.Data.GetDataPresent("FileGroupDescriptorA?"))
                {
                    dataObj = new OutlookDataObjectWpf(m_args.Data);
                }
                if (dataObj == null)
                    return null;

                return dataObj.GetData(format, index, fileInfo);
            }
        }

        /// <summary>
        /// Common view of a drag event used by DragOver and DragDrop. Effects is the only writable
        /// member, and GetDataFiles and GetFileData may return null.
        /// </summary>
        internal interface IDragEventArgs
        {
            DragDropEffects AllowedEffects { get; }
            DragDropEffects Effects { get; set; }
            DragDropKeyStates KeyStates { get; }
            bool GetDataPresent(string format);
            object GetData(string format);
            OutlookDataFile[] GetDataFiles();
            System.IO.Stream GetFileData(string format, int index, OutlookDataFile fileInfo);
        }

        #endregion
    }
}
