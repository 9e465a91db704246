/*
 * Static entry points for the file browser's commands on DMS items: reading the selection,
 * opening, editing, creating, uploading, scanning, deleting, versioning, archiving, exporting,
 * locking, and a few actions on whole connections. Many methods follow one pattern. They check the
 * items' IActionItem or credential flags and return silently if any item fails. They then ask the
 * user through message boxes or hosted dialogs on the calling window. Finally they hand the slow
 * server work to ProgressWrapper, often as a closure that writes results into local variables read
 * after RunJob returns. Versioning and archiving share ReleaseLocks and the same flow: try a group
 * lock, fall back to per-file locks, then warn per file. The only state shared between calls is
 * the flag and lock object that guard the properties dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Windows;

using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.Common.Expression;
using static MelnoTec.Common.ShellNewEntries;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using MelnoTec.DMS;

using TorroNix.SystemItems;
using TorroNix.Models;
using TorroNix.DatevExport;
using TorroNix.Views;
using TorroNix.FieldManagement.Views;
using TorroNix.FieldManagement.Models;
using TorroNix.PropertiesManagement.Views;
using TorroNix.PropertiesManagement.Models;

namespace TorroNix
{
    /// <summary>
    /// Declared static so that GetSelectedItem and GetSelectedItems can be extension methods on
    /// IFileSystemView. C# only allows extension methods in a non-generic static class.
    /// </summary>
    static class FileSystemActions
    {
        /// <summary>
        /// Set by ActionShowProperties from before the properties model is built until the dialog
        /// call returns. A call that finds it set returns without doing anything.
        /// </summary>
        private static bool m_inProperties = false;
        /// <summary>
        /// Serialises the body of ActionShowProperties. The m_inProperties flag is read before this
        /// lock is taken.
        /// </summary>
        private static Object m_lockObj = new Object();

        #region Selected items handling
        /// <summary>
        /// Gets the selected item as long it has only one
        /// </summary>
        /// <param name="view"></param>
        /// <param name="sender"></param>
        /// <param name="item"></param>
        /// <param name="onlyFileParent"></param>
        /// <returns></returns>
        public static bool GetSelectedItem(this IFileSystemView view, object sender, out BaseItem item, bool onlyFileParent = false)
        {
            item = null;
            BaseItem parent;
            List<BaseItem> items;
            // Asks the view for both the parent and the selected child items. A false result from
            // the view is passed straight on, with item left null.
            if (!view.GetSelectedItem(sender, true, out parent, out items))
                return false;
            // With onlyFileParent set, the child list is ignored and the parent is returned even
            // when children are selected. Example: three selected files give false when
            // onlyFileParent is false. The same three files give true, with item set to their
            // parent, when onlyFileParent is true.
            if (items != null && items.Count > 0 && !onlyFileParent)
            {
                if (items.Count == 1)
                {
                    item = items[0];
                    return true;
                }
                // More than one selected child is not a single selection. The call fails and item
                // stays null, so callers must treat false as "nothing usable" rather than "nothing
                // selected".
                return false;
            }
            // A null or empty child list means no child is selected. The parent then stands in as
            // the selection.
            item = parent;
            return true;
        }

        /// <summary>
        /// Gets all selected items
        /// </summary>
        /// <param name="view"></param>
        /// <param name="sender"></param>
        /// <param name="items"></param>
        /// <returns>false if there is no selected item</returns>
        public static bool GetSelectedItems(this IFileSystemView view, object sender, out List<BaseItem> items)
        {
            items = null;
            BaseItem parent;
            List<BaseItem> treeItems;
            if (!view.GetSelectedItem(sender, true, out parent, out treeItems))
                return false;
            // When the view returned children, callers get that same list instance rather than a
            // copy. Changing the result therefore changes the list the view handed out.
            if (treeItems != null && treeItems.Count > 0)
            {
                items = treeItems;
            }
            else
            {
                // With no selected children, the result is a one-element list holding the parent.
                // This lets callers iterate without a separate case.
                items = new List<BaseItem>();
                items.Add(parent);
            }

            return true;
        }
        #endregion

        #region Action handling
        /// <summary>
        /// Opens all items which are not a group (FileItems)
        /// </summary>
        /// <param name="pwin"></param>
        /// <param name="items"></param>
        /// <param name="openAs"></param>
        public static void ActionOpenFiles(IParentWindow pwin, List<BaseItem> items, bool openAs = false)
        {
            //Do the long work within a background job
            ProgressWrapper.RunJob(pwin, tr._("Open files"),
                (IProgressParentWindow win) => BgJobs.OpenFiles(win, items, openAs));
        }

        /// <summary>
        /// Edits one item through CheckoutManager. Items that are not IActionItem, or that report
        /// CanEdit as false, are ignored without any message. openAs is forwarded unchanged to
        /// EditItem.
        /// </summary>
        public static void ActionEditFile(IParentWindow pwin, BaseItem item, bool openAs)
        {
            IActionItem ai = item as IActionItem;
            if (ai == null || !ai.CanEdit)
                return;
            CheckoutManager.EditItem(pwin, item, openAs);
        }

        /// <summary>
        /// All-or-nothing edit of several items. The first item that cannot be edited cancels the
        /// whole batch silently, before any checkout is started.
        /// </summary>
        public static void ActionEditFiles(IParentWindow pwin, IEnumerable<BaseItem> items)
        {
            foreach (BaseItem i in items)
            {
                // For an item that is not an IActionItem the null-conditional yields null. Null is
                // not equal to true, so such an item also ends the method.
                if ((i as IActionItem)?.CanEdit != true)
                    return;
            }
            // The third argument is always false here, unlike ActionEditFile, which forwards its
            // openAs flag.
            CheckoutManager.EditItems(pwin, items, false);
        }

        /// <summary>
        /// Opens the properties dialog in create mode. The model gets only the parent and the view,
        /// whereas ActionShowProperties passes the selected items and the parent window.
        /// </summary>
        public static void ActionNewFolder(IParentWindow pwin, BaseItem parent, IFileSystemView view)
        {
            try
            {
                //New properties management
                PropertiesDialog pd = new PropertiesDialog();
                // The model is disposed as soon as PropertiesDialog.Show returns. Any exception
                // from building or showing it is reported with its own message, without Unwrap.
                using (EditPropertiesModel model = new EditPropertiesModel(new WpfParentWindow(pd), parent, view))
                {
                    PropertiesDialog.Show(pwin, pd, model);
                }
            }
            catch (Exception ex)
            {
                Message.ErrorBox(pwin, ex.Message);
            }
        }

        /// <summary>
        /// Creates a new document from a template entry. It asks for a name, writes the template
        /// into a temp file, looks up default metadata, uploads the file as a new item under parent
        /// and then deletes the temp file. The new item's id becomes the only auto-select node of
        /// the view.
        /// </summary>
        public static void ActionNewFile(IFileSystemView view, BaseItem parent, Entry entry, IFSExtension fsExtension = null)
        {
            // Parents that are not IActionItem, or do not allow adding files, end the action
            // silently before any dialog is shown.
            if (!(parent is IActionItem) || !(parent as IActionItem).CanAddFiles)
                return;
            List<QueryStringValuesProperties> list = new List<QueryStringValuesProperties>();
            // s is the base name offered to the user. The field shows s followed by the template's
            // extension, with only s preselected, so typing replaces the base name but keeps the
            // extension. Example: with a four-character extension the text is s plus that
            // extension, and the selection runs from 0 to s.Length.
            string s = tr._("New Document");
            // The only validation is ValidFileSystemName on the typed name. ExistingValues is
            // empty, so clashes with existing documents are not checked in this dialog.
            list.Add(new QueryStringValuesProperties()
            {
                ValueName = tr._("Document name:"),
                ExistingValues = new string[] { },
                Criteria = (name, vnames) => MelnoTec.Common.UtilityFunctions.ValidFileSystemName(name),
                NewValue = s + entry.Extension,
                SelectionStart = 0,
                SelectionLength = s.Length
            });

            // The dialog edits the QueryStringValuesProperties object in list in place. The chosen
            // name is read back from list[0].NewValue after the dialog returns.
            QueryStringDialog dialog = new QueryStringDialog()
            {
                DialogTitle = tr._("Create new document"),
                Values = list.ToArray()
            };

            // HostDialog returns a nullable bool. Only an explicit true continues, so cancelling
            // or closing the dialog creates nothing.
            if (view.Window.HostDialog(dialog) == true)
            {
                // GetTempFileName creates an empty temp file and returns its path. The template is
                // written into that file, while the name stored in the DMS comes from the dialog,
                // not from this path.
                string origFile = Path.GetTempFileName();

                string itemName = list[0].NewValue;
                // The extension is appended again if the user removed or changed it, compared
                // case-insensitively. Example: with extension ".docx", "Report" becomes
                // "Report.docx", while "Report.DOCX" is kept as typed.
                if (!itemName.EndsWith(entry.Extension, StringComparison.CurrentCultureIgnoreCase))
                    itemName += entry.Extension;

                try
                {
                    // A false result and an exception from CreateFile both end the action with the
                    // same message. The exception is also written to the log.
                    if (!entry.CreateFile(origFile))
                    {
                        Message.ErrorBox(view.Window, tr._("Unable to create template for '{0}'", itemName));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    Message.ErrorBox(view.Window, tr._("Unable to create template for '{0}'", itemName));
                    return;
                }

                // Starts as an empty array. If the default metadata lookup fails, the file is
                // still uploaded, only without default fields, and the error is just logged.
                FieldData[] metadata = new FieldData[] { };
                try
                {
                    // The folder info and the final item name drive the defaults. When fsExtension
                    // is null, null is passed in place of extension metadata.
                    metadata = DMSConnection.GetDefaultMetadata(Helper.GetFolderInfo(parent), itemName, fsExtension?.GetMetadata(parent.Id));
                }
                catch (Exception ex)
                {
                    Logging.WriteError("Unable to determine default metadata for " + itemName, ex);
                }

                // Upload step run inside the progress job. It uploads with AllowAdoptVersion and
                // the metadata computed above. It then makes the new item id the only entry of
                // AutoselectNodes and asks the connection to update the cache of the target
                // folder.
                Action<IProgressParentWindow, BaseItem, string, string> upload =
                    (IProgressParentWindow win, BaseItem p, string localFile, string dmsName) =>
                    {
                        string newItemId = parent.Connection.UploadNewFile(win.Progress, p.Id, localFile, dmsName, metadata, FileSystemEditOptions.AllowAdoptVersion);

                        view.AutoselectNodes?.Clear();
                        view.AutoselectNodes?.Add(newItemId);

                        parent.Connection.UpdateCache(p.Id);
                    };

                try
                {
                    // The lambda passes parent, the temp file and the chosen name, so the upload
                    // writes into parent under itemName.
                    ProgressWrapper.RunJob(view.Window, tr._("Uploading file"),
                        (IProgressParentWindow win) => upload.Invoke(win, parent, origFile, itemName));
                }
                catch (Exception ex)
                {
                    // A lost session ends the action quietly, whether it is thrown directly or as
                    // the inner exception of a ContainerException. Every other error gets a
                    // message with the unwrapped text.
                    if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                        return;
                    Message.Error(view.Window, 34, ex, null, tr._("Uploading a file to the DMS-System aborted! {0}", ex.Unwrap().Message));
                }
                // Reached after a successful upload or after a reported failure. The session-lost
                // path returns before this point.
                try
                {
                    File.Delete(origFile);
                }
                catch (Exception ex)
                {
                    Message.Error(view.Window, 35, ex, null, tr._("File '{0}' could not be deleted. {1}", origFile, ex.Unwrap().Message));
                }
            }
        }

        /// <summary>
        /// Uploads one or more files chosen in a multi-select file dialog into parent.
        /// Search-result parents are ignored because they are not real folders for new files.
        /// </summary>
        public static void ActionAddFile(IFileSystemView view, BaseItem parent, IFSExtension fsExtension = null)
        {
            if (parent is SearchResultItem)
                return;
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = tr._("All files") + " (*.*)|*.*";
            fd.Multiselect = true;
            // Continues only on OK with at least one file name. Cancel, or an empty selection,
            // does nothing.
            if (fd.ShowDialog(view.Window) == DialogResult.OK && fd.FileNames.Length > 0)
            {
                // The auto-select list is emptied before the job and then passed to UploadFiles,
                // so it only refers to this upload.
                view.AutoselectNodes?.Clear();

                // One UploadFile per chosen path, each with AllowAdoptVersion set in its options.
                BgJobs.UploadFile[] fileUploads = new BgJobs.UploadFile[fd.FileNames.Length];
                for (int i = 0; i < fd.FileNames.Length; i++)
                {
                    fileUploads[i] = new BgJobs.UploadFile();
                    fileUploads[i].FullPath = fd.FileNames[i];
                    fileUploads[i].Options = FileSystemEditOptions.AllowAdoptVersion;
                    // Size and timestamps are filled only when the file exists and its info can be
                    // read. Any exception leaves them at their default values and the file is
                    // still uploaded.
                    try
                    {
                        FileInfo fInfo = new FileInfo(fd.FileNames[i]);
                        if (fInfo.Exists)
                        {
                            fileUploads[i].Size = fInfo.Length;
                            fileUploads[i].Created = fInfo.CreationTime;
                            fileUploads[i].Modified = fInfo.LastWriteTime;
                        }
                    }
                    catch (Exception)
                    {
                        //Do nothing
                    }
                }
                // ToArray hands the job a new array holding the same UploadFile objects. No upload
                // flags are set, and the extension is forwarded as given.
                ProgressWrapper.RunJob(view.Window, tr.C_("ContextMenu", "Add file"), (IProgressParentWindow win)
                    => BgJobs.UploadFiles(win, parent, fileUploads.ToArray(), BgJobs.UploadFlags.None, view.AutoselectNodes, fsExtension));
            }
        }

        /// <summary>
        /// Opens the scan window for parent and uploads each scanned result into it through the
        /// callback given to ScanFileSourceModel. Five weak event handlers tear down the window and
        /// both models when a close is reported, the session is lost, or the parent is removed or
        /// loses edit permission. cleanUpEvents detaches all five handlers in every teardown path.
        /// </summary>
        public static void ActionScanFile(IFileSystemView view, BaseItem parent, IFSExtension fsExtension = null)
        {
            if (parent is SearchResultItem)
                return;

            ICredentialItem item;
            // Scanning needs the EditItem credential on the parent. A parent that is not an
            // ICredentialItem is refused with the same message.
            if ((item = parent as ICredentialItem) == null || !item.Credentials.Contains(Credential.EditItem))
            {
                Message.ErrorBox(view.Window, tr._("Unable to start scanning"));
                return;
            }
            // keepAllowed and adoptAllowed reflect the parent's credentials when the window opens.
            // They are passed to the source model together with parent.
            bool keepAllowed = true;
            bool adoptAllowed = true;
            if (item != null)
            {
                keepAllowed = item.Credentials.Contains(Credential.CreateVersion);
                adoptAllowed = item.Credentials.Contains(Credential.AllowAdoptVersion);
            }

            // Callback the source model invokes with an upload file and the user's adopt-version
            // and OCR choices. It builds the upload flags and starts an upload job for that single
            // file.
            ScanFileSourceModel dataSrcModel = new ScanFileSourceModel((uf, adoptVersion, useOcr) => {
                BgJobs.UploadFlags uploadFlags = BgJobs.UploadFlags.None;
                ICredentialItem localItem;
                // The CreateVersion credential is read again at callback time instead of reusing
                // keepAllowed. A permission change after the window opened is therefore taken into
                // account.
                bool keep = (localItem = parent as ICredentialItem) != null && localItem.Credentials.Contains(Credential.CreateVersion);
                // CreateVersion is set only when the user asked to adopt and the parent still
                // permits creating versions. Example: with adoptVersion true and keep false, no
                // CreateVersion flag is set, the file still uploads, and the error below follows.
                if (adoptVersion && keep)
                    uploadFlags = uploadFlags | BgJobs.UploadFlags.CreateVersion;
                if (useOcr)
                    uploadFlags |= BgJobs.UploadFlags.DoOcr;
                // DoOcrNoVersion is added in every case, whatever useOcr is.
                uploadFlags |= BgJobs.UploadFlags.DoOcrNoVersion;

                view.AutoselectNodes?.Clear();
                // The upload file always carries AllowAdoptVersion in its own options, whatever
                // upload flags were chosen above.
                uf.Options |= FileSystemEditOptions.AllowAdoptVersion;

                ProgressWrapper.RunJob(view.Window, tr._("Uploading file"),
                    (IProgressParentWindow win) => BgJobs.UploadFiles(win, parent, new BgJobs.UploadFile[] { uf }, uploadFlags, view.AutoselectNodes, fsExtension));

                // Checked after RunJob has been called, so the message follows an upload that went
                // ahead without the version flag.
                if (adoptVersion && !keep)
                {
                    Logging.WriteError("Adopting versions is not allowed");
                    Message.ErrorBox(view.Window, tr._("Unable to keep file as version"));
                }
            }, keepAllowed, adoptAllowed, parent);

            // When no new model preview can be created, the scan window already on screen is shown
            // instead. The source model built above is then disposed because nothing will use it.
            if (!MelnoTec.Scanning.ScanGui.Models.ScanWindowModel.CanCreateModelPreview())
            {
                MelnoTec.Scanning.ScanGui.Models.ScanWindowModel.ShowCurrentScanWindow();
                dataSrcModel.Dispose();
                return;
            }

            // Extended logging is read from the general configuration and passed to the scan
            // window model.
            bool extLog = ConfigManager.Instance.General.ExtendedLogging.Value;

            MelnoTec.Scanning.ScanGui.ScanWindow scanWin = new MelnoTec.Scanning.ScanGui.ScanWindow();
            // Create returns null when the model cannot be built. The source model is then
            // disposed and no window is shown.
            MelnoTec.Scanning.ScanGui.Models.ScanWindowModel scanModel = MelnoTec.Scanning.ScanGui.Models.ScanWindowModel.Create(scanWin, dataSrcModel, view.Window, Helper.ConfigPath, Helper.GetLanguageSettings().ClientLanguage, extLog, false);
            if(scanModel == null)
            {
                scanWin = null;
                dataSrcModel.Dispose();
                return;
            }
            scanWin.DataContext = scanModel;

            // Set by the source model's WindowCloseStateChanged event. Once it is true, a close of
            // the scan window itself no longer runs onClosed.
            bool closeState = false;

            // The handlers are declared as null first. This lets cleanUpEvents and the handlers
            // below capture each other before they are assigned.
            EventHandler<EventArgs> onCloseStateChanged = null;
            EventHandler<EventArgs> onClosed = null;
            EventHandler<EventArgs> onScanWindowClosed = null;
            EventHandler<SessionLostEventArgs> onSessionLost = null;
            EventHandler<DMSItemNotificationEventArgs> onItemNotification = null;

            // Each removal has its own try block. One failure is logged and does not stop the
            // remaining handlers from being detached.
            Action cleanUpEvents = () =>
            {
                try { WeakEventManager<ScanFileSourceModel, EventArgs>.RemoveHandler(dataSrcModel as ScanFileSourceModel, "WindowCloseStateChanged", onCloseStateChanged); }
                catch (Exception ex) { Logging.WriteException(ex); }
                try { WeakEventManager<ScanFileSourceModel, EventArgs>.RemoveHandler(dataSrcModel as ScanFileSourceModel, "WindowClosed", onClosed); }
                catch (Exception ex) { Logging.WriteException(ex); }
                try { WeakEventManager<MelnoTec.Scanning.ScanGui.Models.ScanWindowModel, EventArgs>.RemoveHandler(scanModel, "WindowClosed", onScanWindowClosed); }
                catch (Exception ex) { Logging.WriteException(ex); }
                try { WeakEventManager<SystemConnection, SessionLostEventArgs>.RemoveHandler(parent.Connection, "SessionLost", onSessionLost); }
                catch (Exception ex) { Logging.WriteException(ex); }
                try { WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.RemoveHandler(parent.Connection, "ItemNotifications", onItemNotification); }
                catch (Exception ex) { Logging.WriteException(ex); }
            };

            onCloseStateChanged = (s, e) =>
            {
                closeState = true;
            };
            // Normal close path. It reactivates the main window, detaches all handlers and
            // disposes both models, ignoring disposal errors. The captured locals are set to null
            // so later handlers see that the window is gone.
            onClosed = (s, e) =>
            {
                view.MainWindowActivate();
                cleanUpEvents.Invoke();
                try { dataSrcModel?.Dispose(); } catch { }
                dataSrcModel = null;

                try { scanModel?.Dispose(); } catch { }
                scanModel = null;
                scanWin = null;
            };

            // Handlers are removed first, so close events raised afterwards no longer reach them.
            // The window is then closed with its content discarded and no error text.
            onSessionLost = (s, e) =>
            {
                //Remove all events
                cleanUpEvents.Invoke();
                // A null scanModel means another teardown path already ran, so there is nothing
                // left to close or dispose.
                if (scanModel != null)
                {
                    try { scanModel?.CloseAndDiscard(null); } catch { }
                    try { scanModel?.Dispose(); } catch { }
                    try { dataSrcModel?.Dispose(); } catch { }

                    scanModel = null;
                    scanWin = null;
                    dataSrcModel = null;
                }
            };

            // Examines a batch of server notifications for the parent folder only. Removal of the
            // parent, or loss of EditItem on it, sets an error text. When several match, the last
            // one processed decides the text.
            onItemNotification = (s, e) =>
            {
                string errorCode = string.Empty;
                foreach (DMSItemNotification n in e.Notifications)
                {
                    switch (n.Type)
                    {
                        case DMSItemNotification.NotificationType.RemovedItem:
                            if (n.ItemId == parent.Id)
                                errorCode = tr._("Unable to continue because the item has been removed.");
                            break;
                        // Credentials are read again from parent. The scan ends only if parent is
                        // no longer an ICredentialItem or now lacks EditItem.
                        case DMSItemNotification.NotificationType.PermitsChanged:
                            if (n.ItemId == parent.Id)
                            {
                                ICredentialItem currentCredentials = parent as ICredentialItem;
                                if (currentCredentials == null || !currentCredentials.Credentials.Contains(Credential.EditItem))
                                    errorCode = tr._("Unable to continue since you do not have the necessary permission.");
                            }
                            break;
                    }
                }

                // A non-empty text closes the scan window, passing that text to CloseAndDiscard,
                // and disposes both models as the session-lost path does.
                if (!string.IsNullOrEmpty(errorCode))
                {
                    //Remove all events
                    cleanUpEvents.Invoke();
                    try { scanModel?.CloseAndDiscard(errorCode); }
                    catch (Exception ex) { Logging.WriteException(ex); }
                    try { scanModel.Dispose(); } catch { }
                    try { dataSrcModel.Dispose(); } catch { }
                    scanModel = null;
                    scanWin = null;
                    dataSrcModel = null;
                }
            };

            // A close of the scan window itself tears everything down only if the source model has
            // not already reported a close state.
            onScanWindowClosed = (s, e) =>
            {
                if (!closeState)
                    onClosed?.Invoke(s, e);
            };

            // Subscriptions go through WeakEventManager, so the connection and the models hold no
            // strong references to these listeners. Events are matched by name, so each string
            // must equal the event's declared name.
            WeakEventManager<ScanFileSourceModel, EventArgs>.AddHandler(dataSrcModel as ScanFileSourceModel, "WindowCloseStateChanged", onCloseStateChanged);
            WeakEventManager<ScanFileSourceModel, EventArgs>.AddHandler(dataSrcModel as ScanFileSourceModel, "WindowClosed", onClosed);
            WeakEventManager<MelnoTec.Scanning.ScanGui.Models.ScanWindowModel, EventArgs>.AddHandler(scanModel, "WindowClosed", onScanWindowClosed);
            WeakEventManager<SystemConnection, SessionLostEventArgs>.AddHandler(parent.Connection, "SessionLost", onSessionLost);
            WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.AddHandler(parent.Connection, "ItemNotifications", onItemNotification);

            // After Show the method ends. Everything that happens afterwards, including cleanup,
            // is driven by the handlers registered above.
            scanWin.Show();
        }

        /// <summary>
        /// Recomputes default metadata for files that share one parent, in a progress job.
        /// </summary>
        public static void ActionUpdateMetadata(IParentWindow pwin, List<BaseItem> items, IFSExtension fsExtension)
        {
            // A null or empty list does nothing.
            if (items == null || items.Count == 0)
                return;
            // Every item must have the same Parent as the first item, otherwise the action ends
            // silently. Example: two files from different folders cause no update and no message.
            if (items.Any((BaseItem a) => { return a.Parent != items.FirstOrDefault()?.Parent; }))
                return;
            try
            {
                // The shared parent is passed along with the items and the extension. Errors are
                // logged and shown with the unwrapped message.
                ProgressWrapper.RunJob(pwin, tr._("Updating default metadata"),
                    (IProgressParentWindow win) => BgJobs.UpdateMetadata(win.Progress, items, items.FirstOrDefault()?.Parent, fsExtension));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(pwin, tr._("Metadata update aborted! {0}", ex.Unwrap().Message));
            }
        }

        /// <summary>
        /// Asks a type-specific confirmation for a single item or a count-based one for several.
        /// For a single checked-out file it stops the checkout first, then runs RemoveItems in a
        /// progress window with the NoAutoClose and CanCancel options.
        /// </summary>
        public static void ActionDelete(IParentWindow pwin, List<BaseItem> items)
        {
            if (items == null || items.Count == 0)
                return;
            if (items.Count == 1)
            {
                if (items[0] is FileItem)
                {
                    // Any answer except Yes cancels, including closing the question box.
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete file '{0}'?", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                        return;
                    // Only the single-file case looks for a checkout. In a multi-item delete no
                    // checkout is looked up here.
                    Checkout co = CheckoutManager.FindCheckout(items[0]);
                    if (co != null)
                    {
                        // A second Yes is needed to stop the checkout. Stop is called with false,
                        // and if it fails the delete is abandoned with a message.
                        if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Unable to delete file '{0}'. The file is checked out.", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                            return;
                        try
                        {
                            co.Stop(pwin, false);
                        }
                        catch (Exception ex)
                        {
                            Message.ErrorBox(pwin, tr._("Unable to delete file. The checkout could not be closed. {0}", ex.Unwrap().Message));
                            return;
                        }
                    }
                }
                else if (items[0] is FolderItem)
                {
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete folder '{0}'?", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                        return;
                }
                else
                {
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete item '{0}'?", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                        return;
                }
            }
            else
            {
                // Several items get one question showing the count, whatever their types are.
                if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete '{0}' items?", items.Count)) != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            ProgressWrapper.RunJob(pwin, tr._("Deleting item(s)"), (IProgressParentWindow win) => BgJobs.RemoveItems(win, items),
                ProgressWindow.Options.NoAutoClose | ProgressWindow.Options.CanCancel);
        }

        /// <summary>
        /// Permanent removal, with warnings built from fresh server data. A single file is warned
        /// about lost versions or an archive that cannot be restored. Several items get a combined
        /// warning covering all files among them. Checkout handling for a single file matches
        /// ActionDelete, and DestroyItems runs in a cancellable progress job.
        /// </summary>
        public static void ActionDestroy(IParentWindow pwin, List<BaseItem> items, string comment = null)
        {
            if (items == null || items.Count == 0)
                return;
            if (items.Count == 1)
            {
                if (items[0] is FileItem)
                {
                    string question1 = tr._("Really delete file '{0}'?", items[0].Name);
                    // A direct server call made before the question is shown, to read the archive
                    // state and the highest version.
                    FileDataInfo file = items[0].Connection.GetFile(items[0].Id);
                    string question2 = string.Empty;
                    // The archive state takes precedence. An archived file gets only the "cannot
                    // be restored" sentence even if it has versions. A non-archived file whose
                    // MaxVersion is not zero gets the versions sentence; otherwise only the first
                    // sentence is shown.
                    if (file.Archived.HasValue)
                        question2 = tr._("This file cannot be restored.");
                    else if (new CKVersion(file.MaxVersion) != CKVersion.Zero)
                        question2 = tr._("All versions will be deleted.");
                    // The second sentence, when present, is appended on a new line of the same
                    // question.
                    string question = (string.IsNullOrWhiteSpace(question2))
                        ? question1
                        : question1 + "\n" + question2;
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, question) != System.Windows.MessageBoxResult.Yes)
                        return;
                    Checkout co = CheckoutManager.FindCheckout(items[0]);
                    if (co != null)
                    {
                        if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Unable to delete file '{0}'. The file is checked out.", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                            return;
                        try
                        {
                            co.Stop(pwin, false);
                        }
                        catch (Exception ex)
                        {
                            Message.ErrorBox(pwin, tr._("Unable to delete file. The checkout could not be closed. {0}", ex.Unwrap().Message));
                            return;
                        }
                    }
                }
                else if (items[0] is FolderItem)
                {
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete folder '{0}'?", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                        return;
                }
                else
                {
                    if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, tr._("Really delete item '{0}'?", items[0].Name)) != System.Windows.MessageBoxResult.Yes)
                        return;
                }
            }
            else
            {
                // Only the multi-item case needs these flags. Both stay false when the selection
                // holds no files.
                bool containsFiles = false;
                bool containsArchived = false;

                // Only FileItems are queried, in one GetFiles call on the first file's connection.
                // Folders and other items add nothing to the warning.
                IEnumerable<FileItem> fileItems = items.OfType<FileItem>();
                if (fileItems != null && fileItems.Any())
                {
                    var firstFile = fileItems.First();

                    FileDataInfo[] fileInfos = firstFile.Connection.GetFiles(fileItems.Select(i => i.Id).ToArray());
                    // containsFiles counts only non-archived files with versions, the same rule as
                    // for a single file. Example: one archived file and one file with versions set
                    // both flags, which selects the combined sentence.
                    containsFiles = fileInfos.Any(a => !a.Archived.HasValue && new CKVersion(a.MaxVersion) != CKVersion.Zero);
                    containsArchived = fileInfos.Any(a => a.Archived.HasValue);
                }

                string question1 = tr._("Really delete '{0}' items?", items.Count);
                string question2 = string.Empty;
                if (containsFiles && containsArchived)
                    question2 = tr._("All versions will be deleted and archived files cannot be restored.");
                else if (containsFiles)
                    question2 = tr._("All versions will be deleted.");
                else if (containsArchived)
                    question2 = tr._("Archived files cannot be restored.");

                string question = (string.IsNullOrWhiteSpace(question2))
                    ? question1
                    : question1 + "\n" + question2;

                if (Message.Question(pwin, System.Windows.MessageBoxImage.Warning, question) != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            ProgressWrapper.RunJob(pwin, tr._("Deleting item(s)"), (IProgressParentWindow win) => BgJobs.DestroyItems(win, items),
                ProgressWindow.Options.NoAutoClose | ProgressWindow.Options.CanCancel);
        }

        /// <summary>
        /// No checks are made here; the items go to BgJobs.CompareFiles as given.
        /// </summary>
        public static void ActionCompareFiles(IParentWindow pwin, List<BaseItem> items)
        {
            //Do the long work within a background job
            ProgressWrapper.RunJob(pwin, tr._("Preparing comparison of files"),
                (IProgressParentWindow win) => BgJobs.CompareFiles(win, items));
        }

        /// <summary>
        /// The view is passed to the job together with the items, and the view's window owns the
        /// progress display.
        /// </summary>
        public static void ActionConvertToPdf(IFileSystemView view, List<BaseItem> items)
        {
            ProgressWrapper.RunJob(view.Window, tr._("Preparing conversion to PDF"),
                (IProgressParentWindow win) => BgJobs.ConvertToPdf(win, view, items));
        }

        /// <summary>
        /// Collects the checkouts of items that allow stopping and actually have one. Other items
        /// are skipped, unlike ActionEditFiles, where one unsuitable item cancels everything.
        /// </summary>
        public static void ActionStopCheckouts(IParentWindow pwin, List<BaseItem> items)
        {
            List<Checkout> cos = new List<Checkout>();

            //Stop checkouts
            foreach (BaseItem item in items)
            {
                IActionItem actionItem = item as IActionItem;
                if (actionItem != null && actionItem.CanStopCheckout)
                {
                    Checkout c = CheckoutManager.FindCheckout(item);
                    if (c != null)
                        cos.Add(c);
                }
            }

            try
            {
                // All found checkouts are closed in a single CloseCheckouts call. Any error gets
                // one message for the whole batch.
                if (cos.Count > 0)
                    CheckoutManager.CloseCheckouts(pwin, cos.ToArray());
            }
            catch (Exception ex)
            {
                Message.Error(pwin, 93, ex, null,
                    tr._("Revert of checkout items failed."));
            }
        }

        /// <summary>
        /// Prepares and shows the new-version dialog for files in one folder. It validates the
        /// items and can prefill metadata from the extension. It then fetches folder, file data and
        /// latest versions and locks the files. The user may drop files that could not be locked,
        /// have pending checkout changes, or come from packages. For a single package file its
        /// subfiles are locked and resolved, then NewVersionModel is built. All locks are released
        /// at the end whatever happens.
        /// </summary>
        public static void ActionCreateVersion(IParentWindow pwin, List<BaseItem> items, IFSExtension fsExtension = null)
        {
            if (items == null || items.Count == 0)
                return;
            // Every item must allow versioning and share the same ParentId. The first mismatch
            // ends the action silently.
            string parentId = string.Empty;
            foreach (BaseItem item in items)
            {
                IActionItem actionItem = item as IActionItem;
                if (actionItem == null || !actionItem.CanCreateVersion)
                    return;
                // parentId is compared only once it is non-empty, so the first item just sets it.
                // Example: parents A, A, B return at the third item.
                if (!string.IsNullOrEmpty(parentId) && actionItem.ParentId != parentId)
                    return;
                parentId = actionItem.ParentId;
            }

            Dictionary<string, string> prefillMetadata = null;

            if (fsExtension != null)
            {
                //Compute expression value if extension is set
                try
                {
                    // The job assigns prefillMetadata, which is read when the version model is
                    // built. A failure here cancels the whole action before any lock is taken.
                    ProgressWrapper.RunJob(pwin, tr._("Updating metadata"),
                        (IProgressParentWindow win) => prefillMetadata = fsExtension.GetMetadata(parentId));
                }
                catch (Exception ex)
                {
                    if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                        return;
                    Message.Error(pwin, 31, ex, null,
                        tr._("Loading of default values failed. {0}", ex.Unwrap().Message));
                    return;
                }
            }

            FolderInfo folder = null;
            // Duplicate FileIds collapse to one entry, so fileInfos can be shorter than items.
            HashSet<string> fileIds = new HashSet<string>();
            Dictionary<string, EntryLock> locksIndividual = new Dictionary<string, EntryLock>();
            Action prepareVersioning;
            foreach (BaseItem item in items)
            {
                if (item is IActionItem == false)
                    continue;
                fileIds.Add((item as IActionItem).FileId);
            }

            // Replaced by the result of GetFiles inside prepareVersioning; only an early failure
            // leaves this empty array in place.
            FileDataInfo[] fileInfos = new FileDataInfo[fileIds.Count];
            Dictionary<string, VersionInfo> versions = new Dictionary<string, VersionInfo>();
            EntryLock groupLock = null;
            // Counts files whose individual lock failed. It is decremented as warnings are shown,
            // so each checkbox states how many failures remain.
            int versionLockCount = 0;

            // Runs inside the progress job. All its results go into the locals captured above,
            // which the code after RunJob reads.
            prepareVersioning = delegate
            {
                folder = items[0].Connection.GetFolder(parentId);
                fileInfos = items[0].Connection.GetFiles(fileIds.ToArray());
                // Files whose MaxVersion is zero have no version to fetch. Ids take the form
                // "id version" (VersionGroupItem.IdSeparator).
                string[] versionIds = fileInfos.Where(a => { return !new CKVersion(a.MaxVersion).IsZero; }).Select(a => { return a.Id + VersionGroupItem.IdSeparator + a.MaxVersion; }).ToArray();
                if (versionIds.Length > 0)
                {
                    // Several entries for one id keep the highest version according to CKVersion.
                    // Example: if both 1.2 and 1.10 came back, the one CKVersion ranks higher
                    // wins.
                    IEnumerable<VersionInfo> versionInfos = items[0].Connection.GetVersions(versionIds, true);
                    if (versionInfos != null)
                    {
                        foreach (VersionInfo version in versionInfos)
                        {
                            if (!versions.ContainsKey(version.Id))
                                versions[version.Id] = version;
                            else if (new CKVersion(version.Version).IsHigher(new CKVersion(versions[version.Id].Version)))
                                versions[version.Id] = version;
                        }
                    }
                }
                // First tries one lock over all files at once. A null result means the group lock
                // failed.
                groupLock = items[0].Connection.AcquireLock(fileIds.ToArray(), true, false);

                //If group lock failed, fallback to individual locks
                if (groupLock == null)
                {
                    // Fallback: each file is locked on its own. Failures are only counted;
                    // successes are stored by file id so ReleaseLocks can free them.
                    foreach(var fileId in fileIds) {
                        EntryLock el = items[0].Connection.AcquireLock(fileId, true);
                        if (el == null)
                            versionLockCount++;
                        else
                            locksIndividual[fileId] = el;
                    }
                }
            };

            try
            {
                ProgressWrapper.RunJob(
                    pwin, tr._("Update for version creation"),
                    delegate { prepareVersioning(); } );
            }
            catch (Exception ex)
            {
                // This catch lies outside the try/finally below, so any locks taken before the
                // failure are released here.
                ReleaseLocks(locksIndividual, groupLock);
                if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                    return;
                Message.Error(pwin, 31, ex, null,
                    tr._("Preparation for versioning failed. {0}", ex.Unwrap().Message));
                return;
            }
            try
            {
                // Runs only when the group lock failed and at least one individual lock failed.
                // Locked files are kept. Each unlocked file gets a warning unless the user ticked
                // the ignore box, and unlocked files are dropped either way.
                if (groupLock == null && versionLockCount > 0)
                {
                    List<FileDataInfo> fileDataInfos = new List<FileDataInfo>();
                    bool doWarnForIndividually = false;

                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        if (locksIndividual.ContainsKey(fileInfos[i].Id))
                        {
                            fileDataInfos.Add(fileInfos[i]);
                            continue;
                        }

                        if (!doWarnForIndividually)
                        {
                            // Decremented before the dialog is built, so the checkbox names the
                            // failures still to come. Example: with 3 failed locks the first
                            // dialog offers to ignore 2 others, the second offers 1, and the third
                            // hides the box.
                            versionLockCount--;
                            SimpleTaskDialogModel m = new SimpleTaskDialogModel(tr._("Lock of whole group failed"));

                            if (fileInfos[i].Lock != null)
                            {
                                m.AddControl(new SimpleTaskLabel()
                                {
                                    Text = tr._("'{0}' is locked by '{1}'", fileInfos[i].Name, fileInfos[i].Lock.LockedBy),
                                    Description = tr._("There are several possible reasons for this.")
                                });
                            }
                            else
                            {
                                m.AddControl(new SimpleTaskLabel()
                                {
                                    Text = tr._("Pessimistic locking for '{0}' failed", fileInfos[i].Name),
                                    Description = tr._("There are several possible reasons for this.")
                                });
                            }
                            m.AddControl(new SimpleTaskInfoButton()
                            {
                                Text = tr._("Show data of the file"),
                                Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                Infos = Helper.GenFileDataHtml(fileInfos[i], items[0].Connection),
                                Result = SimpleTaskResult.Custom
                            });
                            if (versionLockCount > 0)
                            {
                                m.CheckBoxText = tr.P_(
                                    "Ignore for '{0}' other file",
                                    "Ignore for '{0}' other files",
                                    versionLockCount,
                                    versionLockCount);
                                m.CheckBoxVisible = true;
                            }
                            else
                            {
                                m.CheckBoxVisible = false;
                            }

                            SimpleTaskDialog d = new SimpleTaskDialog() { DataContext = m };

                            pwin.HostDialog(d);

                            // Abort empties the list, which leads to the early return below. Any
                            // other result just skips this file.
                            if (m.Result == SimpleTaskResult.Abort)
                            {
                                fileDataInfos.Clear();
                                break;
                            }

                            // A ticked box suppresses the warnings for the rest of this loop.
                            doWarnForIndividually = m.CheckBoxChecked;
                        }
                    }
                    fileInfos = fileDataInfos.ToArray();
                }

                // Nothing is left to version, for example after Abort or when no lock succeeded.
                // The finally block still runs.
                if (fileInfos.Length == 0)
                    return;

                //Check for checkouts that are not updated and ask user
                {
                    // Second filter. Files whose checkout still waits for a file release, or was
                    // modified after its last update, need a decision. Files without a checkout
                    // pass unchanged.
                    List<FileDataInfo> unmodifiedFiles = new List<FileDataInfo>();
                    bool? unmodifiedIgnoreRes = null;
                    // Counts every file needing a decision, so the checkbox can say how many
                    // others remain.
                    int unmodCount = fileInfos.Count ((FileDataInfo a) =>
                    {
                        Checkout co = CheckoutManager.FindCheckout(items[0].Connection, a.Id);
                        return co != null && (co.WaitsForFileRelease || co.LastUpdate < co.LastModificationTime);
                    });
                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        Checkout co = CheckoutManager.FindCheckout(items[0].Connection, fileInfos[i].Id);
                        // The test here is the exact opposite of the one used to count unmodCount.
                        if (co == null || (co.WaitsForFileRelease == false && co.LastUpdate >= co.LastModificationTime))
                        {
                            unmodifiedFiles.Add(fileInfos[i]);
                        }
                        else if (unmodifiedIgnoreRes.HasValue)
                        {
                            // Once the user ticked the box, the stored answer applies to the
                            // remaining flagged files. false keeps them and true drops them.
                            if (!unmodifiedIgnoreRes.Value)
                            {
                                unmodifiedFiles.Add(fileInfos[i]);
                            }
                        }
                        else
                        {
                            SimpleTaskDialogModel m = new SimpleTaskDialogModel(tr._("Lock of whole group failed"));

                            if (co.WaitsForFileRelease)
                                m.AddControl(new SimpleTaskLabel() { Text = tr._("There is an outstanding action for checkout '{0}'.", fileInfos[i].Name), Description = tr._("There are several possible reasons for this.") });
                            else
                                m.AddControl(new SimpleTaskLabel() { Text = tr._("Checkout '{0}' is not up to date with the changes in the file.", fileInfos[i].Name), Description = tr._("There are several possible reasons for this.") });

                            m.AddControl(new SimpleTaskInfoButton()
                            {
                                Text = tr._("Show data of the checkout"),
                                Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                Infos = Helper.GenFileDataHtml(fileInfos[i], items[0].Connection),
                                Result = SimpleTaskResult.Yes
                            });
                            // The info button returns Yes and this button returns Custom. Yes
                            // keeps the file. Any other non-Abort result drops it, and Abort stops
                            // everything.
                            m.AddControl(new SimpleTaskButton()
                            {
                                Text = tr._("Cancel"),
                                Description = tr._("Stop the operation."),
                                Result = SimpleTaskResult.Custom
                            });

                            // Decremented before the text is built, so it counts only the flagged
                            // files after this one.
                            unmodCount--;
                            if (unmodCount > 0)
                            {
                                m.CheckBoxText = tr.P_(
                                    "Ignore for '{0}' other file",
                                    "Ignore for '{0}' other files",
                                    unmodCount,
                                    unmodCount);
                                m.CheckBoxVisible = true;
                            }
                            else
                            {
                                m.CheckBoxVisible = false;
                            }

                            SimpleTaskDialog d = new SimpleTaskDialog() { DataContext = m };

                            pwin.HostDialog(d);

                            if (m.Result == SimpleTaskResult.Abort)
                            {
                                unmodifiedFiles.Clear();
                                break;
                            }
                            else if (m.Result == SimpleTaskResult.Yes)
                            {
                                // With the box ticked, Yes stores false and the remaining flagged
                                // files are kept without asking. Any other non-Abort choice stores
                                // true, so they are dropped.
                                if (m.CheckBoxChecked)
                                    unmodifiedIgnoreRes = false;
                                unmodifiedFiles.Add(fileInfos[i]);
                            }
                            else
                            {
                                if (m.CheckBoxChecked)
                                    unmodifiedIgnoreRes = true;
                            }
                        }
                    }

                    // Third filter, applied only when more than one file remains. Files with
                    // GroupData come from packages and cannot be updated in a batch. They are
                    // removed whether the user confirms or ticks the box, and Abort empties the
                    // list. A single package file skips this step and is handled below.
                    if (unmodifiedFiles.Count > 1)
                    {
                        // Recounted over the files still remaining, for the checkbox numbers.
                        unmodCount = unmodifiedFiles.Count((a) => { return a.GroupData?.Length > 0; });
                        bool groupDataIgnoreRes = false;

                        //Unzipped package files cannot adopt versions
                        foreach (FileDataInfo unmodifiedFile in unmodifiedFiles.ToArray())
                        {
                            // The loop walks a copy made by ToArray, because it removes entries
                            // from unmodifiedFiles while iterating.
                            if (unmodifiedFile.GroupData?.Length > 0)
                            {
                                if (groupDataIgnoreRes)
                                {
                                    unmodifiedFiles.Remove(unmodifiedFile);
                                }
                                else
                                {
                                    SimpleTaskDialogModel m = new SimpleTaskDialogModel(tr._("Lock of whole group failed"));
                                    m.AddControl(new SimpleTaskLabel() { Text = tr._("Files from zipped packages cannot be updated."), Description = tr._("New files have to be added.") });
                                    m.AddControl(new SimpleTaskInfoButton()
                                    {
                                        Text = tr._("Show data of the checkout"),
                                        Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                        Infos = Helper.GenFileDataHtml(unmodifiedFile, items[0].Connection),
                                        Result = SimpleTaskResult.Custom
                                    });

                                    unmodCount--;
                                    if (unmodCount > 0)
                                    {
                                        m.CheckBoxText = tr.P_(
                                            "Ignore for '{0}' other file",
                                            "Ignore for '{0}' other files",
                                            unmodCount,
                                            unmodCount);
                                        m.CheckBoxVisible = true;
                                    }
                                    else
                                    {
                                        m.CheckBoxVisible = false;
                                    }

                                    SimpleTaskDialog d = new SimpleTaskDialog() { DataContext = m };

                                    pwin.HostDialog(d);

                                    if (m.Result == SimpleTaskResult.Abort)
                                    {
                                        unmodifiedFiles.Clear();
                                        break;
                                    }
                                    // Every non-Abort result removes the package file; the dialog
                                    // only informs the user.
                                    unmodifiedFiles.Remove(unmodifiedFile);
                                    groupDataIgnoreRes = m.CheckBoxChecked;
                                }
                            }
                        }
                    }

                    fileInfos = unmodifiedFiles.ToArray();
                }
                
                if (fileInfos.Length == 0)
                    return;

                //Create version view model
                List<NewVersionModel.VersionData> fileList = new List<NewVersionModel.VersionData>();
                // Each file gets its latest VersionInfo if one was fetched, and null for files
                // whose MaxVersion is zero. The common folder is attached as well.
                fileList.AddRange(fileInfos.Select(f =>
                {
                    versions.TryGetValue(f.Id, out VersionInfo last);
                    return new NewVersionModel.VersionData(f, last, folder);
                }));

                // Exactly one file left, and it is a package: its subfiles must be locked and
                // brought up to date before the dialog opens.
                if (fileInfos.Length == 1)
                {
                    FileDataInfo fileItem = fileInfos[0];
                    GroupData[] groupData = fileItem.GroupData;
                    if (groupData != null && groupData.Length > 0)
                    {
                        SystemConnection connection = items[0].Connection;
                        Dictionary<string, FolderInfo> folders = new Dictionary<string, FolderInfo>();
                        string sampleMessage = null;
                        // Folder cache seeded with the common folder, so subfiles in the same
                        // folder need no extra GetFolder call.
                        folders[folder.Id] = folder;

                        // Runs in a progress job. Setting sampleMessage and returning means
                        // "stop", and the message is shown once the job returns. Each subfile lock
                        // goes into locksIndividual, so the outer finally releases it too.
                        Action prepareGroup = delegate
                        {
                            // The first deleted subfile stops the preparation at once, named by
                            // its last known name.
                            foreach (GroupData group in groupData.Where(g => g.Deleted != null))
                            {
                                sampleMessage = tr._("File '{0}' cannot be updated", group.LastName);
                                return;
                            }
                            List<GroupData> updatableGroup = new List<GroupData>();
                            // Subfiles flagged DontVersion must be lockable. On failure the
                            // message names the lock holder when the server reports one, or
                            // otherwise the reason the lock could not be taken.
                            foreach (GroupData group in groupData.Where(g => g.Flags.HasFlag(SubfileFlags.DontVersion)))
                            {
                                EntryLock l = connection.AcquireLock(group.SubfileId, true);
                                if (l == null)
                                {
                                    FileDataInfo fdi = null;
                                    try { fdi = connection.GetFiles(new string[] { group.SubfileId })[0]; }
                                    catch { }

                                    if (fdi != null)
                                    {
                                        if (fdi.Lock != null)
                                        {
                                            sampleMessage = tr._("File '{0}' is locked by '{1}'", fdi.Name, fdi.Lock.LockedBy);
                                        }
                                        else
                                        {
                                            sampleMessage = tr._("File '{0}' is unlocked but still unable to lock.", fdi.Name);
                                        }
                                    }
                                    else
                                    {
                                        sampleMessage = tr._("File '{0}' cannot be locked", group.SubfileId);
                                    }
                                    return;
                                }
                                // Stored with the other individual locks, so ReleaseLocks frees it
                                // in every outcome.
                                locksIndividual[group.SubfileId] = l;

                                // Fresh info is loaded before OnLastVersion and CanCreateVersion
                                // are consulted.
                                FileItem subFile = connection.GetItem(group.SubfileId) as FileItem;
                                if (subFile == null)
                                {
                                    sampleMessage = tr._("File '{0}' not found", group.SubfileId);
                                    return;
                                }
                                subFile.UpdateInfo(false);

                                // A subfile on its last version records its name and
                                // MaxVersion.ToString(3). It is collected so its DontVersion flag
                                // is cleared after all checks pass.
                                if (subFile.OnLastVersion)
                                {
                                    group.LastName = subFile.Name;
                                    group.SubfileVersion = subFile.MaxVersion.ToString(3);
                                    updatableGroup.Add(group);
                                }
                                else
                                {
                                    // Otherwise the subfile must allow versioning. Its version is
                                    // reset to CKVersion.Zero, and it is added to fileList as a
                                    // dependent file with its own folder.
                                    if (!subFile.CanCreateVersion)
                                    {
                                        sampleMessage = tr._("Versioning of '{0}' is not allowed", subFile.Name);
                                        return;
                                    }

                                    group.LastName = subFile.Name;
                                    group.SubfileVersion = CKVersion.Zero.ToString(3);

                                    FolderInfo folderInfo = null;
                                    // Folders are looked up once per ParentId and cached. A lookup
                                    // failure ends preparation with the exception text appended.
                                    if (folders.ContainsKey(subFile.ParentId))
                                    {
                                        folderInfo = folders[subFile.ParentId];
                                    }
                                    else
                                    {
                                        try
                                        {
                                            folderInfo = connection.GetFolder(subFile.ParentId);
                                            folders[subFile.ParentId] = folderInfo;
                                        }
                                        catch (Exception ex)
                                        {
                                            sampleMessage = tr._("Unable to determine folderInfo for '{0}'", subFile.Name) + ex.Message;
                                            return;
                                        }
                                    }

                                    fileList.Add(new NewVersionModel.VersionData(subFile.DataInfo, null, folderInfo) { IsDepFile = true });
                                }

                            }
                            // Versioned subfiles get their current name. KeepCurrentVersion pins
                            // SubfileVersion to the subfile's MaxVersion and is then cleared, so
                            // the pin applies only to this version.
                            foreach (GroupData group in groupData.Where(g => !g.Flags.HasFlag(SubfileFlags.DontVersion)))
                            {
                                FileDataInfo subFileInfo = null;
                                try { subFileInfo = connection.GetFiles(new string[] { group.SubfileId })[0]; }
                                catch (Exception ex)
                                {
                                    sampleMessage = tr._("File '{0}' no not exist.", group.SubfileId) + ex.Unwrap().Message;
                                    return;
                                }
                                group.LastName = subFileInfo.Name;
                                if (group.Flags.HasFlag(SubfileFlags.KeepCurrentVersion))
                                {
                                    group.SubfileVersion = subFileInfo.MaxVersion;
                                    group.Flags &= ~SubfileFlags.KeepCurrentVersion;
                                }
                            }

                            // If a checkout group exists for this package file, its items override
                            // the names and, for versioned subfiles, the versions recorded above.
                            if (CheckoutManager.Connections.ContainsKey(connection) && CheckoutManager.Connections[connection].CheckoutGroups.ContainsKey(fileItem.Id))
                            {
                                CheckoutGroup checkoutGroup = CheckoutManager.Connections[connection].CheckoutGroups[fileItem.Id];

                                foreach (GroupData group in groupData)
                                {
                                    CheckoutGroup.Item item = checkoutGroup.Items.FirstOrDefault(a => { return a.Id == group.SubfileId; });
                                    if (item != null)
                                    {
                                        if (!group.Flags.HasFlag(SubfileFlags.DontVersion))
                                            group.SubfileVersion = item.Version.ToString(3);
                                        group.LastName = item.FileName;
                                    }
                                }
                            }

                            //We are locked, cleanup Flags
                            foreach (GroupData group in updatableGroup)
                            {
                                // Reached only when every step succeeded. The locked DontVersion
                                // subfiles on their last version lose that flag.
                                group.Flags = group.Flags & ~SubfileFlags.DontVersion;
                            }
                        };

                        try
                        {
                            ProgressWrapper.RunJob(pwin, tr._("Locking package files"),
                                (IProgressParentWindow win) => prepareGroup());
                        }
                        catch (Exception ex)
                        {
                            if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                                return;
                            Message.Error(pwin, 31, ex, null,
                                tr._("Locking of package files failed. {0}", ex.Unwrap().Message));
                            return;
                        }

                        // Errors found during the job are shown only after it returns. The finally
                        // block still releases any subfile locks already taken.
                        if (!string.IsNullOrEmpty(sampleMessage))
                        {
                            Message.ErrorBox(pwin, sampleMessage);
                            return;
                        }
                    }
                }

                if (fileList.Count > 0)
                {
                    NewVersionDialog nvd = new NewVersionDialog();
                    NewVersionModel nvm = new NewVersionModel(new WpfParentWindow(nvd), items[0].Connection, fileList, PDFConversionSource.Unrestricted, prefillMetadata);
                    // The current user's display name is compared with creator, modifier and
                    // importer names below.
                    string userName = items[0].Connection.ContentConnection.UserDisplayName;
                    // KeepDateAvailable needs the manage-times permission, and the current user
                    // must be the direct author of every file's latest state. Files on their last
                    // version are judged by the last VersionInfo; others by Modified, or Created
                    // if never modified. An import newer than that date, or any OnBehalfOf value,
                    // turns the option off. Example: one file imported after its last modification
                    // disables it for the whole dialog.
                    nvm.KeepDateAvailable = Helper.HasPermission(items[0].Connection.Configuration, DMSProperties.PermissionManageTimes)
                        && fileList.All(f => {
                            if (f.File.OnLastVersion)
                            {
                                if (f.LastVersion == null)
                                    return false;
                                if (!string.IsNullOrEmpty(f.LastVersion.CreatedOnBehalfOf))
                                    return false;
                                if (f.LastVersion.Imported != null)
                                    return false;
                                return f.LastVersion.CreatedBy == userName;
                            }
                            else
                            {
                                if (f.File.Modified != null)
                                {
                                    if (f.File.Imported != null && f.File.Imported > f.File.Modified)
                                        return false;
                                    if (!string.IsNullOrEmpty(f.File.ModifiedOnBehalfOf))
                                        return false;
                                    return f.File.ModifiedBy == userName;
                                }
                                else
                                {
                                    if (f.File.Imported != null && f.File.Imported > f.File.Created)
                                        return false;
                                    if (!string.IsNullOrEmpty(f.File.CreatedOnBehalfOf))
                                        return false;
                                    return f.File.CreatedBy == userName;
                                }
                            }
                        });

                    // ImportKeepDateAvailable uses the same permission check. Every file's latest
                    // state must be an import made directly by the current user and not followed
                    // by a later modification. A file without an import date disables it.
                    nvm.ImportKeepDateAvailable = Helper.HasPermission(items[0].Connection.Configuration, DMSProperties.PermissionManageTimes)
                        && fileList.All(f => {
                            if (f.File.OnLastVersion)
                            {
                                if (f.LastVersion?.Imported == null)
                                    return false;
                                if (!string.IsNullOrEmpty(f.LastVersion.ImportedOnBehalfOf))
                                    return false;
                                return f.LastVersion.ImportedBy == userName;
                            }
                            else
                            {
                                if (f.File.Imported == null)
                                    return false;
                                if (!string.IsNullOrEmpty(f.File.ImportedOnBehalfOf))
                                    return false;
                                if (f.File.Modified != null && f.File.Imported < f.File.Modified)
                                    return false;
                                return f.File.ImportedBy == userName;
                            }
                        });

                    // The dialog is shown only if the model accepts its initial state. The locks
                    // are released in finally after HostDialog returns.
                    if (nvm?.ValidateInitialState() == true)
                    {
                        nvd.DataContext = nvm;
                        pwin.HostDialog(nvd);
                    }
                }
            }
            finally
            {
                ReleaseLocks(locksIndividual, groupLock);
            }
        }

        /// <summary>
        /// Releases every individual lock and then the group lock, passing false to each Release
        /// call. Null entries and a null group lock are skipped.
        /// </summary>
        private static void ReleaseLocks(Dictionary<string, EntryLock> locksIndividual, EntryLock groupLock)
        {
            foreach (EntryLock l in locksIndividual.Values)
            {
                l?.Release(false);
            }
            groupLock?.Release(false);
        }

        /// <summary>
        /// Prepares archiving the same way as versioning. It checks CanArchive for every item,
        /// fetches file data and, when allowed, last-version records, then locks with the same
        /// group and per-file fallback and warning flow. ArchiveFile is shown for the files that
        /// were kept.
        /// </summary>
        public static void ActionArchiveFiles(IParentWindow pwin, List<BaseItem> items)
        {
            // The list must not be null. An empty list does nothing.
            if (items.Count == 0)
                return;
            HashSet<string> fileIds = new HashSet<string>();
            // The connection of the first item is used for every file.
            SystemConnection connection = items[0].Connection;
            foreach (BaseItem item in items)
            {
                IActionItem actionItem = item as IActionItem;
                // The first item that cannot be archived ends the action silently, before any
                // server call.
                if (actionItem == null || !actionItem.CanArchive)
                    return;
                fileIds.Add(actionItem.FileId);
            }

            FileDataInfo[] fileInfos = new FileDataInfo[fileIds.Count];
            EntryLock groupLock = null;
            Dictionary<string, EntryLock> locksIndividual = new Dictionary<string, EntryLock>();
            int lockCount = 0;
            Dictionary<string, VersionInfo> versions = new Dictionary<string, VersionInfo>();

            Action prepareExport = delegate
            {
                fileInfos = connection.GetFiles(fileIds.ToArray()).ToArray();
                string[] versionIds = fileInfos.Where(a => { return a.OnLastVersion; }).Select(a => { return a.Id + VersionGroupItem.IdSeparator + a.MaxVersion; }).ToArray();
                // Versions are fetched only for files on their last version, and only with the
                // manage-times permission. Otherwise versions stays empty and permitManageTimes
                // ends up false. ToDictionary throws if two records share an Id.
                if (Helper.HasPermission(connection.Configuration, DMSProperties.PermissionManageTimes) && versionIds.Length > 0)
                    versions = connection.GetVersions(versionIds, false).ToDictionary(a => { return a.Id; });
                groupLock = connection.AcquireLock(fileIds.ToArray().ToArray(), true, false);
                if (groupLock == null)
                {
                    foreach (var fileId in fileIds)
                    {
                        EntryLock el = connection.AcquireLock(fileId, true);
                        if (el == null)
                            lockCount++;
                        else
                            locksIndividual[fileId] = el;
                    }
                }
            };

            try
            {
                try
                {
                    ProgressWrapper.RunJob(pwin, tr._("Update for archiving"),
                        delegate { prepareExport(); });
                }
                catch (Exception ex)
                {
                    // A lost session returns without a message.
                    if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                        return;
                    // On this failure the method returns, and the finally block at the end releases
                    // the locks taken so far.
                    Message.Error(pwin, 32, ex, null,
                        tr._("Lock of files failed. {0}", ex.Unwrap().Message));
                    return;
                }

                // Same per-file warning flow as for versioning. Unlocked files are dropped, each
                // is announced unless the ignore box was ticked, and Abort empties the list.
                if (groupLock == null && lockCount > 0)
                {
                    List<FileDataInfo> fileDataInfos = new List<FileDataInfo>();
                    bool doWarnForIndividually = false;

                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        if (locksIndividual.ContainsKey(fileInfos[i].Id))
                        {
                            fileDataInfos.Add(fileInfos[i]);
                            continue;
                        }

                        if (!doWarnForIndividually)
                        {
                            lockCount--;

                            SimpleTaskDialogModel m = new SimpleTaskDialogModel(tr._("Lock of whole group failed"));

                            if (fileInfos[i].Lock != null)
                            {
                                m.AddControl(new SimpleTaskLabel()
                                {
                                    Text = tr._("'{0}' is locked by '{1}'", fileInfos[i].Name, fileInfos[i].Lock.LockedBy),
                                    Description = tr._("There are several possible reasons for this.")
                                });
                            }
                            else
                            {
                                m.AddControl(new SimpleTaskLabel()
                                {
                                    Text = tr._("Pessimistic locking for '{0}' failed", fileInfos[i].Name),
                                    Description = tr._("There are several possible reasons for this.")
                                });
                            }
                            m.AddControl(new SimpleTaskInfoButton()
                            {
                                Text = tr._("Show data of the file"),
                                Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                Infos = Helper.GenFileDataHtml(fileInfos[i], connection),
                                Result = SimpleTaskResult.Custom
                            });
                            if (lockCount > 0)
                            {
                                m.CheckBoxText = tr.P_(
                                    "Ignore for '{0}' other file",
                                    "Ignore for '{0}' other files",
                                    lockCount,
                                    lockCount);
                                m.CheckBoxVisible = true;
                            }
                            else
                            {
                                m.CheckBoxVisible = false;
                            }

                            SimpleTaskDialog d = new SimpleTaskDialog() { DataContext = m };

                            pwin.HostDialog(d);

                            if (m.Result == SimpleTaskResult.Abort)
                            {
                                fileDataInfos.Clear();
                                break;
                            }

                            doWarnForIndividually = m.CheckBoxChecked;
                        }
                    }
                    // Only kept files are archived. If the user aborted, or no lock succeeded, no
                    // dialog appears.
                    if (fileDataInfos.Count > 0)
                    {
                        // Requires a version record for every kept file, created directly by the
                        // current user. A file not on its last version has no record, which
                        // disables the option.
                        bool permitManageTimes = Helper.HasPermission(connection.Configuration, DMSProperties.PermissionManageTimes)
                            && fileDataInfos.All(f => {
                                versions.TryGetValue(f.Id, out VersionInfo ver);
                                if (ver == null)
                                    return false;
                                if (!string.IsNullOrEmpty(ver.CreatedOnBehalfOf))
                                    return false;
                                return ver.CreatedBy == connection.ContentConnection.UserDisplayName;
                            });
                        ArchiveFile file = new ArchiveFile(connection, fileDataInfos.ToArray(), permitManageTimes);
                        file.ValidateAndShow(pwin);
                    }
                }
                else
                {
                    // Reached when the group lock succeeded or every individual lock did, so the
                    // full list goes to ArchiveFile.
                    bool permitManageTimes = Helper.HasPermission(connection.Configuration, DMSProperties.PermissionManageTimes)
                        && fileInfos.All(f => {
                            versions.TryGetValue(f.Id, out VersionInfo ver);
                            if (ver == null)
                                return false;
                            if (!string.IsNullOrEmpty(ver.CreatedOnBehalfOf))
                                return false;
                            return ver.CreatedBy == connection.ContentConnection.UserDisplayName;
                        });

                    ArchiveFile file = new ArchiveFile(connection, fileInfos, permitManageTimes);
                    file.ValidateAndShow(pwin);
                }
            }
            finally
            {
                //Release locks
                ReleaseLocks(locksIndividual, groupLock);
            }
        }

        /// <summary>
        /// Handles default actions. Delete goes to ActionDelete. Edit, Enter and EnterMod on a
        /// single IActionItem either edit it through a checkout or open a copy. Other action types,
        /// and several items, do nothing.
        /// </summary>
        public static void ProcessAction(IParentWindow pwin, ActionType type, List<BaseItem> items)
        {
            if (items == null)
                return;

            if (type == ActionType.Delete)
            {
                ActionDelete(pwin, items);
                return;
            }

            if (type == ActionType.Edit || type == ActionType.Enter ||
                type == ActionType.EnterMod)
            {
                if (items.Count == 1 && items[0] is IActionItem)
                {
                    IActionItem first = (IActionItem)items[0];
                    // The shell verbs registered for the file name decide whether an application
                    // exists that can edit or open the file.
                    HashSet<string> verbs = ShellExecuteVerbs.GetVerbsForFile(first.FileName);
                    if (items[0] is FileItem)
                    {
                        FileItem fi = (FileItem)items[0];
                        // Loads file info when missing, so CanEdit and State below are current.
                        if (!fi.HasInfo)
                            fi.UpdateInfo(false);
                        // Applies to files that cannot be edited and are not set to prefer
                        // opening, but have an open or edit verb. The printto verb counts only for
                        // EnterMod because && binds tighter than ||.
                        if (!first.CanEdit && !Helper.PreferOpen(first.FileName) &&
                            (verbs.Contains("open") || verbs.Contains("edit") || verbs.Contains("printto") && type == ActionType.EnterMod))
                        {
                            // Files whose state is OnVersion, Archived or Expired skip the
                            // question. Any other state asks first, and an answer other than Yes
                            // cancels.
                            if (fi.State != FileState.OnVersion && fi.State != FileState.Archived && fi.State != FileState.Expired &&
                                Message.Question(pwin, tr._("Cannot open '{0}' since it is expired.", fi.Name)) != System.Windows.MessageBoxResult.Yes)
                                return;
                        }
                    }

                    // The edit path needs CanEdit, an open or edit verb (printto only with
                    // EnterMod), and no preference for opening this file name. EnterMod becomes
                    // the openAs flag.
                    if (first.CanEdit
                        && (verbs.Contains("open")
                            || verbs.Contains("edit")
                            || (verbs.Contains("printto") && type == ActionType.EnterMod))
                        && !Helper.PreferOpen(first.FileName))
                    {
                        CheckoutManager.EditItem(pwin, items[0], type == ActionType.EnterMod);
                        return;
                    }
                    else if (first.CanOpen)
                    {
                        // Otherwise an item that can be opened is opened in a background job;
                        // EnterMod is passed along again.
                        ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin,
                            (IProgressParentWindow win) => BgJobs.OpenFile(win, items[0], type == ActionType.EnterMod));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Restores a file to the state of the version item ai, all inside one progress job that
        /// stays open when finished. A checkout of the file is confirmed and stopped first. Without
        /// a checkout, a file not on its last version shows a warning the user can switch off. The
        /// revert runs under a lock.
        /// </summary>
        public static void ActionRevertToVersion(IParentWindow pwin, BaseItem item)
        {
            IActionItem ai = item as IActionItem;
            if (ai == null || !ai.CanRevertTo)
                return;
            ProgressWrapper.RunJob(pwin, tr._("Reverting to version"),
                (IProgressParentWindow win) =>
                {
                    try
                    {
                        bool doAction = false;
                        // current is null when the id does not resolve to a FileItem. The checkout
                        // step is then skipped.
                        FileItem current = item.Connection.GetItem(ai.FileId) as FileItem;
                        FileDataInfo dataInfo = item.Connection.GetFile(ai.FileId);
                        if (current != null)
                        {
                            Checkout c = CheckoutManager.FindCheckout(current);
                            if (c != null)
                            {
                                // Exactly one of the two questions is asked, chosen by
                                // OnLastVersion. After a Yes the checkout is stopped, and a
                                // failure to stop ends the restore.
                                if (!dataInfo.OnLastVersion && Message.Question(win, System.Windows.MessageBoxImage.Warning, tr._("Do you really want to restore {0}? The version history will not be changed.", current.Name)) != System.Windows.MessageBoxResult.Yes)
                                    return;
                                if (dataInfo.OnLastVersion && Message.Question(win, System.Windows.MessageBoxImage.Warning, tr._("Do you really want to restore {0}? The version history and the current content will be removed.", current.Name)) != System.Windows.MessageBoxResult.Yes)
                                    return;
                                doAction = true;
                                try
                                {
                                    c.Stop(win, false);
                                }
                                catch (Exception ex)
                                {
                                    Message.ErrorBox(win, tr._("Unable to restore file. The checkout could not be closed. {0}", ex.Unwrap().Message));
                                    return;
                                }
                            }
                        }

                        // The warning path applies only when no checkout was stopped and the file
                        // is not on its last version.
                        if (!doAction && !dataInfo.OnLastVersion)
                        {
                            string warningMessage = "VERSIONRESTORE";
                            // The warning can be switched off permanently; the key kept in
                            // warningMessage records that choice.
                            if (!doAction && !dataInfo.OnLastVersion && !Helper.IsWarningIgnored(warningMessage))
                            {
                                Tuple<bool, bool> result = null;
                                Func<Tuple<bool, bool>> msgAction = () =>
                                {
                                    bool ignore = false;
                                    SimpleTaskDialogModel m = new SimpleTaskDialogModel(tr._("Restore only most recent version?"))
                                    {
                                        CheckBoxVisible = true,
                                        CheckBoxText = tr._("Do not show this message again")
                                    };
                                    m.AddControl(new SimpleTaskLabel()
                                    {
                                        Text = tr._("File '{0}' is about to be restored only to a past version.", current.Name),
                                        Description = tr._("Generally there should be a version of the file inside a version directory if a restore to previous version is desired. If this message is not correct, please update the DMS latest version and try to restore it again.")
                                    });
                                    m.AddControl(new SimpleTaskInfoButton()
                                    {
                                        Text = tr._("Show data of the file"),
                                        Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                        Infos = Helper.GenButtonInfos(current, null),
                                        Result = SimpleTaskResult.Accept
                                    });
                                    m.AddControl(new SimpleTaskInfoButton()
                                    {
                                        Text = tr._("Show file which does not match the file's content"),
                                        Description = tr._("You can use them to investigate the issue, opening an error ticket or identifying the affected file in DOMEA."),
                                        Infos = Helper.GenButtonInfos(item, null),
                                        Result = SimpleTaskResult.Ok
                                    });

                                    SimpleTaskDialog d = new SimpleTaskDialog() { DataContext = m };
                                    win.HostDialog(d);

                                    // Only the second info button, which returns Ok, proceeds.
                                    // Accept from the first button, or closing the dialog, cancels
                                    // the restore.
                                    bool doAct = m.Result == SimpleTaskResult.Ok;
                                    ignore = m.CheckBoxChecked;

                                    return Tuple.Create(doAct, ignore);
                                };

                                if (win.InvokeRequired)
                                {
                                    // The dialog must run on the window's thread, so Invoke is
                                    // used when the job runs elsewhere. result is read after
                                    // Invoke returns.
                                    win.Invoke(() => result = msgAction());
                                }
                                else
                                {
                                    result = msgAction();
                                }

                                if (!result.Item1)
                                {
                                    return;
                                }
                                // The ignore choice is stored only when the user chose to proceed.
                                if (result.Item2)
                                {
                                    Helper.AddWarningToIgnore(warningMessage);
                                }
                            }
                        }

                        // The lock is disposed by using after the revert, also when it throws. A
                        // null lock is allowed by using.
                        using (item.Connection.AcquireLock(ai.FileId, false))
                        {
                            item.Connection.RevertToVersion(ai, FileSystemEditOptions.AllowAdoptVersion);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure in the job, including checkout and lock errors, ends in
                        // one error box naming the file.
                        Message.ErrorBox(win, tr._("Unable to restore {0}. {1}", ai.FileName, ex.Unwrap().Message));
                    }
                },
                ProgressWindow.Options.NoAutoClose);
        }

        public static void ActionShowProperties(IParentWindow pwin, BaseItem[] selItems, IFileSystemView view)
        {
            // Re-entry guard: while the flag is set, further calls return at once.
            if (m_inProperties)
                return;
            lock (m_lockObj)
            {
                try
                {
                    m_inProperties = true;
                    PropertiesDialog pd = new PropertiesDialog();
                    using (EditPropertiesModel model = new EditPropertiesModel(new WpfParentWindow(pd), pwin, selItems, view))
                    {
                        // The dialog is shown only when building the model reported no error. The
                        // model is disposed once the dialog call returns.
                        if (model?.ErrorOccured == false)
                            PropertiesDialog.Show(pwin, pd, model);
                    }
                }
                catch (Exception ex)
                {
                    Message.ErrorBox(pwin, ex.Unwrap().Message);
                }
                finally
                {
                    // Cleared in finally, so an exception does not leave later calls blocked.
                    m_inProperties = false;
                }
            }
        }

        /// <summary>
        /// Saves the connection's journal entries as a CSV file and offers to open it.
        /// </summary>
        public static void ActionSavePacJournal(IFileSystemView view, BaseItem parent)
        {
            // Only connected systems can save a journal.
            if (!parent.Connection.Connected)
                return;
            Microsoft.Win32.SaveFileDialog save = new Microsoft.Win32.SaveFileDialog();
            save.Filter = tr._("CSV Files") + " (*.csv)|*.csv|" + tr._("All Files") + " (*.*)|*.*";
            save.ValidateNames = true;
            save.CheckFileExists = false;
            save.CheckPathExists = true;
            save.AddExtension = true;
            save.DefaultExt = ".csv";
            save.OverwritePrompt = true;
            try
            {
                // For file-based connections the dialog starts in the file's folder and suggests
                // its base name with .csv. Example: "C:\Data\store.db" gives folder "C:\Data" and
                // name "store.csv". Other URIs get a name derived from the connection name.
                Uri uri = new Uri(parent.Connection.Uri);
                if (uri.IsFile)
                {
                    save.InitialDirectory = Path.GetDirectoryName(parent.Connection.Uri);
                    save.FileName = Path.GetFileNameWithoutExtension(uri.LocalPath) + ".csv";
                }
                else
                {
                    save.FileName = MelnoTec.Common.UtilityFunctions.SaveUserFilename(parent.Connection.Name) + ".csv";
                }
            }
            catch
            {
                //Unknown uri: do not care
            }

            // ShowDialog returns a nullable bool; only true continues.
            if (save.ShowDialog() != true)
                return;
            string path = save.FileName;

            try
            {
                ProgressWrapper.RunJob(
                    view.Window,
                    tr._("Saving journal entries"),
                    (IProgressParentWindow win) => parent.Connection.SaveJournalEntries(path)
                );
            }
            catch (Exception ex)
            {
                Message.Error(view.Window, 79, ex, null,
                    tr._("File '{0}' could not be saved. {1}",
                    Path.GetFileName(path), ex.Unwrap().Message));
                return;
            }

            // The offer to open the file appears only after a successful save.
            if (Message.Question(view.Window, MessageBoxImage.Information, tr._("Open file '{0}'?", path)) != MessageBoxResult.Yes)
                return;

            ProcessStartInfo proc = new ProcessStartInfo(path);
            proc.UseShellExecute = true;
            // UseShellExecute lets the shell choose the program for the file. The start runs on a
            // thread-pool thread, and failures are reported from there.
            ThreadPool.QueueUserWorkItem((a) =>
            {
                Process p = new Process();
                try
                {
                    p.StartInfo = proc;
                    p.Start();
                }
                catch (Exception ex)
                {
                    Message.Error(view.Window, 20, ex, null, tr._("Opening '{0}' failed. {1}", Path.GetFileName(path), ex.Unwrap().Message));
                    return;
                }
            });
        }
        #endregion

        #region Main view action handling
        /// <summary>
        /// Navigates the view to the newly added system. A null result, such as a cancelled dialog,
        /// leaves the view unchanged.
        /// </summary>
        public static void AddCloud(IFileSystemView view)
        {
            var sys = MainActions.AddCloud(view.Window);
            if (sys != null)
            {
                var gt = new GotoPath();
                gt.Server = sys;
                view.GotoPath(gt);
            }
        }

        /// <summary>
        /// Same flow as AddCloud, with a string of two backslashes passed to MainActions.AddServer.
        /// </summary>
        public static void AddServer(IFileSystemView view)
        {
            var sys = MainActions.AddServer(view.Window, "\\\\");
            if (sys != null)
            {
                var gt = new GotoPath();
                gt.Server = sys;
                view.GotoPath(gt);
            }
        }

        /// <summary>
        /// Returns true and navigates when a system was created. view may be null; the dialog then
        /// gets a null window and no navigation happens.
        /// </summary>
        public static bool CreateNewPac(IFileSystemView view)
        {
            new MelnoTec.DMS.Connection.PACConnection(Helper.AppId);
            SystemConnection sys = MainActions.CreatePacFile(view?.Window);
            if (sys != null)
            {
                GotoPath gt = new GotoPath();
                gt.Server = sys;
                view?.GotoPath(gt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hosts the start dialog; it receives the view itself rather than only its window.
        /// </summary>
        public static void AddPAC(IFileSystemView view)
        {
            PACStartDialog pac = new PACStartDialog(view);
            view.Window.HostDialog(pac);
        }

        /// <summary>
        /// Returns true after navigating to the opened system, and false when no system was opened.
        /// A null view is tolerated as in CreateNewPac.
        /// </summary>
        public static bool OpenPacFile(IFileSystemView view)
        {
            SystemConnection sys = MainActions.OpenPacFile(view?.Window);
            if (sys != null)
            {
                GotoPath gt = new GotoPath();
                gt.Server = sys;
                view?.GotoPath(gt);
                return true;
            }
            return false;
        }
        #endregion

        #region Client-Specific handling
        /// <summary>
        /// Pairs an item with a relative target folder for SaveAsWindowMutli.
        /// </summary>
        public class FileDownloadInfo
        {
            public FileDownloadInfo() { }
            public FileDownloadInfo(string s, SystemConnection connection)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    // Splits into at most two parts at the first '|', dropping empty parts.
                    // Example: "abc|sub\dir" gives id "abc" and Path "sub\dir", while "abc" gives
                    // an empty Path. With a leading '|', as in "|x", the empty part is removed, so
                    // "x" becomes the id and Path is empty.
                    string[] args = s.Split(new char[] { '|' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    Path = args.Length > 1 ? args[1] : string.Empty;
                    // Item is null when the id does not resolve to a FileItem.
                    Item = connection.GetItem(args[0]) as FileItem;
                }
            }

            public BaseItem Item { get; set; }
            public string Path { get; set; }
        }
        #endregion

        public static void Print(IFileSystemView view, List<BaseItem> items)
        {
            // Every item must be an IActionItem, otherwise nothing is printed.
            if (!items.All(i => i is IActionItem))
                return;
            ProgressWrapper.RunBackgroundJob(Helper.GetProgress(view.Window), view.Window,
                (IProgressParentWindow win) => BgJobs.PrintFiles(win, items));
        }

        public static void ActionChangeFavorite(IFileSystemView view, List<BaseItem> items)
        {
            // allFavs ends up true only if no item is a favorite. Example: two non-favorites and
            // one favorite give false, so only that one favorite is removed. Three non-favorites
            // give true, and all three are added.
            bool allFavs = true;
            foreach (BaseItem i in items)
            {
                // Any item that cannot be a favorite cancels the whole change silently.
                if ((i is IActionItem) == false || ((IActionItem)i).CanBeFavorite == false)
                    return;

                allFavs = allFavs && !((IActionItem)i).IsFavorite;
            }

            // Only items whose state differs from the target are sent to the server.
            Action changeFav = delegate
            {
                foreach (BaseItem i in items)
                {
                    IActionItem ai = (IActionItem)i;
                    if (ai.IsFavorite != allFavs)
                    {
                        if (allFavs)
                            i.Connection.AddFavorite(ai.FileId);
                        else
                            i.Connection.RemoveFavorite(ai.FileId);
                    }
                }
            };

            try
            {
                ProgressWrapper.RunJob(view.Window, tr._("Changing favorites"),
                    (IProgressParentWindow win) => changeFav());
            }
            catch (Exception ex)
            {
                // One ContainerException level is unwrapped. A lost session is silent, NotAllowed
                // gets a partial-update note, NotFound and Locked are ignored, and other errors
                // are reported.
                if (ex is ContainerException)
                    ex = ex.InnerException;
                if (ex is DMSSessionLostException)
                    return;
                if (ex is DMSException)
                {
                    DMSException exDms = (DMSException)ex;
                    if (exDms.Type == RequestResultType.NotAllowed)
                        Message.Error(view.Window, 42, exDms, null,
                            tr._("Changing favorites was not allowed. Some items may have not be updated."));
                    else if (exDms.Type != RequestResultType.NotFound && exDms.Type != RequestResultType.Locked)
                        Message.Error(view.Window, 42, exDms, null,
                            tr._("Changing favorites aborted! {0}", exDms.Message));
                    return;
                }
                Message.Error(view.Window, 43, ex, null,
                    tr._("Changing favorites aborted! {0}", ex.Unwrap().Message));
                return;
            }
        }

        public static void ActionToggleUserNotification(IFileSystemView view, List<BaseItem> items)
        {
            // Same toggle rule as favorites. Notifications are enabled for all items only when
            // none has them; otherwise they are disabled on the items that have them.
            bool allEnable = true;
            foreach (BaseItem i in items)
            {
                if ((i is IActionItem) == false || ((IActionItem)i).CanAlertUserOnChange == false)
                    return;

                allEnable = allEnable && !((IActionItem)i).AlertUserOnChange;
            }

            Action changeNotify = delegate
            {
                foreach (BaseItem i in items)
                {
                    IActionItem ai = (IActionItem)i;
                    if (ai.AlertUserOnChange != allEnable)
                    {
                        if (allEnable)
                            i.Connection.EnableFavoriteChangeNotifications(ai.FileId);
                        else
                            i.Connection.DisableFavoriteChangeNotifications(ai.FileId);
                    }
                }
            };

            try
            {
                ProgressWrapper.RunJob(view.Window, tr._("Toggling notifications"),
                    (IProgressParentWindow win) => changeNotify());
            }
            catch (Exception ex)
            {
                // Error handling mirrors ActionChangeFavorite, with its own messages.
                if (ex is ContainerException)
                    ex = ex.InnerException;
                if (ex is DMSSessionLostException)
                    return;
                if (ex is DMSException)
                {
                    DMSException exDms = (DMSException)ex;
                    if (exDms.Type == RequestResultType.NotAllowed)
                        Message.Error(view.Window, 107, exDms, null,
                            tr._("Toggling notifications was not allowed. Some items may have not be updated."));
                    else if (exDms.Type != RequestResultType.NotFound && exDms.Type != RequestResultType.Locked)
                        Message.Error(view.Window, 107, exDms, null,
                            tr._("Toggling notifications aborted! {0}", exDms.Message));
                    return;
                }
                Message.Error(view.Window, 108, ex, null,
                    tr._("Toggling notifications aborted! {0}", ex.Unwrap().Message));
                return;
            }
        }

        public static void DatevExport(IFileSystemView view, List<BaseItem> items)
        {
            // Needs at least one item, and all items must share one connection.
            if (!items.Any())
                return;
            if (!Helper.AllEqual(items, (a) => a.Connection))
                return;
            try
            {
                SystemConnection con = items.First().Connection;
                // Locks all selected items for the whole export; disposing the using block
                // releases the lock.
                using (var _ = con.AcquireLock(items.Select(i => i.Id).ToArray(), false, false))
                {
                    DatevExporter exp = new DatevExporter(con);
                    // The exporter checks earlier export marks first and can stop the export.
                    if (!exp.CheckExportedAt(view.Window, items))
                        return;
                    ProgressWrapper.RunJob(view.Window, tr._("Prepare data export"),
                        (win) => BgJobs.DoDatevExport(win, items, exp));

                    // The zip is saved with DummyProgressStatus.Instance as its progress. A
                    // failure with an empty msg returns without any message.
                    if (!exp.SaveZip(view.Window, DummyProgressStatus.Instance, out string msg))
                    {
                        if (!string.IsNullOrEmpty(msg))
                        {
                            Logging.WriteError(msg);
                            Message.ErrorBox(view.Window, tr._("Data export aborted! {0}", msg));
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(view.Window, tr._("Data export aborted! {0}", ex.Unwrap().Message));
                return;
            }
        }

        public static void LinkItems(IFileSystemView view, BaseItem parent, List<BaseItem> items)
        {
            //Do the long work within a background job
            foreach (BaseItem i in items)
            {
                IActionItem ai = i as IActionItem;
                // Any item that cannot be linked cancels the whole action silently.
                if (ai == null || !ai.CanLinkTo)
                    return;
            }

            // An empty list starts no job.
            if (items.Count > 0)
            {
                ProgressWrapper.RunJob(view.Window, tr.P_("Link file '{0}'", "Link files '{0}'", items.Count),
                    (IProgressParentWindow win) => BgJobs.LinkItems(win, parent, items, view.AutoselectNodes),
                    ProgressWindow.Options.NoAutoClose | ProgressWindow.Options.CanCancel);
            }
        }

        public static void SaveAs(IFileSystemView view, BaseItem item)
        {
            SaveAsWindow(view.Window, item);
        }

        public static string SaveAsWindowMutli(IParentWindow window, FileDownloadInfo[] items, string initPath = null)
        {
            // Exports several items into a folder the user picks, each under its own relative
            // Path. Returns that folder, or null on cancel, on an empty list, or when any file
            // failed.
            if (items?.Any() == true)
            {
                // Re-invokes itself on the window's thread when needed and returns that call's
                // result.
                if (window?.InvokeRequired == true)
                    return window.Invoke(() => SaveAsWindowMutli(window, items, initPath));

                string selectedPath = string.Empty;
                using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.ShowNewFolderButton = true;
                    // The folder dialog starts in initPath, or in the checkout folder when
                    // initPath is null.
                    fbd.SelectedPath = initPath ?? CheckoutManager.CheckoutPath;
                    fbd.Description = tr._("Select a root folder");
                    if (fbd.ShowDialog(window) != System.Windows.Forms.DialogResult.OK)
                        return null;
                    selectedPath = fbd.SelectedPath;
                }

                // Set inside the job and read after RunBackgroundJob returns, to decide what to
                // return.
                bool hasException = false;
                Action<IProgressParentWindow> action = delegate (IProgressParentWindow win)
                {
                    foreach (FileDownloadInfo fdi in items)
                    {
                        try
                        {
                            //Build target path
                            string targetPath = selectedPath;
                            if (!string.IsNullOrEmpty(fdi.Path))
                                targetPath = MelnoTec.Common.UtilityFunctions.PathCombine(targetPath, fdi.Path);
                            if (!Directory.Exists(targetPath))
                                Directory.CreateDirectory(targetPath);
                            // Missing subfolders are created first. FileMode.Create overwrites an
                            // existing file of the same name without asking.
                            targetPath = MelnoTec.Common.UtilityFunctions.PathFileCombine(targetPath, fdi.Item.Name);

                            using (FileStream fs = new FileStream(targetPath, FileMode.Create))
                            {
                                fdi.Item.Connection.ExtractToStream(win.Progress, fdi.Item, fs, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The first failing file stops the rest of the export.
                            hasException = true;
                            Message.Error(win, 90, ex, null, tr._("Unable to export file {0}. {1}", fdi.Item.Name, ex.Unwrap().Message));
                            break;
                        }
                    }
                };
                ProgressWrapper.RunBackgroundJob(Helper.GetProgress(window), window, action, false);
                if (!hasException)
                    return selectedPath;
            }
            return null;
        }

        public static string SaveAsWindow(IParentWindow window, BaseItem item, string initPath = null, bool askCheckout = true)
        {
            // Re-invokes itself on the window's thread when needed. Items that are not IActionItem
            // return null.
            if (window?.InvokeRequired == true)
                return window.Invoke(() => SaveAsWindow(window, item, initPath, askCheckout));
            IActionItem ai = item as IActionItem;
            if (ai == null)
                return null;
            // An item with file dependencies is exported as a whole package into a folder the user
            // picks. Export errors are reported, but the folder is still returned.
            if (ai.HasFileDeps(false))
            {
                System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.ShowNewFolderButton = true;
                fbd.Description = tr._("Select a root folder");
                fbd.SelectedPath = initPath ?? CheckoutManager.CheckoutPath;
                if (fbd.ShowDialog(window) != System.Windows.Forms.DialogResult.OK)
                    return null;

                string selectedPath = fbd.SelectedPath;

                Action<IProgressParentWindow> action = delegate (IProgressParentWindow win)
                {
                    try
                    {
                        ai.GetDeps(false).ExtractTo(win, win.Progress, selectedPath, false, true);
                    }
                    catch (Exception ex)
                    {
                        Message.Error(win, 90, ex, null, tr._("Unable to export package {0}. {1}", ai.FileName, ex.Unwrap().Message));
                    }
                };

                ProgressWrapper.RunBackgroundJob(Helper.GetProgress(window), window, action, false);
                return selectedPath;
            }
            else
            {
                string itemName = ai.FileName;

                // Versions are saved under the file name that includes the version.
                if (item is VersionItem)
                {
                    itemName = ((VersionItem)item).FileNameWithVersion;
                }

                string ext = Path.GetExtension(itemName);
                string desc = MelnoTec.Common.FileTypeNames.GetExtensionTypeName(itemName);

                System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
                string allFiles = tr._("All Files") + " (*.*)|*.*";
                // A type-specific filter entry is added only when both the extension and the type
                // name are known. Example: for "a.pdf" the filter becomes the type name with
                // "(*.pdf)|*.pdf", followed by the all-files entry.
                if (!string.IsNullOrEmpty(ext) && !string.IsNullOrEmpty(desc))
                    sfd.Filter = desc + " (*" + ext + ")|*" + ext + "|" + allFiles;
                else
                    sfd.Filter = allFiles;
                sfd.OverwritePrompt = true;
                sfd.FileName = itemName;
                sfd.RestoreDirectory = true;
                sfd.InitialDirectory = initPath ?? CheckoutManager.CheckoutPath;

                if (sfd.ShowDialog(window) != System.Windows.Forms.DialogResult.OK)
                    return null;

                itemName = sfd.FileName;
                string dir = Path.GetDirectoryName(itemName);

                // Offers a checkout at the chosen path instead of a plain copy. Yes hands over to
                // CreateItemCheckout and returns null.
                if (askCheckout && ai is IActionItem && ((IActionItem)ai).CanCheckout)
                {
                    if (Message.Question(window, tr._("Do you want to create a checkout to work with instead of just exporting a copy?")) == System.Windows.MessageBoxResult.Yes)
                    {
                        CheckoutManager.CreateItemCheckout(window, item, itemName);
                        return null;
                    }
                }

                Action<IProgressParentWindow> action = delegate (IProgressParentWindow win)
                {
                    try
                    {
                        // The target path is first removed from CheckoutManager.TempFiles,
                        // ignoring any failure.
                        try { CheckoutManager.TempFiles.Remove(itemName); }
                        catch { }

                        using (var fs = new System.IO.FileStream(itemName, System.IO.FileMode.Create))
                        {
                            item.Connection.ExtractToStream(win.Progress, item, fs, false);
                        }
                    }
                    catch (IOException ioex)
                    {
                        // IO errors are logged and shown with their own message; other errors go
                        // through Message.Error with the item name.
                        Logging.WriteException(ioex);
                        Message.ErrorBox(win, tr._("Unable to export file '{0}'. {1}", itemName, ioex.Message));
                    }
                    catch (Exception ex)
                    {
                        Message.Error(win, 41, ex, null, tr._("Unable to export file {0}. {1}", item.Name, ex.Unwrap().Message));
                    }
                };
                ProgressWrapper.RunBackgroundJob(Helper.GetProgress(window), window, action, false);
                // The target folder is returned whatever the export inside the job reported.
                return dir;
            }
        }

        public static void DropLock(IFileSystemView view, List<BaseItem> items)
        {
            // A non-empty list is required; a null list is not stopped by this comparison.
            if (items?.Count <= 0)
                return;
            IEnumerable<ILockableItem> lockableItems = null;
            try
            {
                // Cast is lazy, so the list is built here to make a wrong item type show up in
                // this try block.
                lockableItems = items.Cast<ILockableItem>().ToList();
            }
            catch (InvalidCastException)
            {
                return;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                return;
            }

            // An empty list of lockable items does nothing.
            if (lockableItems == null || !lockableItems.Any())
                return;
            // Every item must be locked, and none may hold a lock that is both its own and local.
            // One such item cancels everything silently.
            if (lockableItems.Any(a => !a.Locked || (a.OwnLock && a.IsLocalLock)))
                return;

            // lockedBy is kept only when every item has the same lock holder. Mixed holders blank
            // it, and a generic question is asked. Example: two files locked by the same user give
            // the named question with a count of 2.
            string lockedBy = lockableItems.First()?.LockInfo.LockedBy;
            if (!string.IsNullOrEmpty(lockedBy))
                lockedBy = lockableItems.Any(a => { return lockedBy != a.LockInfo.LockedBy; }) ? string.Empty : lockedBy;

            if (!string.IsNullOrEmpty(lockedBy))
            {
                if (Message.Question(view.Window,
                    tr.P_("Do you really want to unlock the file locked by '{0}'?", "Do you really want to unlock all {1} files locked by '{0}'?", items.Count, lockedBy, items.Count)) != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                if (Message.Question(view.Window,
                    tr._("Do you really want to unlock files with selected locks?")) != MessageBoxResult.Yes)
                    return;
            }
            // Collects items whose lock could not be dropped, so the remaining items are still
            // tried.
            List<Tuple<BaseItem, System.Exception>> failureItems = new List<Tuple<BaseItem, Exception>>();

            Action doWork = delegate
            {
                BaseItem i = null;
                foreach (ILockableItem l in lockableItems)
                {
                    i = l as BaseItem;

                    try
                    {
                        i.Connection.DropItemLock(i.Id, l.LockInfo.LockGroup);
                    }
                    catch (Exception ex)
                    {
                        // A lost session is rethrown to end the whole job. Other errors are logged
                        // and collected.
                        if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException
                                       && ex.InnerException is DMSSessionLostException))
                            throw;
                        Logging.WriteError("Unable to drop file lock of " + i.Id + ".", ex);
                        failureItems.Add(Tuple.Create(i, ex));
                    }
                }
            };

            try
            {
                ProgressWrapper.RunJob(view.Window, tr.P_("Dropping one lock", "Dropping '{0}' locks", items.Count),
                    (win) => doWork());
            }
            catch (Exception ex)
            {
                // A lost session ends silently. Other errors reaching here get one message worded
                // for one or several files.
                if (ex is DMSSessionLostException || (ex is MelnoTec.Common.ContainerException && ex.InnerException is DMSSessionLostException))
                    return;
                if (items.Count == 1)
                    Message.Error(view.Window, 40, ex, null, tr._("Unlocking of file aborted! {0}", ex.Unwrap().Message));
                else
                    Message.Error(view.Window, 40, ex, null, tr._("Unlocking of files aborted! {0}", ex.Unwrap().Message));
                return;
            }

            // Reporting scales with the number of failures. One failure gets details, two to five
            // are listed by name, and more give only the count.
            if (failureItems.Count > 0)
            {
                if (failureItems.Count == 1)
                {
                    Tuple<BaseItem, Exception> tpl = failureItems.First();
                    if (items.Count == 1)
                        Message.Error(view.Window, 40, tpl.Item2, null, tr._("Unlocking of file aborted! {0}", tpl.Item2.Unwrap().Message));
                    else
                        Message.Error(view.Window, 40, tpl.Item2, null, tr._("Unable to drop lock of {0}. {1}", tpl.Item1.Name ?? tpl.Item1.Id, tpl.Item2.Unwrap().Message));
                }
                else if (failureItems.Count <= 5)
                {
                    string fileNames = string.Join("\n", failureItems.Select(a => "- " + a.Item1.Name));
                    Message.Error(view.Window, 40, null, null, tr._("Lock drop aborted for these files:\n{0}", fileNames));
                }
                else
                {
                    Message.Error(view.Window, 40, null, null, tr._("Lock drop aborted for {0} files.", failureItems.Count));
                }
            }
        }

        public static void ShowFieldManager(IFileSystemView view, BaseItem parent)
        {
            FieldManagement.Views.FieldManagement fm = new FieldManagement.Views.FieldManagement();
            // The field management model opens in FieldManagement view mode for the parent's
            // connection.
            FieldManagementModel fmm = new FieldManagementModel(new WpfParentWindow(fm), parent.Connection, FieldManagementModel.ManagementViewMode.FieldManagement);
            fm.DataContext = fmm;
            view.Window.HostDialog(fm);
        }

        public static void CreateMenuShortcut(IFileSystemView view, BaseItem item)
        {
            try
            {
                string usableServerName = "TorroNix-" + MelnoTec.Common.UtilityFunctions.SaveUserFilename(item.Connection.Name);

                string shortcutLink = MelnoTec.Common.UtilityFunctions.PathFileCombine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    usableServerName + ".lnk");
                // Tries the base name, then "-2" through "-9". Example: if the base file and "-2"
                // to "-9" all exist, count reaches 10 and an error is shown instead of
                // overwriting.
                int count = 1;
                while (File.Exists(shortcutLink))
                {
                    count++;
                    if (count == 10)
                    {
                        Message.ErrorBox(view.Window, tr._("Unable to create shortcut"));
                        return;
                    }

                    shortcutLink = MelnoTec.Common.UtilityFunctions.PathFileCombine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        usableServerName + "-" + count + ".lnk");
                }

                // Uses the Windows Script Host COM object. Icon, target and working directory all
                // come from the running executable.
                var shell = new IWshRuntimeLibrary.WshShell();
                var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLink);
                link.IconLocation = Process.GetCurrentProcess().MainModule.FileName;
                link.TargetPath = Process.GetCurrentProcess().MainModule.FileName;
                link.WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                // Cloud connections are reopened by client id, others by URL.
                if (item.Connection.IsCloudConnection)
                    link.Arguments = "--clientid=" + item.Connection.ClientId;
                else
                    link.Arguments = "--url=" + item.Connection.Uri.ToString();

                link.Save();

                Message.Info(view.Window, tr._("Shortcut created"));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(view.Window, tr._("Unable to create shortcut. {0}", ex.Unwrap().Message));
            }
        }

        public static void DataExport(IFileSystemView view, BaseItem item)
        {
            // Only folder, server and PAC items can be exported; others are ignored.
            if (!(item is FolderItem) && !(item is ServerItem) && !(item is PACItem))
                return;
            // The export dialog is told whether the source is a PAC item.
            ExportDialog ed = new ExportDialog(item.Connection.ContentConnection, item.Id, item is PACItem);
            view.Window.HostDialog(ed);
        }

        /// <summary>
        /// Picks a data file, proves with a test login that it can be opened, and imports it under
        /// parent in a progress job.
        /// </summary>
        public static void DataImport(IFileSystemView view, BaseItem parent)
        {
            try
            {
                string importFile = string.Empty;
                string pacPasswords = string.Empty;

                var fileDialog = new OpenFileDialog();
                fileDialog.Filter = tr._("Data files (*.dmsx)|*.dmsx|" + tr._("All Files (*.*)|*.*"));
                fileDialog.Multiselect = false;
                fileDialog.ValidateNames = true;
                fileDialog.CheckFileExists = true;
                fileDialog.CheckPathExists = true;
                if (fileDialog.ShowDialog(view.Window) != System.Windows.Forms.DialogResult.OK)
                    return;

                importFile = fileDialog.FileName;
                // The first test login runs with an empty password. A ModuleNotSupported result
                // asks for a password and retries with a new connection. WrongPassword, other
                // login errors, or cancelling the prompt end the import.
                while (true)
                {
                    using (var testCon = new MelnoTec.DMS.Connection.PACConnection(importFile, Path.GetFileNameWithoutExtension(importFile), Helper.AppId))
                    {
                        try
                        {
                            testCon.Login(null, primaryPassword: pacPasswords, loginParameters: MelnoTec.DMS.Connection.Types.LoginParameter.TestLogin);
                            break;
                        }
                        catch (DMSLoginException dexPass) when (dexPass.Type == LoginResultType.WrongPassword)
                        {
                            Message.ErrorBox(view.Window, tr._("Unable to login with data from '{0}'", importFile));
                            return;
                        }
                        catch (DMSLoginException dexPass) when (dexPass.Type == LoginResultType.ModuleNotSupported)
                        {
                            // A non-empty password that still failed gets an error box before the
                            // user is asked again.
                            if (!string.IsNullOrEmpty(pacPasswords))
                            {
                                Message.ErrorBox(view.Window, tr._("You are not allowed to enter the file using this password"));
                            }
                            ILoginHandler handler = LoginHandling.GetLoginHandler(view.Window, testCon);
                            string userName = string.Empty;
                            bool savePassword = false;
                            if (!handler.GetCredentials(GetCredentialsParams.PrimaryPassword, ref userName, out pacPasswords, out savePassword))
                                return;
                        }
                        catch (DMSLoginException dexGeneral)
                        {
                            Message.ErrorBox(view.Window, dexGeneral.Message);
                            return;
                        }
                        catch (Exception exGeneral)
                        {
                            Logging.WriteException(exGeneral);
                            Message.ErrorBox(view.Window, tr._("Unable to login with data from '{0}'. {1}", importFile, exGeneral.Unwrap().Message));
                            return;
                        }
                    }
                }

                // The import file stays open until the job returns. Success is reported only when
                // the job's result is the boolean true.
                using (System.IO.Stream fs = new System.IO.FileStream(importFile, System.IO.FileMode.Open))
                {
                    object res = ProgressWrapper.RunJob(view.Window, tr._("Import data"),
                        (IProgressParentWindow win) => BgJobs.ImportDMSX(win, parent, fs, pacPasswords),
                        ProgressWindow.Options.NoAutoClose | ProgressWindow.Options.CanCancel);
                    if (res is bool && (bool)res == true)
                        Message.Info(view.Window, tr._("Data import completed"));
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(view.Window, tr._("Data import aborted! {0}", ex.Unwrap().Message));
            }
        }

        public static void InviteUser(IFileSystemView view, BaseItem parent)
        {
            // Only folder items can receive invitations; other parents do nothing.
            FolderItem fi = parent as FolderItem;
            if (fi != null)
            {
                try
                {
                    var diag = new TorroNix.Views.InviteUser(fi.Connection);
                    diag.DataContext = new InviteUserModel(fi);
                    view.Window.HostDialog(diag);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    Message.ErrorBox(view.Window, tr._("Invitation failed. {0}", ex.Unwrap().Message));
                }
            }
        }
    }
}
