/*
 * Works out which actions a file-system view may offer for its current focus and selection, and
 * carries out copy, cut and paste between that view, the Windows clipboard, attachment data in the
 * Outlook.Attachment or FileGroupDescriptorW formats, and dropped files. AllowedActions asks the
 * view for the focussed and selected items, collects action ids into a ViewActions object and
 * hands it back to the view. It calls CanPasteData and FolderItemsAvailable, so Paste, Copy and
 * Cut appear under the same checks the commands use. ActionCopyData publishes the selection under
 * a per-copy clipboard format and stores the items in static fields; CanPasteData and PasteData
 * read that state, and ClipboardChanged, CleanupConnection and IsCopyAndPasteCut inspect or reset
 * it. Because those fields are static, all helper instances in the process share one copied set.
 */
using TorroNix.FileView.Models;
using TorroNix.PropertiesManagement.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.ClosableMessages;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix
{
    /// <summary>
    /// Wraps one IFileSystemView. Instance members read its selection, window and focus state,
    /// while the static fields below hold the process-wide copy/cut buffer.
    /// </summary>
    class FileSystemViewHelper
    {
        /// <summary>
        /// Base name of the private clipboard format; the current copyAndPasteGuid is appended to
        /// form the registered format name. The string object itself also serves as the lock in
        /// ClipboardChanged and CleanupConnection.
        /// </summary>
        private static string copyAndPasteFormat = "DMSCopyAndPasteItems";
        /// <summary>
        /// Replaced by ActionCopyData on every copy. A clipboard entry written by an earlier copy,
        /// or by another process with its own value, therefore carries a format name that no longer
        /// matches and is not treated as an internal paste.
        /// </summary>
        private static Guid copyAndPasteGuid = Guid.NewGuid();
        /// <summary>
        /// True when copyAndPasteItems came from a cut. It decides whether items carry the
        /// IsCopyAndPasteCut marker and whether a paste tries a move rather than a copy.
        /// </summary>
        private static bool internalIsCut = false;
        /// <summary>
        /// Items placed on the clipboard by the last ActionCopyData. It becomes null once a cut has
        /// been pasted, or when ClipboardChanged or CleanupConnection drops the buffer.
        /// </summary>
        private static BaseItem[] copyAndPasteItems = null;

        private IFileSystemView _FileSystemView;

        public IFileSystemView FileSystemView
        {
            get { return _FileSystemView; }
        }

        /// <summary>
        /// Optional extension. When it is null, CanTransferCheck judges folder fields by their
        /// default values alone.
        /// </summary>
        private IFSExtension _FSExtension;

        public IFSExtension FSExtension
        {
            get { return _FSExtension; }
            set { _FSExtension = value; }
        }

        /// <summary>
        /// Cache of toolbar actions keyed by id, filled by GetOrCreateToolbarAction so each id is
        /// created once per helper.
        /// </summary>
        Dictionary<String, IToolbarAction> m_ToolbarActions = new Dictionary<string, IToolbarAction>();


        public FileSystemViewHelper(IFileSystemView fsView)
        {
            _FileSystemView = fsView;
        }

        /// <summary>
        /// Builds the action id list in stages: entries needed even with nothing selected, a reset
        /// after plugin actions are gathered, then connection-, item-type- and credential-based
        /// entries, then either single-focus or aggregated multi-selection entries, and finally
        /// single-item extras, compare and PDF entries. Several branches return early with only
        /// what was collected so far. FileSystemView.UpdateAllowedActions is called only on the
        /// final return; the early returns skip it.
        /// </summary>
        public ViewActions AllowedActions(object sender, AllowedActionFlags flags = AllowedActionFlags.None)
        {
            ViewActions result = new ViewActions();

            bool hasConnection = !flags.HasFlag(AllowedActionFlags.HasRootConnection);
            bool isFolderView = flags.HasFlag(AllowedActionFlags.ForFolderView);
            bool forToolbar = flags.HasFlag(AllowedActionFlags.ForToolbar);
            bool forFreeArea = flags.HasFlag(AllowedActionFlags.ForFolderViewFreeArea);

            // These update and license entries, and the add entries below, matter for the
            // free-area and no-selection exits. On the full path they are discarded by the Clear
            // further down and added again.
            if (!Helper.UpdateCheckDisabled)
            {
                if (Singleton<UpdateHandling, UpdateHandling>.Instance.UpdateAvailable)
                {
                    result.DefaultActions.Add("ActionUpdateApplication");
                }
            }

            if (!ConnectionManager.IsLicensedMachine)
            {
                result.DefaultActions.Add("ActionLicenseMachine");
            }

            // In the folder view the add-server, add-PAC and add-cloud entries each follow their
            // own Helper switch.
            if (isFolderView && hasConnection)
            {
                if (Helper.CustomServersAllowed)
                {
                    result.DefaultActions.Add("ActionAdd");
                }

                if (Helper.PACAllowed)
                {
                    result.DefaultActions.Add("ActionAddPAC");
                }
                if (Helper.CustomCloudAllowed)
                {
                    result.DefaultActions.Add("ActionAddCloud");
                }
                // A click on empty space in the folder view needs nothing beyond the add entries,
                // so the item lookup below is skipped.
                if (forFreeArea)
                {
                    return result;
                }
            }

            BaseItem focussed;
            List<BaseItem> selectedItems;
            // When the view cannot supply a focus and selection, only the entries gathered so far
            // are returned, and the view is not asked to update them.
            if (!FileSystemView.GetSelectedItem(sender, false, out focussed, out selectedItems))
            {
                return result;
            }

            // Outside the folder view the selection is brought to full info first, using the first
            // item's connection for the whole list, before any of their capability flags are read
            // below.
            if (selectedItems != null && selectedItems.Count > 0 && !isFolderView)
            {
                FileViewModel.UpdateToFullInfo(selectedItems[0].Connection, selectedItems);
            }

            // Plugin actions are merged into result before the Clear below. Any entry they place
            // in DefaultActions does not survive that Clear.
            if (focussed != null)
            {
                ActionHelpers.UpdatePluginActions(FileSystemView.Window, result, focussed, selectedItems, FileSystemView.FocussedElement);
            }

            // Everything in DefaultActions so far is dropped. The update, license and add entries
            // are rebuilt next, with the add entries now tied to the toolbar flag instead of the
            // folder-view flag.
            result.DefaultActions.Clear();

            if (!Helper.UpdateCheckDisabled)
            {
                if (Singleton<UpdateHandling, UpdateHandling>.Instance.UpdateAvailable)
                {
                    result.DefaultActions.Add("ActionUpdateApplication");
                }
            }

            if (!ConnectionManager.IsLicensedMachine)
            {
                result.DefaultActions.Add("ActionLicenseMachine");
            }

            // On the rebuilt path the add entries need the toolbar flag and hasConnection, each
            // still gated by its own Helper switch.
            if (forToolbar && hasConnection)
            {
                if (Helper.CustomServersAllowed)
                {
                    result.DefaultActions.Add("ActionAdd");
                }

                if (Helper.PACAllowed)
                {
                    result.DefaultActions.Add("ActionAddPAC");
                }
                if (Helper.CustomCloudAllowed)
                {
                    result.DefaultActions.Add("ActionAddCloud");
                }
            }

            // A focussed plugin item gets the remove-connection entry whatever its connection
            // state.
            if (focussed is PluginItem)
            {
                result.DefaultActions.Add("ActionRemoveConnection");
            }

            // Toolbar entries for the focussed connection. Server connections get modify, connect
            // or disconnect, and settings; other connections get remove, reload when connected
            // and, for PAC items, modify. Modify is offered only while FocussedElement is
            // NoVisibility.
            if (hasConnection && forToolbar && focussed != null)
            {
                if (focussed.Connection.IsServerConnection)
                {
                    if (!focussed.Connection.ReadOnly && FileSystemView.FocussedElement == ItemVisibility.NoVisibility)
                    {
                        // && binds tighter than ||, so this reads (cloud allowed and a CloudItem)
                        // or (servers allowed and a ServerItem that is not a CloudItem). A
                        // CloudItem never qualifies through the server switch here.
                        if (Helper.CustomCloudAllowed && focussed is CloudItem ||
                            Helper.CustomServersAllowed && focussed is ServerItem && !(focussed is CloudItem))
                        {
                            result.DefaultActions.Add("ActionModify");
                        }
                    }
                    if (focussed.Connection.Connected)
                    {
                        result.DefaultActions.Add("ActionDisconnect");
                    }
                    else
                    {
                        result.DefaultActions.Add("ActionConnect");
                    }

                    result.DefaultActions.Add("ActionSettings");
                }
                else
                {
                    // Non-server connections can be removed from the toolbar whether connected or
                    // not; reload needs a live connection.
                    result.DefaultActions.Add("ActionRemove");

                    if (focussed.Connection.Connected)
                    {
                        result.DefaultActions.Add("ActionReload");
                    }

                    if (FileSystemView.FocussedElement == ItemVisibility.NoVisibility && focussed is PACItem)
                    {
                        result.DefaultActions.Add("ActionModify");
                    }
                }
            }
            else if (focussed is ServerItem && !focussed.Connection.Connected && hasConnection)
            {
                // A disconnected server reached outside the toolbar branch offers connect and, if
                // its connection is writable, settings/remove and modify. It then returns, so none
                // of the permission, clipboard or selection entries below are added.
                result.DefaultActions.Add("ActionConnect");
                // Unlike the toolbar check, this reads (CloudItem and cloud allowed) or servers
                // allowed. With CustomServersAllowed set, a CloudItem passes even when
                // CustomCloudAllowed is off.
                if (focussed is CloudItem && Helper.CustomCloudAllowed ||
                    Helper.CustomServersAllowed)
                {
                    if (!focussed.Connection.ReadOnly)
                    {
                        result.DefaultActions.Add("ActionSettingsRemove");
                        result.DefaultActions.Add("ActionModify");
                    }
                }
                return result;
            }

            // A disconnected PAC item returns here too. With PACAllowed off, the result holds only
            // the entries added before this point.
            if (focussed is PACItem && !focussed.Connection.Connected && hasConnection)
            {
                if (Helper.PACAllowed)
                {
                    result.DefaultActions.Add("ActionConnectPAC");
                    result.DefaultActions.Add("ActionModify");
                }
                return result;
            }


            // Folder-view menu for a server item. Each permission found in the connection
            // configuration adds its entry, while validate, goto filesystem and goto journal are
            // added unconditionally.
            if (focussed is ServerItem && isFolderView)
            {
                var config = focussed.Connection.Configuration;

                if (Helper.HasPermission(config, ConnectionConfiguration.GETLOGFILE))
                {
                    result.DefaultActions.Add("ActionViewLogFile");
                }

                if (Helper.HasPermission(config, MelnoTec.DMS.Connection.Collections.DMSPermissions.ManageFields))
                {
                    result.DefaultActions.Add("ActionFieldManager");
                }

                // Reduction replication needs SERVER_INFO and GET_CHANGESET and is withheld when
                // USER_READER is granted. For example, a configuration holding all three gets no
                // entry.
                if (!Helper.HasPermission(config, ConnectionConfiguration.USER_READER) &&
                    Helper.HasPermission(config, ConnectionConfiguration.SERVER_INFO) &&
                    Helper.HasPermission(config, ConnectionConfiguration.GET_CHANGESET))
                {
                    result.DefaultActions.Add("ActionReductionReplication");
                }

                result.DefaultActions.Add("ActionValidate");
                result.DefaultActions.Add("ActionGotoFilesystem");
                result.DefaultActions.Add("ActionGotoJournal");

                if (Helper.HasPermission(config, ConnectionConfiguration.JOURNAL) || Helper.HasPermission(config, MelnoTec.DMS.Connection.DMSConnection.DEVICE_MANAGEMENT))
                {
                    result.DefaultActions.Add("ActionGotoNotifications");
                }
                // Uses the same precedence as the disconnected case: a CloudItem qualifies through
                // either switch. The connection must not be read-only and hasConnection must hold.
                if ((focussed is CloudItem && Helper.CustomCloudAllowed || Helper.CustomServersAllowed) &&
                    !focussed.Connection.ReadOnly && hasConnection)
                {
                    result.DefaultActions.Add("ActionSettingsRemove");
                    result.DefaultActions.Add("ActionModify");
                }

                // Entries for an active server connection. Disconnect needs hasConnection.
                // Request-auth needs CONNECTION_ADMIN plus the Administrator credential, and
                // synchronization status needs DEVICE_MANAGEMENT plus CreateFilesFolders.
                if (focussed.Connection.Connected)
                {
                    if (hasConnection)
                    {
                        result.DefaultActions.Add("ActionDisconnect");
                    }
                    // The direct casts to ServerItem rely on the enclosing test that focussed is a
                    // ServerItem.
                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.CONNECTION_ADMIN) &&
                        ((ServerItem)focussed).Credentials.Contains(Credential.Administrator))
                    {
                        result.DefaultActions.Add("ActionRequestAuth");
                    }

                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.DEVICE_MANAGEMENT) &&
                        ((ServerItem)focussed).Credentials.Contains(Credential.CreateFilesFolders))
                    {
                        // The null-conditional chain turns a missing IActionItem into false, so
                        // synchronization status is offered unless the item reports
                        // CreateVersionCreate as true.
                        if (!(((focussed as ServerItem) as IActionItem)?.CreateVersionCreate ?? false))
                            result.DefaultActions.Add("ActionSynchronizationStatus");
                    }
                }
            }

            // Folder-view menu for a PAC item. Request-auth and goto-filesystem are added
            // regardless of PACAllowed. The device, details, info, reload and recreate entries
            // need PACAllowed, and the journal entry also needs the connection to have journal
            // entries.
            if (focussed is PACItem && isFolderView)
            {
                var config = focussed.Connection.Configuration;

                if (Helper.HasPermission(config, ConnectionConfiguration.GETLOGFILE))
                {
                    result.DefaultActions.Add("ActionViewLogFile");
                }

                if (Helper.HasPermission(config, ConnectionConfiguration.JOURNAL))
                {
                    result.DefaultActions.Add("ActionGotoNotifications");
                }
                if (Helper.PACAllowed)
                {
                    result.DefaultActions.Add("ActionPACGotoDevice");

                    result.DefaultActions.Add("ActionPACDetails");

                    if (focussed.Connection.HasJournalEntries)
                    {
                        result.DefaultActions.Add("ActionPACJournal");
                    }

                    result.DefaultActions.Add("ActionPACInfo");
                    result.DefaultActions.Add("ActionReload");

                    if (hasConnection)
                    {
                        result.DefaultActions.Add("ActionModify");
                    }

                    result.DefaultActions.Add("ActionRecreateList");
                }
                result.DefaultActions.Add("ActionRequestAuth");
                result.DefaultActions.Add("ActionGotoFilesystem");
            }

            // Folder-view menu for a folder. Lock-here depends on the folder's own CanDropLock;
            // auth and sync depend on connection permissions plus the folder's credentials. Cloud
            // access needs a cloud connection, ManageUserRights, SERVER_INFO and GET_CHANGESET,
            // and no USER_READER.
            if (focussed is FolderItem && isFolderView)
            {
                var folder = (FolderItem)focussed;
                if (folder.CanDropLock)
                    result.DefaultActions.Add("ActionFolderLockHere");

                if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.CONNECTION_ADMIN) && folder.Credentials.Contains(Credential.Administrator))
                {
                    result.DefaultActions.Add("ActionRequestAuth");
                }

                if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.DEVICE_MANAGEMENT) && folder.Credentials.Contains(Credential.CreateFilesFolders) && !folder.CreateVersionCreate)
                {
                    result.DefaultActions.Add("ActionSynchronizationStatus");
                }

                if (folder.Connection.IsCloudConnection && folder.Credentials.Contains(Credential.ManageUserRights) && Helper.HasPermission(folder.Connection.Configuration, ConnectionConfiguration.SERVER_INFO) &&
                    Helper.HasPermission(folder.Connection.Configuration, ConnectionConfiguration.GET_CHANGESET) && !Helper.HasPermission(folder.Connection.Configuration, ConnectionConfiguration.USER_READER))
                {
                    result.DefaultActions.Add("ActionCloudAccess");
                }
            }

            // Null when the focussed item does not implement ICredentialItem. It is reused by the
            // import, new-folder and PDF checks below.
            var attachedCreds = focussed as ICredentialItem;

            // Folders get the plain import entries and servers get the FS variants. Both need the
            // CreateFilesFolders credential on the focussed item itself.
            if (focussed is FolderItem && attachedCreds.Credentials.Contains(Credential.CreateFilesFolders))
            {
                result.DefaultActions.Add("ActionImport");
                result.DefaultActions.Add("ActionImportOutlook");
                result.DefaultActions.Add("ActionImportPlugin");
            }
            else if (focussed is ServerItem && attachedCreds.Credentials.Contains(Credential.CreateFilesFolders))
            {
                result.DefaultActions.Add("ActionFSImport");
                result.DefaultActions.Add("ActionFSImportOutlook");
                // With nothing selected on a server, the server's own auth and synchronization
                // entries are added here as well.
                if (selectedItems == null || selectedItems.Count == 0)
                {
                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.CONNECTION_ADMIN) && attachedCreds.Credentials.Contains(Credential.Administrator))
                    {
                        result.DefaultActions.Add("ActionRequestAuth");
                    }

                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.DEVICE_MANAGEMENT))
                    {
                        if (!(((focussed as ServerItem) as IActionItem)?.CreateVersionCreate ?? false))
                            result.DefaultActions.Add("ActionSynchronizationStatus");
                    }
                }
            }

            // Clipboard entries are withheld whenever a plugin item is selected or focussed. Copy
            // path is added for every other focus, including none.
            if (selectedItems == null || !selectedItems.Any(a => a is PluginItem))
            {
                if (!(focussed is PluginItem))
                {
                    result.DefaultActions.Add("ActionCopyPath");

                    // Paste availability runs the same CanPasteData check as the paste command,
                    // without messages. A clipboard access failure is logged and simply leaves
                    // Paste out.
                    try
                    {
                        if (CanPasteData(sender, SafeClipboard.GetDataObject(), false))
                        {
                            result.DefaultActions.Add("ActionPaste");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                    }
                    // Copy and Cut reuse FolderItemsAvailable silently. Passing isFolderView as
                    // allowGoto lets the folder view fall back to the focussed item when nothing
                    // is selected.
                    if (FolderItemsAvailable(sender, false, false, isFolderView))
                    {
                        result.DefaultActions.Add("ActionCopy");
                    }
                    if (FolderItemsAvailable(sender, true, false, isFolderView))
                    {
                        result.DefaultActions.Add("ActionCut");
                    }
                }
            }

            // Single-focus path, taken when nothing is selected or in the folder view; here the
            // focussed item alone decides the entries. Otherwise the else branch aggregates over
            // the selection.
            if (selectedItems == null || selectedItems.Count == 0 || isFolderView)
            {
                if (!(focussed is VirtualFolderItem))
                {
                    // New folder needs CreateFilesFolders on the focussed item and a live
                    // connection. Add-files and add-directories also need CanAddFiles, and
                    // ActionFileNew is further withheld when the item reports CreateVersionCreate
                    // as true.
                    if (attachedCreds != null && attachedCreds.Credentials.Contains(Credential.CreateFilesFolders) && focussed.Connection.Connected)
                    {
                        result.DefaultActions.Add("ActionNewFolder");
                        if (focussed is IActionItem && (focussed as IActionItem).CanAddFiles)
                        {
                            result.DefaultActions.Add("ActionAddFiles");
                            result.DefaultActions.Add("ActionAddDirectories");
                            if (((focussed as IActionItem) as IActionItem)?.CreateVersionCreate != true)
                                result.DefaultActions.Add("ActionFileNew");
                        }
                    }

                    // Delete, destroy, favorite, alert, rename and properties come straight from
                    // the focussed IActionItem's own flags, and only while FocussedElement is
                    // NoVisibility.
                    if (FileSystemView.FocussedElement == ItemVisibility.NoVisibility && focussed is IActionItem)
                    {
                        var item = (IActionItem)focussed;

                        if (item.CanDelete)
                        {
                            result.DefaultActions.Add("ActionDelete");
                        }

                        if (item.CanDestroy)
                        {
                            result.DefaultActions.Add("ActionDestroy");
                        }

                        if (item.CanBeFavorite)
                        {
                            result.DefaultActions.Add("ActionFolderFavorite");
                        }

                        if (item.IsFavorite)
                        {
                            result.DefaultActions.Add("ActionFolderUnfavorite");
                        }

                        if (item.CanAlertUserOnChange)
                        {
                            result.DefaultActions.Add("ActionAlertOnChange");
                        }

                        if (item.AlertUserOnChange)
                        {
                            result.DefaultActions.Add("ActionUnalertOnChange");
                        }

                        if (item.CanRename)
                        {
                            result.DefaultActions.Add("ActionRename");
                        }

                        result.DefaultActions.Add("ActionProperties");
                    }
                }

                // Goto filesystem is added for a VirtualFolderItem too, which the block above
                // excludes.
                if (focussed is FolderItem || focussed is PACItem || focussed is ServerItem || focussed is VirtualFolderItem)
                {
                    result.DefaultActions.Add("ActionGotoFilesystem");
                }

                // Folder-specific auth and sync entries for the focussed folder, using the same
                // permission and credential pairs as the folder-view block above.
                if (focussed is FolderItem)
                {
                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.CONNECTION_ADMIN) && (focussed as FolderItem).Credentials.Contains(Credential.Administrator))
                    {
                        result.DefaultActions.Add("ActionRequestAuth");
                    }

                    if (Helper.HasPermission(focussed.Connection.Configuration, ConnectionConfiguration.DEVICE_MANAGEMENT) && (focussed as FolderItem).Credentials.Contains(Credential.CreateFilesFolders))
                    {
                        if (!(((focussed as FolderItem) as IActionItem)?.CreateVersionCreate ?? false))
                            result.DefaultActions.Add("ActionSynchronizationStatus");
                    }
                }
            }
            else
            {
                // Aggregation over one or more selected items. Most flags named canX start true
                // and turn false as soon as one item lacks the capability, so they mean every item
                // has it; flags named canXDone turn true as soon as one item has it. For example,
                // three files of which two can be checked out give canCheckout false and
                // canCheckoutDone true, so only the file-specific checkout entry is added.
                bool canDelete = !(focussed is VirtualFolderItem);
                bool canDeleteDone = false;
                bool canDestroy = !(focussed is VirtualFolderItem);
                bool canDestroyDone = false;

                bool canCreateVersion = true;
                bool canCreateVersionDone = false;
                bool canArchive = true;
                bool canArchiveDone = false;
                bool canCheckout = true;
                bool canCheckoutDone = false;
                bool canStopCheckout = true;
                bool canStopCheckoutDone = false;

                bool canOpen = true;
                bool canOpenDone = false;
                bool canProperties = true;
                bool canLinkTo = true;
                bool canLinkToDone = false;
                bool canBeFavorite = true;
                bool canBeFavoriteDone = false;
                bool canCheckoutDelete = false;
                int canBeFavoriteInUse = 0;
                bool canAlertonChange = true;
                bool canAlertonChangeDone = false;
                int canAlertOnChangeInUse = 0;
                bool canTransfer = true;
                bool canTransferDone = false;

                bool canEdit = false;
                bool canOpenDo = true;
                bool canOpenDoDone = false;
                bool canEditDo = true;
                bool canEditDoDone = false;
                bool canPrintDo = true;
                bool canPrintDoDone = false;
                bool canDatev = true;
                bool canDatevDone = false;

                // A lockable folder sets someFoldersLockable and clears allFilesLockable; a
                // lockable non-folder does the reverse; any unlockable item clears all three
                // all-flags. A lockable file plus a lockable folder therefore leave only
                // allLockable set, which gives ActionLockHere at the end together with
                // ActionOnlysomeLockHere.
                bool allFilesLockable = true;
                bool allFoldersLockable = true;
                bool allLockable = true;
                bool someFilesLockable = false;
                bool someFoldersLockable = false;

                bool onlyFiles = true;
                bool onlyFolders = true;

                // Holds the shared ParentId while every IActionItem so far has the same one, and
                // null otherwise. For example, parents A, A, B give A, then A, then null. Folder
                // version, folder check-in with checkoutDelete, sync-add-files and version
                // splicing require it to be non-null.
                string canSyncOfficePath = null;

                bool canReduceReplicationDone = false;

                bool isOffice = false;

                bool showProperties = true;

                bool canSpliceVersions = true;

                // selectedItems is non-empty here, because the single-focus branch takes null and
                // empty selections.
                if (selectedItems[0] is IActionItem)
                {
                    canSyncOfficePath = ((IActionItem)selectedItems[0]).ParentId;
                }

                foreach (var item in selectedItems)
                {
                    // Properties navigation survives only if every item passes
                    // ValidPropertiesObject and, for action items, can also read info.
                    if (!EditPropertiesModel.ValidPropertiesObject(item))
                    {
                        showProperties = false;
                    }

                    var lockItem = item as ILockableItem;
                    if (lockItem != null && lockItem.CanDropLock)
                    {
                        if (item is FolderItem)
                        {
                            someFoldersLockable = true;
                            allFilesLockable = false;
                        }
                        else
                        {
                            someFilesLockable = true;
                            allFoldersLockable = false;
                        }
                    }
                    else
                    {
                        allFilesLockable = false;
                        allFoldersLockable = false;
                        allLockable = false;
                    }

                    if (item is IActionItem action)
                    {
                        // FolderItem and FolderLinkItem count as folders for onlyFiles and
                        // onlyFolders, but the lock flags above treat only FolderItem as a folder.
                        if (item is FolderItem || item is FolderLinkItem)
                        {
                            onlyFiles = false;
                        }
                        else
                        {
                            onlyFolders = false;
                        }
                        if (canSyncOfficePath != action.ParentId)
                        {
                            canSyncOfficePath = null;
                        }

                        // One item whose file name PreferOpen accepts is enough to add
                        // ActionFolderOpenSync.
                        if (Helper.PreferOpen(action.FileName))
                        {
                            isOffice = true;
                        }

                        // CanReadInfo feeds two flags: one unreadable item hides properties
                        // navigation, while one readable item is enough for
                        // canReduceReplicationDone.
                        if (!action.CanReadInfo)
                        {
                            showProperties = false;
                        }
                        else
                        {
                            canReduceReplicationDone = true;
                        }

                        if (!action.CanCreateVersion)
                        {
                            canCreateVersion = false;
                        }
                        else
                        {
                            canCreateVersionDone = true;
                        }

                        if (!action.CanArchive)
                        {
                            canArchive = false;
                        }
                        else
                        {
                            canArchiveDone = true;
                        }

                        // For delete and destroy, a VirtualFolderItem focus keeps the Done flags
                        // false even when items allow the action, matching the false starting
                        // values of canDelete and canDestroy above.
                        if (!action.CanDelete)
                        {
                            canDelete = false;
                        }
                        else if (!(focussed is VirtualFolderItem))
                        {
                            canDeleteDone = true;
                        }

                        if (!action.CanDestroy)
                        {
                            canDestroy = false;
                        }
                        else if (!(focussed is VirtualFolderItem))
                        {
                            canDestroyDone = true;
                        }

                        if (!action.CanCheckout)
                        {
                            canCheckout = false;
                        }
                        else
                        {
                            canCheckoutDone = true;
                        }

                        // Stop-checkout splits three ways. A refusal clears canStopCheckout. An
                        // item whose parent is an IActionItem with CreateVersionCheckin sets
                        // canCheckoutDelete instead of canStopCheckoutDone, which withholds the
                        // file check-in entry and, unless all items share a parent, the folder
                        // check-in entry too.
                        if (!action.CanStopCheckout)
                        {
                            canStopCheckout = false;
                        }
                        else if (item.Parent is IActionItem parent && parent.CreateVersionCheckin)
                        {
                            canCheckoutDelete = true;
                        }
                        else
                        {
                            canStopCheckoutDone = true;
                        }

                        if (!action.CanOpen)
                        {
                            canOpen = false;
                        }
                        else
                        {
                            canOpenDone = true;
                        }

                        // Link-to needs the item's own permission and a parent that accepts files.
                        // A permitted item under a parent that cannot add files leaves both flags
                        // unchanged.
                        if (!action.CanLinkTo)
                        {
                            canLinkTo = false;
                        }
                        else if (item.Parent is IActionItem parentLinkItem &&
                            parentLinkItem.CanAddFiles)
                        {
                            canLinkToDone = true;
                        }

                        if (!action.CanBeFavorite)
                        {
                            canBeFavorite = false;
                        }
                        else
                        {
                            canBeFavoriteDone = true;
                        }

                        // Counters of favorites and alert subscriptions. They are compared with
                        // the selection size later to choose between the full and partial removal
                        // entries.
                        if (action.IsFavorite)
                        {
                            canBeFavoriteInUse++;
                        }

                        if (!action.CanAlertUserOnChange)
                        {
                            canAlertonChange = false;
                        }
                        else
                        {
                            canAlertonChangeDone = true;
                        }

                        if (action.AlertUserOnChange)
                        {
                            canAlertOnChangeInUse++;
                        }

                        if (canTransfer && !CanTransferCheck(action, focussed)) // Can only check if canTransfer is enabled
                        {
                            canTransfer = false;
                        }
                        else
                        {
                            canTransferDone = true;
                        }

                        if (!action.CanDatevExport)
                        {
                            canDatev = false;
                        }
                        else
                        {
                            canDatevDone = true;
                        }

                        // Shell verbs registered for the file name decide the plain open, edit and
                        // print ids. open needs the open verb on every item; edit needs edit,
                        // print or printto; print needs CanEdit plus edit or print. Any item that
                        // cannot be opened clears all three.
                        if (action.CanOpen)
                        {
                            HashSet<string> set = ShellExecuteVerbs.GetVerbsForFile(action.FileName);

                            if (!set.Contains("open"))
                            {
                                canOpenDo = false;
                            }
                            else
                            {
                                canOpenDoDone = true;
                            }

                            if (!set.Contains("edit") && !set.Contains("print") && !set.Contains("printto"))
                            {
                                canEditDo = false;
                            }
                            else
                            {
                                canEditDoDone = true;
                            }

                            if (action.CanEdit)
                            {
                                if (!set.Contains("edit") && !set.Contains("print"))
                                {
                                    canPrintDo = false;
                                }
                                else
                                {
                                    canPrintDoDone = true;
                                }
                            }
                            else
                            {
                                canPrintDo = false;
                            }
                        }
                        else
                        {
                            canOpenDo = false;
                            canEditDo = false;
                            canPrintDo = false;
                        }

                        // Version splicing stays possible only while every action item is an
                        // editable .zip file that is not an attachment. canEdit turns true once
                        // any item has a .zip extension, editable or not. For example, a.zip
                        // (editable) and b.ZIP (not editable) give canEdit true and
                        // canSpliceVersions false.
                        if (action is FileAttachmentItemBase)
                        {
                            canSpliceVersions = false;
                        }
                        else if (!String.IsNullOrEmpty(action.FileName))
                        {
                            if (Path.GetExtension(action.FileName).Equals(".ZIP", System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                canEdit = true;
                            }
                            if (!action.CanEdit || !Path.GetExtension(action.FileName).Equals(".ZIP", System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                canSpliceVersions = false;
                            }
                        }
                        else
                        {
                            canSpliceVersions = false;
                        }
                    }
                    else
                    {
                        // A non-action item switches off every all-items flag and ends the loop.
                        // Done flags set by earlier items stay, but with onlyFiles false their
                        // file-specific block is skipped. canProperties is cleared only here, so
                        // ActionProperties appears unless a non-action item is selected.
                        canCreateVersion = false;
                        canArchive = false;
                        canDelete = false;
                        canCheckout = false;
                        canStopCheckout = false;
                        canOpen = false;
                        canBeFavorite = false;
                        canProperties = false;
                        canTransfer = false;
                        canEditDo = false;
                        canDatev = false;
                        canOpenDo = false;
                        canSpliceVersions = false;
                        canLinkTo = false;
                        canDestroy = false;
                        canAlertonChange = false;
                        allFilesLockable = false;
                        allFoldersLockable = false;
                        allLockable = false;
                        onlyFiles = false;
                        onlyFolders = false;

                        break;
                    }
                }

                // File-specific entries use the Done flags. When only files are selected, each
                // entry appears as soon as at least one file supports it.
                if (onlyFiles)
                {
                    if (canDeleteDone)
                        result.DefaultActions.Add("ActionFileDelete");

                    if (canArchiveDone)
                        result.DefaultActions.Add("ActionFileArchive");

                    if (canCreateVersionDone)
                        result.DefaultActions.Add("ActionFileVersion");

                    if (canCheckoutDone)
                        result.DefaultActions.Add("ActionFileCheckout");

                    if (canStopCheckoutDone)
                        result.DefaultActions.Add("ActionFileCheckin");

                    if (canOpenDone)
                        result.DefaultActions.Add("ActionFileOpen");

                    if (canLinkToDone)
                        result.DefaultActions.Add("ActionFileLinkTo");

                    if (canBeFavoriteDone)
                        result.DefaultActions.Add("ActionFileFavorite");

                    if (canAlertonChangeDone)
                        result.DefaultActions.Add("ActionFileAlertOnChange");

                    if (canDestroyDone)
                        result.DefaultActions.Add("ActionFileDestroy");

                    if (canOpenDoDone)
                        result.DefaultActions.Add("ActionFileShellOpen");

                    if (canEditDoDone)
                        result.DefaultActions.Add("ActionFileEdit");

                    if (canPrintDoDone)
                        result.DefaultActions.Add("ActionFilePrint");

                    if (canDatevDone)
                        result.DefaultActions.Add("ActionFileDatevExport");

                    if (canReduceReplicationDone)
                        result.DefaultActions.Add("ActionFolderReductionReplication");

                    if (canTransferDone)
                        result.DefaultActions.Add("ActionFileMove");

                    if (someFilesLockable)
                        result.DefaultActions.Add("ActionFileOnlysomeLockHere");
                }
                else if (onlyFolders)
                {
                    // An only-folders selection gets just the partial lock entry here; its other
                    // entries come from the all-items flags below.
                    if (someFoldersLockable)
                    {
                        result.DefaultActions.Add("ActionFolderOnlysomeLockHere");
                    }
                }
                else if (someFoldersLockable || someFilesLockable)
                {
                    // A mixed selection gets a single partial-lock entry covering both lockable
                    // files and lockable folders.
                    result.DefaultActions.Add("ActionOnlysomeLockHere");
                }

                // The generic entries below use the all-items flags and are added for files,
                // folders and mixed selections alike.
                if (canDelete)
                    result.DefaultActions.Add("ActionDelete");

                if (canArchive)
                    result.DefaultActions.Add("ActionFolderArchive");

                // Folder version additionally needs all items to share one parent.
                if (canCreateVersion && canSyncOfficePath != null)
                    result.DefaultActions.Add("ActionFolderVersion");

                if (canCheckout)
                    result.DefaultActions.Add("ActionFolderCheckout");

                if (canStopCheckout)
                {
                    // With canCheckoutDelete set, folder check-in still appears when all items
                    // share one parent.
                    if (!canCheckoutDelete || canSyncOfficePath != null)
                        result.DefaultActions.Add("ActionFolderCheckin");
                }

                if (canOpen)
                    result.DefaultActions.Add("ActionOpen");

                if (canProperties)
                    result.DefaultActions.Add("ActionProperties");

                // Sync-add-files also needs a shared parent and a focussed IActionItem that
                // accepts files.
                if (canLinkTo && canSyncOfficePath != null && focussed is IActionItem && ((IActionItem)focussed).CanAddFiles)
                    result.DefaultActions.Add("ActionSyncAddFiles");

                // If every selected item is a favorite, the full unfavorite entry is added; if
                // only some are, the partial one is added. For example, 2 favorites out of 3 give
                // ActionFolderOnlysomeUnfavorite.
                if (canBeFavorite)
                {
                    result.DefaultActions.Add("ActionFolderFavorite");

                    if (canBeFavoriteInUse > 0)
                    {
                        if (canBeFavoriteInUse == selectedItems.Count)
                        {
                            result.DefaultActions.Add("ActionFolderUnfavorite");
                        }
                        else
                        {
                            result.DefaultActions.Add("ActionFolderOnlysomeUnfavorite");
                        }
                    }
                }

                // Alerts follow the same pattern in the other order. All items subscribed gives
                // the full entry, some gives the partial one, and none adds nothing beyond
                // ActionAlertOnChange.
                if (canAlertonChange)
                {
                    result.DefaultActions.Add("ActionAlertOnChange");
                    if (canAlertOnChangeInUse == selectedItems.Count)
                    {
                        result.DefaultActions.Add("ActionUnalertOnChange");
                    }
                    else if (canAlertOnChangeInUse > 0)
                    {
                        result.DefaultActions.Add("ActionOnlysomeUnalertOnChange");
                    }
                }

                if (canDestroy)
                {
                    result.DefaultActions.Add("ActionDestroy");
                }

                // The plain verb strings open, edit and print are themselves action ids. The edit
                // id triggers the compare check near the end.
                if (canOpenDo)
                {
                    result.DefaultActions.Add("open");
                }

                if (canEditDo)
                {
                    result.DefaultActions.Add("edit");
                }

                if (canPrintDo)
                {
                    result.DefaultActions.Add("print");
                }

                if (canDatev)
                {
                    result.DefaultActions.Add("ActionFileDatev");
                }

                if (showProperties)
                {
                    // The properties test gates navigation to the filesystem view, not
                    // ActionProperties, which follows canProperties.
                    result.DefaultActions.Add("ActionGotoFilesystem");
                }

                if (canTransfer)
                {
                    result.DefaultActions.Add("ActionMove");
                }

                // Zip handling applies only when every selected item is a file and at least one
                // has a .zip extension. Version-file entries depend on GETVERSIONFILE permission
                // on the first item's connection, and the entry gated by canSpliceVersions uses
                // that permission constant itself as its id.
                if (canEdit && onlyFiles)
                {
                    if (Helper.HasPermission(selectedItems.First().Connection.Configuration, ConnectionConfiguration.GETVERSIONFILE))
                    {
                        result.DefaultActions.Add("ActionFileOpenOldVersion");
                        if (canSpliceVersions && canSyncOfficePath != null)
                        {
                            result.DefaultActions.Add(ConnectionConfiguration.GETVERSIONFILE);
                        }
                    }

                    if (!selectedItems.First().Connection.IsCloudConnection ||
                        !selectedItems.First().Connection.IsServerConnection)
                    {
                        result.DefaultActions.Add("ActionFolderFullSync");
                    }
                }

                if (isOffice)
                {
                    result.DefaultActions.Add("ActionFolderOpenSync");
                }

                // At most one lock-here entry is added, preferring files, then folders, then a
                // mixed set.
                if (allFilesLockable)
                {
                    result.DefaultActions.Add("ActionFileLockHere");
                }
                else if (allFoldersLockable)
                {
                    result.DefaultActions.Add("ActionFolderLockHere");
                }
                else if (allLockable)
                {
                    result.DefaultActions.Add("ActionLockHere");
                }
            }

            // Extras for exactly one selected item outside the folder view, excluding virtual
            // folders. The folder entries here mirror the folder-view ones but read the selected
            // item's credentials.
            if (selectedItems != null && selectedItems.Count == 1 && !(selectedItems[0] is VirtualFolderItem) && !isFolderView)
            {
                if (selectedItems[0] is FolderItem)
                {
                    if (Helper.HasPermission(selectedItems[0].Connection.Configuration, ConnectionConfiguration.CONNECTION_ADMIN)
                        && (selectedItems[0] as FolderItem).Credentials.Contains(Credential.Administrator))
                    {
                        result.DefaultActions.Add("ActionRequestAuth");
                    }
                    if (Helper.HasPermission(selectedItems[0].Connection.Configuration, ConnectionConfiguration.DEVICE_MANAGEMENT)
                        && (selectedItems[0] as FolderItem).Credentials.Contains(Credential.CreateFilesFolders))
                    {
                        if (!(((focussed as IActionItem) as IActionItem)?.CreateVersionCreate ?? false))
                            result.DefaultActions.Add("ActionSynchronizationStatus");
                    }
                    if (selectedItems[0].Connection.IsCloudConnection && (selectedItems[0] as FolderItem).Credentials.Contains(Credential.ManageUserRights)
                        && Helper.HasPermission(selectedItems[0].Connection.Configuration, ConnectionConfiguration.SERVER_INFO)
                        && Helper.HasPermission(selectedItems[0].Connection.Configuration, ConnectionConfiguration.GET_CHANGESET) &&
                        !Helper.HasPermission(selectedItems[0].Connection.Configuration, ConnectionConfiguration.USER_READER))
                    {
                        result.DefaultActions.Add("ActionCloudAccess");
                    }
                }
                // Rename, description for version items and revert all come from the single item's
                // own flags.
                if (selectedItems[0] is IActionItem)
                {
                    IActionItem item = (selectedItems[0] as IActionItem);
                    if (item.CanRename)
                    {
                        result.DefaultActions.Add("ActionRename");
                    }

                    if (item is VersionItem)
                    {
                        result.DefaultActions.Add("ActionFileDescription");
                    }

                    if (item.CanRevertTo)
                    {
                        result.DefaultActions.Add("ActionFileVersionRevert");
                    }

                    // Openable items add publish and refresh-time entries. A goto entry is added
                    // for link items, when the AllowGoto flag is passed, or when the focus is a
                    // virtual folder.
                    if (item.CanOpen)
                    {
                        result.DefaultActions.Add("ActionFilePubVersion");
                        result.DefaultActions.Add("ActionFileRefreshTime");
                        if (selectedItems[0] is ILinkItem || flags.HasFlag(AllowedActionFlags.AllowGoto) || focussed is VirtualFolderItem)
                        {
                            result.DefaultActions.Add("ActionFileGoto");
                        }

                        bool checkEdit = false;
                        var verbs = ShellExecuteVerbs.GetVerbsForFile(item.FileName);

                        // For a single editable item, print is added when its file type has an
                        // edit or print verb.
                        checkEdit = verbs.Contains("edit") || verbs.Contains("print");

                        if (item.CanEdit)
                        {
                            result.DefaultActions.Add("ActionFileEditOld");

                            if (checkEdit)
                            {
                                result.DefaultActions.Add("print");
                            }
                        }
                    }
                    // Checkout entries for a single item follow its own CanCheckout and
                    // CanUpdateCheckout.
                    if (item.CanCheckout)
                    {
                        result.DefaultActions.Add("ActionSyncCheckout");
                    }
                    if (item.CanUpdateCheckout)
                    {
                        result.DefaultActions.Add("ActionSyncUpdateCheckout");
                    }


                }
            }

            // The edit id is added only by the aggregated verb check above, so compare is
            // considered only after every selected item showed an edit, print or printto verb.
            if (result.DefaultActions.Contains("edit"))
            {
                AddOfficeCompare(selectedItems, result);
            }

            // PDF conversion needs a non-virtual focussed item that carries CreateFilesFolders and
            // whose CanAddFiles is true.
            if (!(focussed is VirtualFolderItem) && attachedCreds != null && attachedCreds.Credentials.Contains(Credential.CreateFilesFolders) &&
                (focussed is IActionItem) && (focussed as IActionItem).CanAddFiles)
            {
                AddPDFConvert(selectedItems, result);
            }

            // The view gets the last say on the finished list; the early returns above bypass this
            // call.
            FileSystemView.UpdateAllowedActions(result, flags);
            return result;
        }

        /// <summary>
        /// Adds a compare entry for one or two items when OfficeHelper reports compare support. One
        /// item needs a valid extension on its own; two items are judged as a pair. None, or three
        /// or more, add nothing, and any exception is logged and swallowed.
        /// </summary>
        private static void AddOfficeCompare(List<BaseItem> selectedFiles, ViewActions actions)
        {
            try
            {
                if (selectedFiles == null || selectedFiles.Count == 0 || selectedFiles.Count > 2 || !OfficeHelper.IsCompareSupported)
                {
                    return;
                }
                // For one item the extension check runs on its own extension, with a version
                // mapped to its parent's.
                if (selectedFiles.Count == 1 && OfficeHelper.IsExtensionValid(GetExtension(selectedFiles[0])))
                {
                    actions.DefaultActions.Add("ActionFileCompare");
                }
                else if (selectedFiles.Count == 2)
                {
                    var one = selectedFiles[0];

                    // GetCompareValues may replace one with a VersionItem's parent, so a version
                    // and its own file yield the same extension for the pair check.
                    GetCompareValues(ref one, out bool archived1,
                        out bool properlyCheckedIn1, out bool properlyCheckedOut1, out string extension1);

                    var two = selectedFiles[1];

                    GetCompareValues(ref two, out bool archived2,
                        out bool properlyCheckedIn2, out bool properlyCheckedOut2, out string extension2);

                    if (OfficeHelper.IsExtensionValid(extension1, extension2))
                    {
                        actions.DefaultActions.Add("ActionFileCompare2");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Offers whole-selection conversion when CanConvertToPdf accepts all extensions together.
        /// Otherwise, for a selection without folders or folder links, a single-item entry appears
        /// if at least one extension passes alone. A rejected set that contains a folder or folder
        /// link adds neither entry.
        /// </summary>
        private static void AddPDFConvert(List<BaseItem> selectedFiles, ViewActions actions)
        {
            try
            {
                if (selectedFiles == null || selectedFiles.Count == 0)
                {
                    return;
                }

                // Extensions include the leading dot and are empty for names without one; version
                // items contribute their parent's extension.
                var exts = selectedFiles.Select(a => GetExtension(a).ToLowerInvariant()).ToArray();

                if (OfficeHelper.CanConvertToPdf(PDFConversionSource.Unrestricted, exts))
                {
                    actions.DefaultActions.Add("ActionConvertToPDF");
                }
                else if (selectedFiles.All(d => !(d is FolderItem) && !(d is FolderLinkItem)))
                {
                    if (exts.Any(a => OfficeHelper.CanConvertToPdf(PDFConversionSource.Unrestricted, new[] { a })))
                    {
                        actions.DefaultActions.Add("ActionConvertToPDFsingle");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// A version item takes its parent's name, so a version of report.docx yields .docx
        /// whatever its own name is.
        /// </summary>
        private static string GetExtension(BaseItem a)
        {
            if (a is VersionItem)
            {
                a = a.Parent;
            }
            return Path.GetExtension(a.Name).ToLowerInvariant();
        }

        /// <summary>
        /// Fills comparison facts for one item: archived2 from HasFileDeps(false),
        /// properlyCheckedIn when the item has no checkout and cannot be checked out, and, for a
        /// version item, properlyCheckedOut from its parent's checkout. The ref parameter is
        /// redirected to the parent for version items before the extension is taken.
        /// </summary>
        private static void GetCompareValues(ref BaseItem a, out bool archived2, out bool properlyCheckedIn, out bool properlyCheckedOut,
            out string extension)
        {
            archived2 = false;
            properlyCheckedIn = false;
            properlyCheckedOut = false;
            if (a is IActionItem check)
            {
                archived2 = check.HasFileDeps(false);
                properlyCheckedIn = CheckoutManager.FindCheckout(a) == null && !check.CanCheckout;
            }
            if (a is VersionItem)
            {
                a = a.Parent;
                properlyCheckedOut = CheckoutManager.FindCheckout(a) != null;
            }
            extension = Path.GetExtension(a.Name).ToLowerInvariant();
        }

        /// <summary>
        /// Decides the transfer flag for one item. It must be an editable FileItem, the focussed
        /// item must resolve to folder info, and at least one folder field needs a non-empty
        /// default or a non-empty metadata value.
        /// </summary>
        private bool CanTransferCheck(IActionItem fsObject, BaseItem fsState)
        {
            if (!(fsObject is FileItem))
            {
                return false;
            }

            if (!fsObject.CanEdit)
            {
                return false;
            }

            FolderInfo info = Helper.GetFolderInfo(fsState);

            if (info == null)
            {
                return false;
            }

            // Without FSExtension, metadata stays null and only default values count. An extension
            // that throws makes the whole check false rather than falling back to defaults.
            Dictionary<string, string> metadata = null;
            if (FSExtension != null)
            {
                try
                {
                    metadata = FSExtension.GetMetadata(info.Id);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    return false;
                }
            }

            // With fields A (no default) and B (default "x") the result is true. With both
            // defaults empty, metadata {A: "v"} gives true and {A: ""} gives false.
            return info.Fields.Any(a => !String.IsNullOrEmpty(a.DefaultValue) ? true : (metadata?.ContainsKey(a.FieldId) ?? false) && !string.IsNullOrEmpty(metadata[a.FieldId]));
        }

        /// <summary>
        /// Checks whether the selection can go to the clipboard for copy (cut false) or cut,
        /// optionally showing the first reason it fails. With nothing selected and allowGoto set,
        /// the focussed item becomes the sole candidate and its parent takes the place of focussed.
        /// A cut needs rename/delete rights on each item's parent and no foreign lock; a copy needs
        /// copy rights on the item itself.
        /// </summary>
        private bool FolderItemsAvailable(object sender, bool cut, bool showMessage, bool allowGoto)
        {
            BaseItem focussed;
            List<BaseItem> selected;

            if (!FileSystemView.GetSelectedItem(sender, false, out focussed, out selected))
            {
                return false;
            }

            if (selected == null || selected.Count == 0)
            {
                if (!allowGoto)
                {
                    return false;
                }
                if (focussed == null)
                {
                    return false;
                }

                selected = new List<BaseItem>();
                selected.Add(focussed);
                focussed = focussed.Parent;
            }

            // A cut is refused when focussed (or, after the fallback, the parent) is a
            // VirtualFolderItem; a copy is not affected.
            if (focussed is VirtualFolderItem && cut)
            {
                if (showMessage)
                {
                    Message.ErrorBox(FileSystemView.Window, tr._("File or folder can not be moved here."));
                }
                return false;
            }

            // One failing item rejects the whole selection, and the first failing item decides
            // which message appears.
            foreach (var item in selected)
            {
                if (item is VirtualFolderItem)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("Folder '{0}' can not be copied or moved.", item.Name));
                    }
                    return false;
                }
                else if (item is VersionGroupItem)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("File version '{0}' can not be copied or moved.", item.Name));
                    }
                    return false;
                }
                else if (item is ServerItem)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("A connection can not be copied or moved here."));
                    }
                    return false;
                }
                else if (item is PACItem)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("A connection can not be copied or moved here."));
                    }
                    return false;
                }
                else if (item is VersionItem && cut)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("File version can not be cut or moved."));
                    }
                    return false;
                }
                else if (item is FileAttachmentItemBase && cut)
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("File attachment can not be cut or moved."));
                    }
                    return false;
                }
                else if (cut && item is ILockableItem tmp)
                {
                    // A lock held by the current user does not block a cut; a lock held elsewhere
                    // does.
                    if (tmp.Locked && !tmp.OwnLock)
                    {
                        if (showMessage)
                        {
                            Message.ErrorBox(FileSystemView.Window, tr._("'{0}' can not be copied or moved because it is locked. Please wait.", item.Name));
                        }
                        return false;
                    }
                }

                // Ok, check folder to delete.
                if (cut)
                {
                    // A cut checks RenameDeleteFilesFolders on the item's parent; an item whose
                    // parent carries no credentials is refused.
                    var attachedCreds = item.Parent as ICredentialItem;

                    if (attachedCreds != null && attachedCreds.Credentials.Contains(Credential.RenameDeleteFilesFolders))
                    {
                        continue;
                    }

                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("You don't have sufficient rights to move items in this directory."));
                    }
                    return false;
                }


                {
                    // Get destination credentials
                    ICredentialItem attach = null;
                    // A copy checks CopyFilesFolders on the item itself. Attachments and versions
                    // defer to their parent, applied in sequence, so an attachment of a version
                    // resolves to the file above it.
                    var itemParent = item;
                    if (itemParent is FileAttachmentItemBase)
                    {
                        itemParent = itemParent.Parent;
                    }
                    if (itemParent is VersionItem)
                    {
                        itemParent = itemParent.Parent;
                    }
                    attach = itemParent as ICredentialItem;

                    if (attach != null && attach.Credentials.Contains(Credential.CopyFilesFolders))
                    {
                        continue;
                    }
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("You don't have sufficient rights to copy items in this directory."));
                    }
                    return false;
                }
            }
            return true;
        }

        // Paste data from clipboard
        public bool CanPasteData(object sender, IDataObject data, bool showMessage)
        {
            // Decides whether clipboard or drag data can be pasted onto the focussed item,
            // optionally explaining a refusal. Internal data from ActionCopyData is checked item
            // by item against copyAndPasteItems; attachment descriptors and file drops are checked
            // by their contents; any other format returns false. Exceptions are logged and, with
            // showMessage, reported as a generic failure.
            if (data == null)
            {
                return false;
            }

            try
            {
                BaseItem focussed;
                List<BaseItem> selected;

                if (!FileSystemView.GetSelectedItem(sender, true, out focussed, out selected))
                {
                    return false;
                }

                if (focussed == null)
                {
                    return false;
                }

                // Pasting requires a connected target that is not a virtual folder.
                if (!focussed.Connection.Connected || focussed is VirtualFolderItem)
                {
                    return false;
                }

                // externalMove starts true for anything except this process's current internal
                // cut. It selects the credential the target must hold: CreateFilesFolders when
                // true, RenameDeleteFilesFolders for an internal cut.
                bool externalMove = !data.GetDataPresent(copyAndPasteFormat + copyAndPasteGuid.ToString()) || !internalIsCut;

                ICredentialItem attach = focussed as ICredentialItem;

                // The condition groups as (no credentials) or (missing the required credential) or
                // (target reports CreateVersionCreate and lacks ArchiveCheckoutCheckinOnly).
                if (attach == null ||
                    (!attach.Credentials.Contains(
                        externalMove ? Credential.CreateFilesFolders : Credential.RenameDeleteFilesFolders)) ||
                    (((focussed as IActionItem) as IActionItem)?.CreateVersionCreate ?? false) && !attach.Credentials.Contains(Credential.ArchiveCheckoutCheckinOnly))
                {
                    if (showMessage)
                    {
                        Message.ErrorBox(FileSystemView.Window, tr._("You don't have sufficient rights to move or copy selected files/folders."));
                    }

                    return false;
                }

                // Internal branch: the buffered items are checked, not the data object's payload.
                if (data.GetDataPresent(copyAndPasteFormat + copyAndPasteGuid.ToString()))
                {
                    if (copyAndPasteItems == null || copyAndPasteItems.Length == 0)
                    {
                        return false;
                    }
                    foreach (var copyItem in copyAndPasteItems)
                    {
                        // Items from another connection than the target turn the paste into an
                        // external move, and any disconnected source connection refuses the paste.
                        if (focussed.Connection != copyItem.Connection)
                        {
                            externalMove = true;
                        }

                        if (!copyItem.Connection.Connected)
                        {
                            if (showMessage)
                            {
                                Message.ErrorBox(FileSystemView.Window, tr._("Action not allowed, because folder is not in connected state."));
                            }
                            return false;
                        }
                    }
                    // Only an internal move checks foreign locks; copies of locked items are
                    // allowed.
                    if (!externalMove)
                    {
                        foreach (var copyItem in copyAndPasteItems)
                        {
                            if (copyItem is ILockableItem item)
                            {
                                if (item.Locked && !item.OwnLock)
                                {
                                    if (showMessage)
                                    {
                                        Message.ErrorBox(FileSystemView.Window, tr._("'{0}' can not be copied or moved because it is locked. Please wait.", copyItem.Name));
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                    // A buffer holding only version items is treated as external as well, matching
                    // PasteData, which puts version items in its versions list in every case.
                    if (!externalMove)
                    {
                        if (copyAndPasteItems.All(a => a is VersionItem))
                        {
                            externalMove = true;
                        }
                    }
                    // A server that cannot add files still accepts folders but refuses any
                    // FileItem in the buffer.
                    if (focussed is ServerItem)
                    {
                        if (!((focussed as ServerItem).CanAddFiles))
                        {
                            foreach (var copyItem in copyAndPasteItems)
                            {
                                if (copyItem is FileItem)
                                {
                                    if (showMessage)
                                    {
                                        Message.ErrorBox(FileSystemView.Window, tr._("Action not allowed, because server is in read only mode or in maintenance mode."));
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                    else if (!(focussed is FolderItem || focussed is PACItem))
                    {
                        // Any target other than a server, folder or PAC item is refused.
                        if (showMessage)
                        {
                            Message.ErrorBox(FileSystemView.Window, tr._("Please select a target folder to copy or move items."));
                        }
                        return false;
                    }

                    foreach (var item in copyAndPasteItems)
                    {
                        if (item.Connection == focussed.Connection)
                        {
                            // For an internal move, pasting into the item's own parent is refused;
                            // pasting an item onto itself is refused in every mode.
                            if (!externalMove && item.Parent != null && item.Parent.Id == focussed.Id)
                            {
                                if (showMessage)
                                {
                                    Message.ErrorBox(FileSystemView.Window, tr._("Source and target of a move operation cannot be identical."));
                                }
                                return false;
                            }
                            if (item.Id == focussed.Id)
                            {
                                if (showMessage)
                                {
                                    Message.ErrorBox(FileSystemView.Window, tr._("Parent and child folders will not be copied with a copy operation. Please select the parent folder."));
                                }
                                return false;
                            }
                        }
                        // A version item reaching here with externalMove false is refused without
                        // a message, for example in a same-connection cut of one file and one
                        // version.
                        if (item is VersionItem && !externalMove)
                        {
                            return false;
                        }

                        // Walks from the target up through its ancestors; finding the item means
                        // the target lies inside it. Copying folder X onto X/Y visits Y, then X,
                        // and stops with the parent-and-child message.
                        var parent = focussed;
                        while ((parent) != null)
                        {
                            if (item.Id == parent.Id && item.Connection == parent.Connection)
                            {
                                if (showMessage)
                                {
                                    Message.ErrorBox(FileSystemView.Window, tr._("Parent and child folders will not be copied with a copy operation. Please select the parent folder."));
                                }
                                return false;
                            }
                            parent = parent.Parent;
                        }
                        if (externalMove)
                        {
                            // Get source credentials
                            ICredentialItem attachedCreds = null;
                            try
                            {
                                // Source rights for an external move: the item, or the parent of
                                // an attachment or version, must grant CopyFilesFolders. A pass
                                // continues with the next item.
                                attach = null;
                                var itemParent = item;
                                if (itemParent is FileAttachmentItemBase)
                                {
                                    itemParent = itemParent.Parent;
                                }
                                if (itemParent is VersionItem)
                                {
                                    itemParent = itemParent.Parent;
                                }
                                attachedCreds = itemParent as ICredentialItem;
                            }
                            catch (Exception ex)
                            {
                                Logging.WriteException(ex);
                            }

                            if (attachedCreds != null && attachedCreds.Credentials.Contains(Credential.CopyFilesFolders))
                            {
                                continue;
                            }

                            if (showMessage)
                            {
                                Message.ErrorBox(FileSystemView.Window, tr._("You don't have sufficient rights to move '{0}' here.", item.Name));
                            }
                            return false;
                        }
                        {
                            // Ok, check folder to delete.
                            try
                            {
                                // Reached only for an internal move: the item's current parent
                                // must grant RenameDeleteFilesFolders.
                                attach = null;

                                attach = item.Parent as ICredentialItem;
                            }
                            catch (Exception ex)
                            {
                                Logging.WriteException(ex);
                            }

                            if (attach != null && attach.Credentials.Contains(Credential.RenameDeleteFilesFolders))
                            {
                                continue;
                            }
                            if (showMessage)
                            {
                                Message.ErrorBox(FileSystemView.Window, tr._("You don't have sufficient rights to copy '{0}' here.", item.Name));
                            }
                            return false;
                        }
                    }
                    return true;
                }
                else if (data.GetDataPresent("Outlook.Attachment") || data.GetDataPresent("FileGroupDescriptorW"))
                {
                    // True only for an IActionItem target whose CanAddFiles is false; a target
                    // that is not an IActionItem passes.
                    if (focussed is IActionItem && !(focussed as IActionItem)?.CanAddFiles == true)
                    {
                        if (showMessage)
                        {
                            Message.ErrorBox(FileSystemView.Window, tr._("Action not allowed, because server is in read only mode or in maintenance mode."));
                        }
                        return false;
                    }

                    OutlookDataObjectWpf od = new OutlookDataObjectWpf(data);
                    OutlookDataFile[] ma = null;
                    if (data.GetDataPresent("FileGroupDescriptorW"))
                    {
                        ma = (OutlookDataFile[])od.GetData("FileGroupDescriptorW");
                    }
                    else
                    {
                        ma = (OutlookDataFile[])od.GetData("Outlook.Attachment");
                    }
                    // Attachment data with at least one descriptor allows the paste; an empty or
                    // null list falls through to the file-drop check.
                    if (ma != null && ma.Length > 0)
                    {
                        return true;
                    }
                }
                if (data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
                {
                    string[] allPaths = null;
                    if (data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
                    {
                        // File drops need at least one path.
                        allPaths = (string[])data.GetData(System.Windows.Forms.DataFormats.FileDrop);
                        if (allPaths == null || allPaths.Length == 0)
                        {
                            if (showMessage)
                            {
                                Message.ErrorBox(FileSystemView.Window, tr._("No files or folders to copy - possibly internal error."));
                            }
                            return false;
                        }
                        // A server that cannot add files accepts the drop only if every path is an
                        // existing directory, so one plain file among them refuses it.
                        if (focussed is ServerItem)
                        {
                            if (!((focussed as ServerItem).CanAddFiles))
                            {
                                foreach (string filePath in allPaths)
                                {
                                    if (!Directory.Exists(filePath))
                                    {
                                        if (showMessage)
                                        {
                                            Message.ErrorBox(FileSystemView.Window, tr._("Action not allowed, because server is in read only mode or in maintenance mode."));
                                        }
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while probing the data object counts as not pasteable.
                Logging.WriteException(ex);
                if (showMessage)
                {
                    Message.ErrorBox(FileSystemView.Window, tr._("Selection not allowed for paste due to internal problem."));
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the internal buffer once the clipboard no longer holds the current per-copy
        /// format, clearing cut markers first. Returns true only when it actually dropped
        /// something.
        /// </summary>
        public static bool ClipboardChanged()
        {
            lock (copyAndPasteFormat)
            {
                if (copyAndPasteItems != null)
                {
                    if (!SafeClipboard.ContainsData(copyAndPasteFormat + copyAndPasteGuid.ToString()))
                    {
                        if (internalIsCut && copyAndPasteItems != null)
                        {
                            foreach (var item in copyAndPasteItems)
                            {
                                item.IsCopyAndPasteCut = false;
                            }
                        }
                        copyAndPasteItems = null;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the clipboard buffer when any buffered item belongs to the given connection,
        /// clearing cut markers; items from other connections are dropped with it. The clipboard
        /// content is not touched, and a later paste of it is refused by the empty-buffer check in
        /// CanPasteData.
        /// </summary>
        public static void CleanupConnection(SystemConnection connection)
        {
            var fConnection = connection;
            lock (copyAndPasteFormat)
            {
                if (copyAndPasteItems != null)
                {
                    if (copyAndPasteItems.Any(a => a.Connection == fConnection))
                    {
                        if (internalIsCut && copyAndPasteItems != null)
                        {
                            foreach (var item in copyAndPasteItems)
                            {
                                item.IsCopyAndPasteCut = false;
                            }
                        }
                        copyAndPasteItems = null;
                    }
                }
            }
        }

        /// <summary>
        /// Re-checks with CanPasteData before pasting. The clipboard is read a second time for
        /// PasteData, and any exception is logged.
        /// </summary>
        public void ActionPaste(object sender)
        {
            try
            {
                if (CanPasteData(sender, SafeClipboard.GetDataObject(), false))
                {
                    PasteData(sender, SafeClipboard.GetDataObject());
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Publishes the selection to the system clipboard. The selection is validated by
        /// FolderItemsAvailable with messages, and the static buffer and cut markers are replaced.
        /// A VirtualFileDataObject is then built with the per-copy format and, when every item is
        /// file-like, file descriptors whose contents are extracted on demand. onBeginCopy and
        /// onEndCopy are tied to the data object's start and end callbacks.
        /// </summary>
        public void ActionCopyData(object sender, bool cut, Action onBeginCopy, Action onEndCopy)
        {
            if (!FolderItemsAvailable(sender, cut, true, FileSystemView.FocussedElement == ItemVisibility.NoVisibility))
            {
                return;
            }

            BaseItem focussed;
            List<BaseItem> selected;

            if (!FileSystemView.GetSelectedItem(sender, false, out focussed, out selected))
            {
                return;
            }

            // Same fallback as FolderItemsAvailable. With no selection, the focussed item is
            // copied and its parent becomes focussed; the allowGoto test has already been made
            // there.
            if (selected == null || selected.Count == 0)
            {
                if (focussed == null)
                {
                    return;
                }
                selected = new List<BaseItem>();
                selected.Add(focussed);
                focussed = focussed.Parent;
            }

            int counter = 0;
            // needsDrop stays true only if every item is a file, version, search result or
            // attachment. One folder disables the file descriptors, and only the internal format
            // is published.
            bool needsDrop = true;

            foreach (var item in selected)
            {
                if (!(item is FileItem) && !(item is VersionItem) && !(item is SearchGridItem) && !(item is FileAttachmentItemBase))
                {
                    needsDrop = false;
                }
            }

            if (selected.Count == 0)
            {
                return;
            }
            // Cut markers of a previous cut are cleared after the new buffer is stored and before
            // the new markers are set, so an item cut twice in a row ends up marked.
            var previousCut = internalIsCut ? copyAndPasteItems : null;
            copyAndPasteItems = selected.ToArray();
            copyAndPasteGuid = Guid.NewGuid();
            internalIsCut = cut;
            if (previousCut != null)
            {
                foreach (var item in previousCut)
                {
                    item.IsCopyAndPasteCut = false;
                }
            }

            if (cut)
            {
                foreach (var item in copyAndPasteItems)
                {
                    item.IsCopyAndPasteCut = true;
                }
            }
            // Streams opened in streaming mode, shared between the descriptor callbacks and the
            // end callback and locked on itself.
            List<Stream> streamFiles = new List<Stream>();
            bool copyAsync = false;
            // Finds the window wrapper whose handle matches this view's window so its progress
            // indicator can reflect the transfer; when none matches, progress is left untouched.
            var mwm = MelnoTec.Common.Singleton<WindowManager, WindowManager>.Instance.GetDMSWindows()
                .FirstOrDefault(a => ((System.Windows.Forms.IWin32Window)this.FileSystemView.Window).Handle == ((System.Windows.Forms.IWin32Window)a.Window).Handle);

            // The first callback marks the transfer as asynchronous, runs onBeginCopy and starts
            // progress. The second closes every opened stream, stops progress and runs onEndCopy.
            var dataObject = new MelnoTec.Common.VirtualFileDataObject(_ =>
            {
                copyAsync = true;
                onBeginCopy?.Invoke();
                mwm?.Progress.SetJobRunning(true);
            }, _ =>
            {
                lock (streamFiles)
                {
                    foreach (var f in streamFiles)
                    {
                        f.Close();
                    }
                }
                mwm?.Progress.SetJobRunning(false);
                onEndCopy?.Invoke();
            });
            dataObject.IsAsynchronous = true;

            // The internal marker is stored under the registered id for format name plus Guid,
            // with the Guid's 16 bytes as payload. CanPasteData and PasteData test only for the
            // format's presence.
            dataObject.SetData((short)System.Windows.Forms.DataFormats.GetFormat(copyAndPasteFormat + copyAndPasteGuid.ToString()).Id, copyAndPasteGuid.ToByteArray());

            if (needsDrop)
            {
                // Move/Write
                var descriptors = new MelnoTec.Common.VirtualFileDataObject.FileDescriptor[copyAndPasteItems.Length];

                // In-memory copy is used unless an item is not an IActionItem, reports a negative
                // size, or the total exceeds 64 MiB (67,108,864 bytes). For example, files of 30,
                // 20 and 20 MiB total 70 MiB and switch to streaming.
                bool downloadInMemory = true;
                long fileSize = 0;
                counter = 0;
                for (; counter < copyAndPasteItems.Length; counter++)
                {
                    if (!(copyAndPasteItems[counter] is IActionItem action))
                    {
                        downloadInMemory = false;
                        break;
                    }
                    if (action.Size < 0)
                    {
                        downloadInMemory = false;
                        break;
                    }
                    fileSize += action.Size;
                }
                if (fileSize > 64 * 1024 * 1024)
                {
                    // Use stream copy for files with more than 64MB.
                    downloadInMemory = false;
                }

                counter = 0;
                for (; counter < copyAndPasteItems.Length; counter++)
                {
                    var fsObject = copyAndPasteItems[counter];

                    var name = "";
                    long? size = null;
                    DateTime? date = null;

                    // Descriptor name, size and time come from the item's own type. Versions use
                    // the name with version, files their DataInfo (modified time, else created),
                    // and search results and attachments their own fields; anything else only has
                    // a name.
                    if (fsObject is VersionItem version)
                    {
                        name = version.FileNameWithVersion;
                        size = version.Size;
                        date = version.Date;
                    }
                    else if (fsObject is FileItem file)
                    {
                        name = file.Name;
                        if (file.DataInfo != null)
                        {
                            size = file.DataInfo.Size;
                            date = (file.DataInfo.Modified != null ? file.DataInfo.Modified : file.DataInfo.Created);
                        }
                    }
                    else if (fsObject is SearchGridItem searchItem)
                    {
                        name = searchItem.FileName;
                        size = searchItem.Size;
                        date = (searchItem.ModifiedOn != null ? searchItem.ModifiedOn : searchItem.CreatedOn);
                    }
                    else if (fsObject is FileAttachmentItemBase attachment)
                    {
                        name = attachment.FileName;
                        size = attachment.Size;
                        date = attachment.Modified;
                    }
                    else
                    {
                        name = fsObject.Name;
                    }
                    // Times are converted to UTC, and a MinValue time leaves the descriptor's
                    // change time unset.
                    if (date != null)
                    {
                        date = date.Value.ToUniversalTime();
                    }
                    descriptors[counter] = new MelnoTec.Common.VirtualFileDataObject.FileDescriptor
                    {
                        Name = name,
                        Length = size,
                        ChangeTimeUtc = (date != null && date.Value != DateTime.MinValue) ? date : null
                    };

                    if (downloadInMemory)
                    {
                        // In-memory mode: the callback blocks until a background job has written
                        // the whole item into the target stream. An extraction error is rethrown
                        // from Wait wrapped in an AggregateException.
                        descriptors[counter].CopyToStream = (Stream out_stream) =>
                        {
                            var progressJob = new TaskCompletionSource<bool>();

                            ProgressWrapper.RunBackgroundJob(Helper.GetProgress(FileSystemView.Window), FileSystemView.Window, (progress) =>
                            {
                                try
                                {
                                    BgJobs.ExtractToStream(progress, fsObject, out_stream);
                                    progressJob.SetResult(true);
                                }
                                catch (Exception ex)
                                {
                                    progressJob.SetException(ex);
                                }
                            }, false);
                            progressJob.Task.Wait();
                        };
                    }
                    else
                    {
                        // Streaming mode: each request starts a background extraction into a
                        // PipeStream and returns it wrapped with the expected length, or 0 when
                        // unknown. The pipe is recorded so the end callback can close it.
                        descriptors[counter].GetIStream = () =>
                        {
                            PipeStream results = new PipeStream();

                            ProgressWrapper.RunBackgroundJob(Helper.GetProgress(FileSystemView.Window), FileSystemView.Window, (progress) =>
                            {
                                BgJobs.ExtractToStream(progress, fsObject, results);
                            }, false);
                            lock (streamFiles)
                            {
                                streamFiles.Add(results);
                            }
                            return new StreamWrapper(results, size != null ? size.Value : 0);
                        };
                    }
                }

                // FileGroupDescriptorW is registered with an empty byte array before the
                // descriptor array is set.
                dataObject.SetData((short)System.Windows.Forms.DataFormats.GetFormat("FileGroupDescriptorW").Id, new byte[0]);

                dataObject.SetData(descriptors);
            }

            // Replaces the system clipboard content. From here on, ClipboardChanged can notice
            // when something else overwrites it.
            System.Windows.Forms.Clipboard.SetDataObject(dataObject);

            // If the begin callback has not run by now, any streams opened during the call are
            // closed here rather than by the end callback.
            if (!copyAsync)
            {
                lock (streamFiles)
                {
                    foreach (var f in streamFiles)
                    {
                        f.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs a paste onto the focussed item for the same three data kinds CanPasteData handles,
        /// without repeating its rights checks; ActionPaste calls CanPasteData first.
        /// </summary>
        public void PasteData(object sender, IDataObject data)
        {
            BaseItem focussed;
            List<BaseItem> selected;

            if (!FileSystemView.GetSelectedItem(sender, true, out focussed, out selected))
            {
                return;
            }

            if (focussed == null)
            {
                return;
            }

            // A virtual folder target ends the paste silently.
            if (focussed is VirtualFolderItem)
            {
                return;
            }

            if (data.GetDataPresent(copyAndPasteFormat + copyAndPasteGuid.ToString()))
            {
                if (copyAndPasteItems == null || copyAndPasteItems.Length == 0)
                {
                    return;
                }

                var active = new List<BaseItem>();
                var versions = new List<BaseItem>();

                // move is true for a copied buffer and false for a cut. True selects the CopyItems
                // job below; false selects MoveCopyItems.
                bool move = !internalIsCut;

                // A cut whose items come from another connection than the target can only be
                // copied. Declining the question cancels the paste and keeps the buffer.
                if (internalIsCut && copyAndPasteItems.Any(a => a.Connection != focussed.Connection))
                {
                    if (Message.Question(FileSystemView.Window, tr._("Can not move across connections. Force copy?")) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    move = true;
                }

                // Version items go to versions in every case. Other items go to active for a move,
                // or to versions when copying.
                foreach (var item in copyAndPasteItems)
                {
                    if (move || item is VersionItem)
                    {
                        versions.Add(item);
                    }
                    else
                    {
                        active.Add(item);
                    }
                }

                // The main window is activated, and the view's auto-select list and selection are
                // cleared before the job receives AutoselectNodes.
                FileSystemView.MainWindowActivate();

                FileSystemView.AutoselectNodes.Clear();
                FileSystemView.ClearSelection();
                // Copies run as a modal, cancellable job; moves run as a background job on the
                // window's progress indicator.
                if (move)
                {
                    ProgressWrapper.RunJob(FileSystemView.Window, tr._("Copying items"), (progress) =>
                        BgJobs.CopyItems(progress, focussed, versions, FileSystemView.AutoselectNodes, MelnoTec.DMS.Connection.Types.FileSystemEditOptions.Default),
                        ProgressWindow.Options.Modal | ProgressWindow.Options.CanCancel);
                }
                else
                {
                    ProgressWrapper.RunBackgroundJob(Helper.GetProgress(FileSystemView.Window), FileSystemView.Window, (progress) =>
                        BgJobs.MoveCopyItems(progress, focussed, active, versions, FileSystemView.AutoselectNodes, MelnoTec.DMS.Connection.Types.FileSystemEditOptions.Default), false);
                }

                // After a cut is pasted, the buffer is released and its markers cleared, so the
                // same cut cannot be pasted twice. A copied buffer stays for repeated pastes.
                if (internalIsCut)
                {
                    if (internalIsCut && copyAndPasteItems != null)
                    {
                        foreach (var item in copyAndPasteItems)
                        {
                            item.IsCopyAndPasteCut = false;
                        }
                    }
                    copyAndPasteItems = null;
                }
                return;
            }
            else if (data.GetDataPresent("Outlook.Attachment") || data.GetDataPresent("FileGroupDescriptorW"))
            {
                // Attachment descriptors are read first. Each upload gets a temp-directory path
                // built from the trimmed file name, plus a stream factory that the upload job
                // opens later.
                OutlookDataObjectWpf od = new OutlookDataObjectWpf(data);
                OutlookDataFile[] ma = null;
                if (data.GetDataPresent("FileGroupDescriptorW"))
                {
                    ma = (OutlookDataFile[])od.GetData("FileGroupDescriptorW");
                }
                else
                {
                    ma = (OutlookDataFile[])od.GetData("Outlook.Attachment");
                }
                try
                {
                    var filesToImport = new List<BgJobs.UploadFile>();

                    for (int i = 0; i < ma.Length; i++)
                    {
                        // id copies the loop counter because a C# for-loop variable is shared by
                        // all closures; without it every stream request would see ma.Length and
                        // index past the end.
                        int id = i;
                        var encrypt = new BgJobs.UploadFile();
                        encrypt.FullPath = Path.GetTempPath() + ma[i].FileName.Trim();
                        // The dispatcher of the thread building the list is captured, so the data
                        // object is read through that thread whichever thread the upload job calls
                        // the factory from.
                        var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                        encrypt.FileStream = () =>
                        {
                            Stream r = null;
                            disp.Invoke(() =>
                            {
                                r = od.GetData("Outlook.Attachment.StreamContents", id, ma[id]);
                            });
                            return r;
                        };
                        encrypt.IsTempPath = true;
                        encrypt.Created = ma[i].CreationTime;
                        encrypt.Modified = ma[i].LastWriteTime;
                        encrypt.Size = (long)ma[i].Size;
                        encrypt.Options = MelnoTec.DMS.Connection.Types.FileSystemEditOptions.Default;
                        filesToImport.Add(encrypt);
                    }

                    FileSystemView.AutoselectNodes.Clear();
                    FileSystemView.ClearSelection();
                    ProgressWrapper.RunJob(FileSystemView.Window, tr._("Importing {0} files from Outlook", filesToImport.Count), (progress) =>
                        BgJobs.UploadFiles(progress, focussed, filesToImport.ToArray(), BgJobs.UploadFlags.None, FileSystemView.AutoselectNodes, null),
                        ProgressWindow.Options.Modal | ProgressWindow.Options.CanCancel | ProgressWindow.Options.ShowDetails);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
                // With attachments present the paste ends here. An empty list falls through to the
                // file-drop branch, and a null list makes the loop above throw, which is logged
                // before falling through.
                if (ma != null && ma.Length > 0)
                {
                    return;
                }
            }
            // Each dropped path must exist as a file or directory; one missing path aborts the
            // whole paste with a message.
            if (data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                string[] allPaths = null;
                if (data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
                {
                    allPaths = (string[])data.GetData(System.Windows.Forms.DataFormats.FileDrop);
                    if (allPaths == null || allPaths.Length == 0)
                    {
                        return;
                    }
                    foreach (var filePath in allPaths)
                    {
                        if (!System.IO.File.Exists(filePath) && !System.IO.Directory.Exists(filePath))
                        {
                            Message.ErrorBox(FileSystemView.Window, tr._("Upload of file or folder '{0}' is not allowed.", filePath));
                            return;
                        }
                    }

                    FileSystemView.AutoselectNodes.Clear();
                    FileSystemView.ClearSelection();
                    // Uploads are built one per dropped path, in the same order as allPaths.
                    var files = new BgJobs.UploadFile[allPaths.Length];
                    for (int i = 0; i < allPaths.Length; i++)
                    {
                        files[i] = new BgJobs.UploadFile();
                        files[i].FullPath = allPaths[i];
                        files[i].Options = MelnoTec.DMS.Connection.Types.FileSystemEditOptions.Default;
                        try
                        {
                            // Size and times are filled only for existing files. Directories keep
                            // default values, and a failing FileInfo is logged while the entry
                            // keeps just its path and options.
                            System.IO.FileInfo info = new System.IO.FileInfo(allPaths[i]);

                            if (info.Exists)
                            {
                                files[i].Size = info.Length;
                                files[i].Created = info.CreationTime;
                                files[i].Modified = info.LastWriteTime;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            continue;
                        }
                    }
                    // All paths go to one modal, cancellable upload job into the focussed item.
                    ProgressWrapper.RunJob(FileSystemView.Window, tr._("Importing {0} files", files.Length), (progress) =>
                        BgJobs.UploadFiles(progress, focussed, files, BgJobs.UploadFlags.None, FileSystemView.AutoselectNodes, null),
                        ProgressWindow.Options.Modal | ProgressWindow.Options.CanCancel | ProgressWindow.Options.ShowDetails);
                }
            }
        }

        /// <summary>
        /// Tells whether an item is part of the current cut buffer; a copied buffer reports false
        /// for every item. The lookup uses Enumerable.Contains with default equality.
        /// </summary>
        public static bool IsCopyAndPasteCut(BaseItem item)
        {
            if (internalIsCut)
            {
                return copyAndPasteItems?.Contains(item) ?? false;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached action for id, calling create with this helper only on the first
        /// request. update runs on every call, including the first.
        /// </summary>
        public IToolbarAction GetOrCreateToolbarAction(String id, Func<FileSystemViewHelper, IToolbarAction> create, Action<IToolbarAction> update = null)
        {
            if (!m_ToolbarActions.ContainsKey(id))
            {
                m_ToolbarActions[id] = create(this);
            }
            var action = m_ToolbarActions[id];
            update?.Invoke(action);
            return action;
        }
    }
}
