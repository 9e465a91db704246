/*
 * File picker dialog built on the file system view, rooted at the given connection. It filters
 * listed files by extension and trims the view's default actions to a fixed list. It handles
 * version and archive flags, where the selected folder can force versioning on, and stores dialog
 * size and tree split in user settings. The constructor restores that layout. GotoPath navigates
 * only on its first call, to a link resolved by GotoLink, else the GotoItem, else a connected
 * server. Close sets DialogResult to true only when the overridable DoClose agrees.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm.DataAnnotations;
using TorroNix.FileView.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;
using TorroNix.Properties;

namespace TorroNix.Models
{
    internal class FileDialogModel : FileSystemViewModel
    {
        private readonly SystemConnection m_connection;
        /// <summary>
        /// Shared "All files" entry whose empty Filter lets IsItemAllowed pass every item;
        /// AllowedExtensions adds it again as the last entry each time the list is rebuilt.
        /// </summary>
        private readonly FileFilter m_allFilesFilter = new FileFilter { DisplayName = tr._("All files"), Filter = string.Empty };
        /// <summary>
        /// Holds the user's DoVersion choice while CanEditVersion is false, so it can be restored
        /// when the folder stops forcing versioning.
        /// </summary>
        private bool m_lastEditVersionValue;
        private string[] m_allowedExtensions;
        public FileDialogModel(ParentWindowEx pwin, SystemConnection systemConnection) : base(pwin, new TorroNix.SystemItems.SystemRootItem(systemConnection), false)
        {
            Filters = new ObservableCollection<FileFilter>();
            Filters.Add(m_allFilesFilter);
            // An empty filter means no extension restriction.
            SelectedFilter = string.Empty;
            ShowVersionAndArchive = false;
            CanEditVersion = true;

            m_connection = systemConnection;

            // Both a change inside SelectedFiles and a property change notice lead to
            // UpdateSelection, the hook subclasses override.
            SelectedFiles.CollectionChanged += SelectedFiles_CollectionChanged;
            PropertyChanged += propertyChanged;

            // Runs last so the restored size and tree factor override anything set earlier in
            // construction.
            LoadUIState();
        }

        public double DialogWidth { get => GetValue<double>(nameof(DialogWidth)); set { SetValue(value, nameof(DialogWidth)); } }
        public double DialogHeight { get => GetValue<double>(nameof(DialogHeight)); set { SetValue(value, nameof(DialogHeight)); } }
        /// <summary>
        /// Composite view of DialogWidth and DialogHeight; setting it writes both values
        /// separately.
        /// </summary>
        public System.Windows.Size DialogSize
        {
            get => new System.Windows.Size(DialogWidth, DialogHeight);
            set
            {
                DialogWidth = value.Width;
                DialogHeight = value.Height;
            }
        }

        public string Title { get => GetValue<string>(); set => SetValue(value); }

        public string CloseCaption { get => GetValue<string>(); set => SetValue(value); }

        public string FileName { get => GetValue<string>(); set => SetValue(value); }

        public bool FileNameEnabled { get => GetValue<bool>(); set => SetValue(value); }

        public bool ShowVersionAndArchive { get => GetValue<bool>(); set => SetValue(value); }

        public bool DoVersion
        {
            get => GetValue<bool>();
            set
            {
                SetValue(value);
                // Turning versioning off also clears archiving, so DoArchive is never left on
                // without DoVersion; turning it back on does not restore DoArchive.
                if (!value)
                    DoArchive = false;
            }
        }

        protected override void OnSelectedFolderChanged()
        {
            // A folder whose CreateVersionCreate is true locks versioning; a null selection or a
            // folder that is not an IActionItem leaves it editable.
            CanEditVersion = (SelectedFolder as IActionItem)?.CreateVersionCreate != true;
        }

        public bool CanEditVersion
        {
            get => GetValue<bool>();
            set
            {
                // Acts only on a real change. Locking saves DoVersion and forces it true;
                // unlocking restores the saved value. For example, a user with DoVersion false
                // enters a locking folder and gets true, then on leaving gets false back, which
                // also clears DoArchive.
                if (SetValue(value))
                {
                    if (!value)
                    {
                        m_lastEditVersionValue = DoVersion;
                        DoVersion = true;
                    }
                    else
                        DoVersion = m_lastEditVersionValue;
                }
            }
        }

        public bool DoArchive { get => GetValue<bool>(); set => SetValue(value); }

        [Command]
        public void Close()
        {
            // A subclass can veto via DoClose, in which case the window stays open.
            if (!DoClose())
                return;
            // Relies on HelperService being present, which CanClose checks before the command is
            // enabled.
            HelperService.CurrentWindow.DialogResult = true;
            HelperService.CloseWindow();
        }

        public bool CanClose()
        {
            return HelperService != null && InternalCanClose();
        }

        protected virtual bool InternalCanClose()
        {
            return !string.IsNullOrEmpty(FileName);
        }

        [Command]
        public void CloseOnDoubleClick(MouseButtonEventArgs e)
        {
            // Only a left-button double click closes; marking the event handled stops further
            // processing of that click.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
            {
                e.Handled = true;
                Close();
            }
        }

        public bool CanCloseOnDoubleClick(MouseButtonEventArgs e)
        {
            // The base InternalCanCloseOnDoubleClick returns false, so the double-click and Return
            // commands stay disabled unless a subclass overrides it.
            return InternalCanCloseOnDoubleClick();
        }

        protected virtual bool InternalCanCloseOnDoubleClick()
        {
            return false;
        }

        [Command]
        public void CloseOnReturn(KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Only a plain Enter closes; with Shift, Ctrl or Alt held the key is left
                // unhandled.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    Close();
                }
            }
        }

        public bool CanCloseOnReturn(KeyEventArgs e)
        {
            // The Return-key command shares the double-click predicate, so both are enabled or
            // disabled together.
            return InternalCanCloseOnDoubleClick();
        }

        [Command]
        public void Cancel()
        {
            HelperService?.CloseWindow();
        }

        /// <summary>
        /// Names of the default view actions kept by UpdateAllowedActions; every other default
        /// action is removed.
        /// </summary>
        private string[] AllowedActions = new string[]
        {
            "ActionFileGoto",
            "openInWindowsExplorer",
            "doLookout",
            "editItemMetaData",
            "ActionFolderVersion",
            "createDMSArchiveItem",
            "createDocument",
            "sendDocumentToServer",
            "sendToServerObject",
            "ActionFolderArchive",
            "doCloudVersion",
            "downloadPacsContent"
        };

        public string[] AllowedExtensions
        {
            get => m_allowedExtensions;
            // Rebuilds the filter list: each extension is lower-cased and given a leading dot, so
            // "PDF" becomes ".pdf" shown as the type name plus " (*.pdf)". The first entry is then
            // selected, which is the first extension, or All files when the array is null or
            // empty.
            set
            {
                m_allowedExtensions = value;
                Filters.Clear();
                if (value != null)
                {
                    foreach (var ext in value)
                    {
                        var lwrExt = ext.ToLower();
                        if (!lwrExt.StartsWith("."))
                            lwrExt = "." + lwrExt;
                        var description = FileTypeNames.GetNameForExtension(lwrExt);
                        description = description + " (*" + lwrExt + ")";
                        Filters.Add(new FileFilter() { DisplayName = description, Filter = lwrExt });
                    }
                }
                Filters.Add(m_allFilesFilter);
                SelectedFilter = Filters.First().Filter;
            }
        }

        protected GotoPath m_gotoitem = null;
        public GotoPath GotoItem
        {
            get => m_gotoitem;
            // Only values set before the initial navigation become its target; later assignments
            // just update m_gotoitem.
            set
            {
                m_gotoitem = value;
                if (!m_InitialGotoExecuted)
                    m_initialGotoItem = value;
            }
        }

        private bool m_InitialGotoExecuted = false;
        private GotoPath m_initialGotoItem = null;
        private ResolveLinkResult m_InitialResolveLinkResult = null;
        internal void GotoPath()
        {
            // One-shot guard: after the first call, later calls do nothing, even if GotoItem or a
            // link changes.
            if (!m_InitialGotoExecuted)
            {
                m_InitialGotoExecuted = true;
                if (m_InitialResolveLinkResult != null)
                {
                    // The resolved link is processed inside a progress job parented to the dialog
                    // window.
                    Action<IProgressParentWindow> action = (pw) =>
                    {
                        m_InitialResolveLinkResult.Process(pw);
                    };
                    ProgressWrapper.RunJob(Window, tr._("Go to file"), action);
                }
                else if (m_initialGotoItem != null)
                    GotoPath(m_initialGotoItem);
                else
                {
                    // Without an explicit connection, the first connected entry among servers,
                    // then cloud connections, then PACS is used. Its empty paths target the root.
                    // If none is connected, no navigation happens.
                    var server = m_connection ?? ConnectionManager.GetServers().Union(ConnectionManager.GetCloudConnections()).Union(ConnectionManager.GetPACS()).Where(a => a.Connected).FirstOrDefault();
                    if (server != null)
                        GotoPath(new GotoPath { Server = server, ContentPath = new string[] { }, StructurePath = new string[] { }, TryKeepTree = true });
                }
            }
        }

        internal void GotoLink(string link, bool ignoreError = false)
        {
            try
            {
                // This only stores the result; navigation happens in GotoPath, so a link matters
                // only if set before that first call. On failure the earlier result is kept and an
                // error is shown unless ignoreError is set.
                m_InitialResolveLinkResult = LinkHelper.Instance.ResolveLink(Window, link, this, true);
            }
            catch (Exception ex)
            {
                if (!ignoreError)
                    Message.Error(Window, 30, ex, null, tr._("Unable to go to DMS Link: {0}", ex.Unwrap().Message));
            }
        }

        public ObservableCollection<FileFilter> Filters { get => GetValue<ObservableCollection<FileFilter>>(); private set => SetValue(value); }

        public string SelectedFilter 
        { 
            get => GetValue<string>(); 
            set 
            { 
                if (SetValue(value))
                    UpdateFileViewFilter();
            } 
        }

        private void propertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name signals that all properties changed, so the selection
            // is refreshed as well.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(SelectedFiles))
                UpdateSelection();
        }

        private void SelectedFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateSelection();
        }

        protected virtual void UpdateSelection()
        {
        }
        private void UpdateFileViewFilter()
        {
            // The lambda reads SelectedFilter each time it runs, so it always tests against the
            // current filter.
            FileViewFilter = (item) => IsItemAllowed(item);
        }

        protected virtual bool DoClose()
        {
            return true;
        }

        protected virtual bool IsItemAllowed(BaseItem item)
        {
            // The extension match ignores case, so "Scan.PDF" passes the ".pdf" filter; folders
            // and any other item types always pass.
            if (string.IsNullOrEmpty(SelectedFilter))
                return true;
            if (item is FileItem fileItem)
                return string.Equals(Path.GetExtension(fileItem.Name), SelectedFilter, StringComparison.InvariantCultureIgnoreCase);
            if (item is VersionItem versionItem)
                return string.Equals(Path.GetExtension(versionItem.Name), SelectedFilter, StringComparison.InvariantCultureIgnoreCase);
            return true;
        }

        public override void UpdateAllowedActions(ViewActions actions, AllowedActionFlags flags)
        {
            // Snapshot with ToArray first so DefaultActions is not modified while it is
            // enumerated.
            var removeActions = actions.DefaultActions
                .Where(a => !AllowedActions.Contains(a)).ToArray();

            foreach (var action in removeActions)
                actions.DefaultActions.Remove(action);
        }

        internal static void ResetView()
        {
            // Replaces the stored layout with forced defaults (640 by 860, tree factor 0.33) and
            // saves immediately.
            Settings.Default.FileDialogUIState = new DialogUIState().UIState;
            Settings.Default.Save();
        }

        internal void SaveUIState()
        {
            var settings = GetUIState();
            Settings.Default.FileDialogUIState = settings.UIState;
            Settings.Default.Save();
        }
        private void LoadUIState()
        {
            // Defaults are used when nothing is stored; a stored state keeps its values and gets
            // defaults only for missing keys.
            var newSettings = new DialogUIState();
            var settings = Settings.Default.FileDialogUIState;
            if (settings != null)
            {
                newSettings = new DialogUIState(settings);
                newSettings.CheckSettings(false);
            }
            SetUIState(newSettings);
        }
        
        private DialogUIState GetUIState()
        {
            var result = new DialogUIState();
            result.DialogHeight = DialogHeight;
            result.DialogWidth = DialogWidth;
            result.TreeContentFactor = this.TreeContentFactor;
            return result;
        }

        private void SetUIState(DialogUIState newState)
        {
            newState.CheckSettings(false);
            DialogHeight = newState.DialogHeight;
            DialogWidth = newState.DialogWidth;
            TreeContentFactor = newState.TreeContentFactor;
        }

        /// <summary>
        /// Wraps the integer dictionary of a UIState, so each double is truncated to an int on
        /// storage; width 640.7 is stored as 640. The tree factor is scaled by 1000: 0.33 is stored
        /// as 330 and read back as 0.33.
        /// </summary>
        private class DialogUIState
        {
            private UIState m_state;

            public DialogUIState()
            {
                m_state = new UIState(); 
                // A new state always starts from the defaults, overwriting any keys.
                CheckSettings(true);
            }
            public DialogUIState(UIState state)
            {
                m_state = state;
            }
            private IDictionary<string, int> intParameters => m_state?.IntParameters;
            public UIState UIState => m_state;

            public double DialogWidth { get => GetValue(@"DialogWidth"); set => SetValue(@"DialogWidth", value); }
            public bool HasDialogWidth => HasValue(@"DialogWidth");

            public double DialogHeight { get => GetValue(@"DialogHeight"); set => SetValue(@"DialogHeight", value); }
            public bool HasDialogHeight => HasValue(@"DialogHeight");

            public double TreeContentFactor { get => GetValue(@"FactorTree") / 1000d; set => SetValue(@"FactorTree", value * 1000d); }
            public bool HasTreeContentFactor => HasValue(@"FactorTree");

            public void CheckSettings(bool force)
            {
                if (force || !HasDialogWidth)
                    DialogWidth = 640;
                if (force || !HasDialogHeight)
                    DialogHeight = 860;
                if (force || !HasTreeContentFactor)
                    TreeContentFactor = 0.33;
            }

            private double GetValue(string key)
            {
                // A missing key or a null dictionary reads as 0.0.
                if (intParameters?.TryGetValue(key, out var value) ?? false)
                    return (double)value;
                return 0.0;
            }

            private void SetValue(string key, double value)
            {
                // With no dictionary the value is silently dropped.
                if (intParameters != null)
                    intParameters[key] = (int)value;
            }

            private bool HasValue(string key)
            {
                return intParameters.TryGetValue(key, out var value);
            }
        }
    }

    /// <summary>
    /// Filter holds a lower-case dotted extension such as ".pdf", or an empty string for all files.
    /// </summary>
    internal class FileFilter
    {
        public string DisplayName { get; set; }
        public string Filter { get; set; }
    }
}
