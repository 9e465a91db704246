/*
 * Coordinates a file browser view made of a folder tree, a file list or a folder's own content
 * control, a preview pane and a back/forward toolbar. Setting SelectedPath runs UpdateSelection.
 * It picks the selected folder, rebuilds or keeps the file model, updates the path text and
 * records history. Focus and selection changes converge on FileViewUpdateActions and the
 * UpdateActions event, while preview and status-bar refreshes are delayed or throttled onto the
 * window thread. Per-connection events are re-posted to that thread. Column layouts are resolved
 * from local per-user state, server folder info and defaults, and can be saved locally, globally
 * or over subfolders.
 */
using TorroNix;
using TorroNix.Collections;
using TorroNix.FileView;
using TorroNix.FileView.Models;
using TorroNix.Properties;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.Common.WPF.Tools;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Native;
using ExtProgressWin;
using MelnoTec.SME.GUI.Progress;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace TorroNix.FileView.Models
{
    /// <summary>
    /// The constructor hooks static and per-connection events. Only the two root-item events go
    /// through the weak event manager, so Dispose has to run to remove the connection handlers.
    /// </summary>
    internal class FileSystemViewModel : ViewModelBase, IFileSystemView, IFileSystemPreviewView, IFileViewParent, IDisposable
    {
        /// <summary>
        /// The constructor fills this collection in a fixed order: back, forward, separator, path
        /// display, up.
        /// </summary>
        public ObservableCollection<IToolbarItem> NavigationToolbarItems { get; } = new ObservableCollection<IToolbarItem>();

        /// <summary>
        /// A property change on any contained item reruns action updates and requests a throttled
        /// preview and status-bar refresh through SelectedFiles_ItemPropertyChanged.
        /// </summary>
        public ItemObservableCollection<BaseItem> SelectedFiles { get; } = new ItemObservableCollection<BaseItem>();

        public IList<string> AutoselectNodes { get; } = new ObservableCollection<string>();

        private FSToolbarAction m_navPrev;
        private FSToolbarAction m_navNext;
        private FSToolbarAction m_navUp;

        private PathDisplayModel m_pathItem;

        /// <summary>
        /// These are separate handles for DelayedExecute and RemoveDelayedExecute. File-selection
        /// refreshes, folder-selection updates and cache-drop reloads each use their own object, so
        /// scheduling or cancelling one of them leaves the others pending.
        /// </summary>
        private object m_fileActionDelay = new object();
        private object m_folderActionDelay = new object();
        private object m_cacheDropDelay = new object();

        /// <summary>
        /// This is the minimum spacing in milliseconds between throttled refreshes in
        /// DoUpdateAdditionalViews. m_inReload marks a refresh in progress and m_lastReload the
        /// time the last one started.
        /// </summary>
        private const int ReloadInterval = 1000;
        private bool m_inReload;
        private DateTime m_lastReload;

        /// <summary>
        /// The FileViewModel setter copies this value into each model assigned to it.
        /// </summary>
        public bool MultiSelection { get; set; } = true;
        /// <summary>
        /// The folder tree model is built first and linked back to this instance, then the toolbar
        /// actions, then the connection subscriptions. FileViewModel stays null until a path is
        /// selected.
        /// </summary>
        public FileSystemViewModel(IParentWindowEx pwin, BaseItem rootItem, bool allowNoFolderSelection)
        {
            Window = pwin;
            FocussedElement = default(ItemVisibility);
            FolderViewModel = new FolderViewModel(pwin, rootItem) { AllowNoSelection = allowNoFolderSelection };
            FolderViewModel.UpdateActions += FileViewUpdateActions;
            FolderViewModel.ParentFileSystemView = this;

            SelectedFiles.ItemPropertyChanged += SelectedFiles_ItemPropertyChanged;
            m_navPrev = new FSToolbarAction
            {
                Mode = DisplayMode.ToggleButton,
                IsEnabled = true,
                IsVisible = true,
                IconName = Icons.History_Back256Devex,
                ToolTip = MelnoTec.Common.tr._("Zurück (Alt+Pfeiltaste links)") ,
                Command = new DelegateCommand(MoveBackward, CanMoveBackward)
            };
            m_navNext = new FSToolbarAction
            {
                Mode = DisplayMode.ToggleButton,
                IsEnabled = true,
                IsVisible = true,
                IconName = Icons.History_Forward256Devex,
                ToolTip = MelnoTec.Common.tr._("Vorwärts (Alt+Pfeiltaste rechts)") ,
                Command = new DelegateCommand(MoveForward, CanMoveForward)
            };
            // The up command opens the second-to-last element of SelectedPath, so path [Root,
            // Docs, Plans] goes to Docs. Its CanExecute test of Length > 1 keeps the index from
            // dropping below zero at the top level.
            m_navUp = new FSToolbarAction
            {
                Mode = DisplayMode.ToggleButton,
                IsEnabled = true,
                IsVisible = true,
                IconName = Icons.Action_GoUp256Devex,
                ToolTip = MelnoTec.Common.tr._("Eine Ebene höher (<=4,5)|Wechselt in den darüberliegenden Ordner und zeigt dessen Inhalt an.<disabled -><Befindet sich der aktuell ausgewählte Ordner direkt in der obersten Ebene, so kann nicht eine Ebene höher geschaltet werden.>") ,
                Command = new DelegateCommand(() => { FileSystemView.TryGotoFolder(SelectedPath[SelectedPath.Length - 2]); }, () => { return SelectedPath?.Length > 1; })
            };
            m_pathItem = new PathDisplayModel(this);
            m_pathItem.ContentTemplate = (DataTemplate)FileViewMenuActions.Resources["folderTemplate"];

            NavigationToolbarItems.Add(m_navPrev);
            NavigationToolbarItems.Add(m_navNext);
            NavigationToolbarItems.Add(new FSToolbarAction() { IsSeparator = true });
            NavigationToolbarItems.Add(m_pathItem);
            NavigationToolbarItems.Add(m_navUp);
            // A null source subscribes to the static SystemConnection events, and the weak event
            // manager does not keep this instance alive through them.
            WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.AddHandler(null, nameof(SystemConnection.RootItemAdded), SystemConnection_RootItemAdded);
            WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.AddHandler(null, nameof(SystemConnection.RootItemRemoved), SystemConnection_RootItemRemoved);
            // Only connections that exist now are hooked here. Ones added later are hooked in
            // SystemConnection_RootItemAdded, and Dispose unhooks whatever
            // SystemConnection.Connections holds at that time.
            foreach (var con in SystemConnection.Connections)
            {
                con.SessionLost += ServerSessionLost;
                con.NewSession += ServerNewSession;
                con.ItemNotifications += ItemNotifications;
                con.FolderAccessDenied += Connection_FolderAccessDenied;
                con.CachesDropped += Connection_CachesDropped;
                con.DiskQuotaInformation += Connection_DiskQuotaNotification;

            }

            // This is the default split between tree and content; RestoreState replaces it when
            // saved state has a value.
            TreeContentFactor = 0.33;
        }



        /// <summary>
        /// With DelayedSelection on, every selection change restarts a 500 ms wait, so only the
        /// last change in a burst refreshes preview and status bar. Otherwise any pending delayed
        /// refresh is cancelled and the refresh is queued at Background dispatcher priority, behind
        /// pending input and rendering work. Without a HelperService no refresh is queued.
        /// </summary>
        [DevExpress.Mvvm.DataAnnotations.Command]
        public void OnSelectionChanged()
        {
            FileViewUpdateActions(this, EventArgs.Empty);
            if (m_delayedSelection)
            {
                m_fileActionDelay.DelayedExecute(500, () => { UpdateAdditionalViews(); });
            }
            else
            {
                m_fileActionDelay.RemoveDelayedExecute();
                HelperService?.ThreadDispatcher.BeginInvoke(new Action(() => { UpdateAdditionalViews(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Item property changes take the throttled path, so a burst of them leads to at most one
        /// refresh per ReloadInterval.
        /// </summary>
        private void SelectedFiles_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            FileViewUpdateActions(sender, EventArgs.Empty);
            DoUpdateAdditionalViews();
        }

        /// <summary>
        /// Throttles preview and status-bar refreshes. The first call starts a background task, and
        /// later calls do nothing until that task clears m_inReload. The task waits until
        /// ReloadInterval has passed since the previous refresh: 300 ms after it, the task sleeps
        /// 700 ms; 1500 ms after it, there is no sleep. It then queues UpdateAdditionalViews on the
        /// window thread.
        /// </summary>
        private void DoUpdateAdditionalViews()
        {
            Action a = () =>
            {
                TimeSpan age = DateTime.Now - m_lastReload;
                if (age.TotalMilliseconds < FileSystemViewModel.ReloadInterval)
                {
                    System.Threading.Thread.Sleep(FileSystemViewModel.ReloadInterval - (int)age.TotalMilliseconds);
                }
                m_lastReload = DateTime.Now;
                // m_inReload is cleared before the refresh is queued. A change that arrives while
                // the refresh waits on the dispatcher therefore starts a new task, which waits out
                // the interval again.
                m_inReload = false;
                Window.InvokeAsync(
                    () =>
                    {
                        UpdateAdditionalViews();
                    }
                );
            };

            // The lock makes the test and set of m_inReload one step for callers on different
            // threads.
            lock (this)
            {
                if (!m_inReload)
                {
                    m_inReload = true;
                    Task.Run(a);
                }
            }
        }

        /// <summary>
        /// The service is looked up on every access, and callers here use ?. so a missing service
        /// skips the call.
        /// </summary>
        public IFileSystemViewService FileSystemView => GetService<IFileSystemViewService>();

        public IHelperService HelperService => GetService<IHelperService>();

        public IParentWindowEx Window { get; }

        IParentWindow IFileSystemView.Window => Window;

        IParentWindow IFileViewParent.Window => Window;

        /// <summary>
        /// Returns null here; derived classes can override it to supply a progress status.
        /// </summary>
        public virtual MelnoTec.SME.GUI.Progress.IExtProgressStatus Progress { get { return null; } }


        /// <summary>
        /// A change in key focus reruns FileViewUpdateActions so FocussedElement follows the
        /// content view.
        /// </summary>
        public bool ContentViewIsKeyFocussed
        {
            get { return GetProperty(() => ContentViewIsKeyFocussed); }
            set
            {
                if (SetProperty(() => ContentViewIsKeyFocussed, value))
                {
                    FileViewUpdateActions(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Swaps the custom content control shown in place of a file list. The old wrapper is
        /// unhooked and told it is detached before the new one is hooked and attached. Exceptions
        /// from either wrapper are logged, so the swap still completes. The preview is hidden
        /// unless the new view reports PreviewContent. Setting null turns off hiding and refreshes
        /// preview and status bar at once.
        /// </summary>
        public IViewControlWrapper ContentView
        {
            get { return GetProperty(() => ContentView); }
            set
            {
                var oldView = ContentView;
                if (SetProperty(() => ContentView, value))
                {
                    if (oldView != null)
                    {
                        try
                        {
                            oldView.SelectionChanged -= ViewControlSelectionChanged;
                            oldView.PropertyChanged -= ViewControlWrapper_PropertyChanged;
                            oldView.Detached();
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }
                    if (value != null)
                    {
                        try
                        {
                            HidePreview = !value.ViewProperties.HasFlag(ViewProperties.PreviewContent);
                            value.SelectionChanged += ViewControlSelectionChanged;
                            value.PropertyChanged += ViewControlWrapper_PropertyChanged;
                            value.Attached();
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }
                    else
                    {
                        HidePreview = false;
                        UpdateAdditionalViews();
                    }
                }
            }
        }


        /// <summary>
        /// When this is null, PreviewMode is None and PreviewAvailable is false.
        /// </summary>
        public IPreviewControllerInt PreviewController
        {
            get { return GetProperty(() => PreviewController); }
            set { SetProperty(() => PreviewController, value); }
        }

        /// <summary>
        /// The content view's PreviewContent flag drives this value. Raising PreviewMode keeps
        /// bindings to the effective mode in step.
        /// </summary>
        public bool HidePreview
        {
            get { return GetValue<bool>(); }
            set
            {
                if (SetProperty(() => HidePreview, value))
                {
                    RaisePropertiesChanged(() => PreviewMode);
                }
            }
        }

        /// <summary>
        /// Returns the effective mode: None without a controller or while hidden, otherwise the
        /// chosen PreviewWindowMode.
        /// </summary>
        public PreviewMode PreviewMode
        {
            get
            {
                if (PreviewController == null)
                {
                    return TorroNix.FileView.PreviewMode.None;
                }
                if (HidePreview)
                {
                    return TorroNix.FileView.PreviewMode.None;
                }
                return PreviewWindowMode;
            }
        }

        public bool PreviewAvailable
        {
            get { return PreviewController != null && !HidePreview; }
        }

        /// <summary>
        /// Holds the chosen layout of the preview pane; it is kept even while the preview is
        /// hidden.
        /// </summary>
        public PreviewMode PreviewWindowMode
        {
            get { return GetProperty(() => PreviewWindowMode); }
            set
            {
                bool oldNone = PreviewWindowMode == TorroNix.FileView.PreviewMode.None;
                if (SetProperty(() => PreviewWindowMode, value))
                {
                    // Only a switch from None to a visible layout calls UpdatePreview, since
                    // UpdatePreview builds nothing while the mode is None. Changing between two
                    // visible layouts keeps the current previews.
                    if (oldNone && value != TorroNix.FileView.PreviewMode.None)
                    {
                        UpdatePreview();
                    }
                    RaisePropertiesChanged(() => PreviewMode);
                }
            }
        }

        /// <summary>
        /// A view can change its ViewProperties after it is attached, so preview hiding is
        /// recomputed on that notification.
        /// </summary>
        private void ViewControlWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ContentView != null && e.PropertyName == nameof(ContentView.ViewProperties))
            {
                HidePreview = !ContentView.ViewProperties.HasFlag(ViewProperties.PreviewContent);
            }
        }

        /// <summary>
        /// Rebuilds the preview pane from the content view's selection. Only one ISelection is
        /// shown; a second one stops the scan and blocks display. Each file, folder and URI info of
        /// that selection gets a preview collection keyed by FieldName. Collections with a matching
        /// name are reused and shown again, and any left unused are disposed at the end.
        /// UpdateActions is then raised on the window thread.
        /// </summary>
        private void ViewControlSelectionChanged(object sender, EventArgs e)
        {
            if (ContentView != null && PreviewController != null)
            {
                bool foundOne = false;

                var selection = ContentView.GetSelection();
                var selList = new List<ISelectionInfo>();
                bool canDisplayContentItem = true;
                if (selection != null)
                {
                    foreach (ISelection sel in selection)
                    {
                        if (foundOne)
                        {
                            canDisplayContentItem = false;
                            break;
                        }
                        foundOne = true;
                        if (sel.SelectionInfo != null)
                        {
                            foreach (var selInfo in sel.SelectionInfo)
                            {
                                if (selInfo is IFileSelectionInfo)
                                {
                                    selList.Add(selInfo);
                                }
                                else if (selInfo is IFolderSelectionInfo)
                                {
                                    selList.Add(selInfo);
                                }
                                else if (selInfo is IUriSelectionInfo)
                                {
                                    selList.Add(selInfo);
                                }
                            }
                        }
                    }
                }
                // Off the preview control's thread the previews are only cleared, because the
                // rebuild below works with the control directly.
                if (!PreviewController.Control.CheckAccess())
                {
                    PreviewController.ClearPreviews();
                }
                else
                {
                    // The current collections are copied before clearing, so ones with a matching
                    // name can be reused instead of recreated.
                    List<IPreviewItemCollection> reusable = (PreviewController.PreviewItems?.ToList()) ?? new List<IPreviewItemCollection>();
                    PreviewController.PreviewItems.Clear();
                    if (!HidePreview && canDisplayContentItem && selList.Count > 0)
                    {
                        // Tab headers are forced on only when more than one preview is shown.
                        PreviewController.AlwaysShowDocumentTabHeader = selList.Count > 1;
                        foreach (var currentSelItem in selList)
                        {
                            if (currentSelItem is IFileSelectionInfo)
                            {
                                var fi = currentSelItem as IFileSelectionInfo;
                                if (!string.IsNullOrEmpty(fi.Link))
                                {
                                    // A reused collection is taken out of reusable so the disposal
                                    // loop below skips it.
                                    IPreviewItemCollection existingColl = reusable.FirstOrDefault(a => a.Name == currentSelItem.FieldName);
                                    if (existingColl == null)
                                    {
                                        // A new collection gets one item created for the field, so
                                        // the Items.First call below shows the link in that item.
                                        IPreviewItem newItem = PreviewController.CreateFilePreview(currentSelItem.FieldName);
                                        existingColl = PreviewController.GetPreviewCollection(currentSelItem.FieldName);
                                        existingColl.Items.Add(newItem);
                                    }
                                    else
                                    {
                                        reusable.Remove(existingColl);
                                    }
                                    // Only the first item of a collection receives the link. A
                                    // reused collection with no items is still added, without
                                    // content.
                                    if (existingColl.Items?.Any() ?? false)
                                    {
                                        existingColl.Items.First().ShowPreview(new PreviewInformation(fi.Link, null, null, null));
                                    }
                                    PreviewController.PreviewItems.Add(existingColl);
                                }
                            }
                            else if (currentSelItem is IFolderSelectionInfo)
                            {
                                var fi = currentSelItem as IFolderSelectionInfo;
                                if (!string.IsNullOrEmpty(fi.Link))
                                {
                                    IPreviewItemCollection existingColl = reusable.FirstOrDefault(a => a.Name == currentSelItem.FieldName);
                                    if (existingColl == null)
                                    {
                                        IPreviewItem newItem = PreviewController.CreateFolderPreview(currentSelItem.FieldName);
                                        existingColl = PreviewController.GetPreviewCollection(currentSelItem.FieldName);
                                        existingColl.Items.Add(newItem);
                                    }
                                    else
                                    {
                                        reusable.Remove(existingColl);
                                    }
                                    if (existingColl.Items?.Any() ?? false)
                                    {
                                        existingColl.Items.First().ShowPreview(new PreviewInformation(fi.Link, null, null, null));
                                    }
                                    PreviewController.PreviewItems.Add(existingColl);
                                }
                            }
                            else if (currentSelItem is IUriSelectionInfo)
                            {
                                var ui = currentSelItem as IUriSelectionInfo;
                                if (ui.Uri != null)
                                {
                                    IPreviewItemCollection existingColl = reusable.FirstOrDefault(a => a.Name == currentSelItem.FieldName);
                                    if (existingColl == null)
                                    {
                                        IPreviewItem newItem = PreviewController.CreateUriPreview(currentSelItem.FieldName);
                                        existingColl = PreviewController.GetPreviewCollection(currentSelItem.FieldName);
                                        existingColl.Items.Add(newItem);
                                    }
                                    else
                                    {
                                        reusable.Remove(existingColl);
                                    }
                                    if (existingColl.Items?.Any() ?? false)
                                    {
                                        existingColl.Items.First().ShowPreview(new PreviewInformation(ui.Uri, null, null, null));
                                    }
                                    PreviewController.PreviewItems.Add(existingColl);
                                }
                            }
                        }
                    }
                    else if (foundOne)
                    {
                        PreviewController.InfoText = MelnoTec.Common.tr._("Offline-Inhalt nicht darstellbar.") ;
                    }
                    else
                    {
                        PreviewController.InfoText = MelnoTec.Common.tr._("Es ist nur eine Datei oder ein Ordner als Vorschau darstellbar.") ;
                    }
                    // Collections from the previous selection that were not reused are disposed
                    // here.
                    foreach (var item in reusable)
                    {
                        item.Dispose();
                    }
                }
            }
            // Raised through InvokeAsync so listeners run on the window thread.
            Window.InvokeAsync(() =>
            {
                UpdateActions?.Invoke(this, EventArgs.Empty);
            });

        }
        public FolderViewModel FolderViewModel
        {
            get { return GetProperty(() => FolderViewModel); }
            set { SetProperty(() => FolderViewModel, value); }
        }

        /// <summary>
        /// The handler is removed from the current model and added to whichever model is current
        /// afterwards, so assigning the same model keeps exactly one subscription. On a real change
        /// the cached custom columns are dropped and the old model is disposed after the new one is
        /// stored. A new model inherits MultiSelection. The status bar is refreshed on every
        /// assignment.
        /// </summary>
        public FileViewModel FileViewModel
        {
            get { return GetProperty(() => FileViewModel); }
            set
            {
                var oldVal = FileViewModel;
                if (FileViewModel != null)
                {
                    FileViewModel.UpdateActions -= FileViewUpdateActions;
                }
                if (SetProperty(() => FileViewModel, value))
                {
                    m_lastFieldColumns = null;
                    if (oldVal != null)
                    {
                        oldVal.Dispose();
                    }
                }
                if (FileViewModel != null)
                {
                    FileViewModel.MultiSelection = MultiSelection;
                    FileViewModel.UpdateActions += FileViewUpdateActions;
                }

                UpdateStatusbar();
            }
        }
        /// <summary>
        /// Derives FocussedElement from key focus: the file list or content view wins over the
        /// folder tree. When nothing has focus the previous value is kept. UpdateActions is raised
        /// on every call.
        /// </summary>
        private void FileViewUpdateActions(object sender, EventArgs e)
        {
            if ((FileViewModel?.IsKeyFocussed ?? false) || ContentViewIsKeyFocussed)
            {
                FocussedElement = ItemVisibility.RightWindow;
            }
            else if (FolderViewModel.IsKeyFocussed)
            {
                FocussedElement = ItemVisibility.LeftWindow;
            }
            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lets the view ask for an action update without supplying a sender.
        /// </summary>
        public void OnUpdateActions()
        {
            FileViewUpdateActions(this, EventArgs.Empty);
        }

        /// <summary>
        /// Holds the chain of items from the tree root to the selected folder; the last element is
        /// the selection. A new value clears the file model's autoselect list and runs
        /// UpdateSelection(false), either at once or, with DelayedSelection, after 500 ms of quiet.
        /// The immediate path cancels any delayed update still pending.
        /// </summary>
        public BaseItem[] SelectedPath
        {
            get { return GetProperty(() => SelectedPath); }
            set
            {
                if (SetProperty(() => SelectedPath, value))
                {
                    FileViewModel?.AutoselectNodes?.Clear();
                    if (m_delayedSelection)
                    {
                        m_folderActionDelay.DelayedExecute(500, () => { UpdateSelection(false); });
                    }
                    else
                    {
                        m_folderActionDelay.RemoveDelayedExecute();
                        UpdateSelection(false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies SelectedPath to the views. A null or empty path clears folder, file model, path
        /// text and content view. Otherwise the last element becomes SelectedFolder. A folder with
        /// its own view control shows it, with only its name as path text. Any other folder gets a
        /// file list. The folder is then recorded in history.
        /// </summary>
        private void UpdateSelection(bool forceNewFileModel)
        {
            if (SelectedPath == null || SelectedPath.Length == 0)
            {
                SelectedFolder = null;
                FileViewModel = null;
                m_pathItem.DisplayPath = null;
                ContentView = null;
            }
            else
            {
                SelectedFolder = SelectedPath.Last();
                if (SelectedFolder.ShowViewControl)
                {
                    m_pathItem.DisplayPath = @"\" + SelectedFolder.Name;
                    ContentView = SelectedFolder.ViewControl;
                    FileViewModel = null;
                }
                else
                {
                    ContentView = null;
                    // Reconnects only when the connection is down, its last attempt did not fail,
                    // and no session loss is being handled. ServerSessionLost clears
                    // m_reconnectSelection while it runs.
                    if (!SelectedFolder.Connection.Connected && !SelectedFolder.Connection.LastConnectFailed && m_reconnectSelection)
                    {
                        SelectedFolder.Connection.Connect(Window);
                    }
                    // For example, path [Root, Docs, Plans] is shown as \Root\Docs\Plans.
                    m_pathItem.DisplayPath = @"\" + string.Join(@"\", SelectedPath.Select(a => a.Name));
                    // The file model is kept when it already shows the selected folder, unless
                    // forceNewFileModel asks for a rebuild, as ServerNewSession does.
                    if (forceNewFileModel || FileViewModel?.RootItem != SelectedFolder)
                    {
                        FileViewModel = new FileViewModel(this, SelectedFolder, FileViewFilter);
                    }
                }
                AddToForewardBackward(SelectedPath.Select(a => a.Id).ToArray(), SelectedFolder);
            }
            UpdateStatusbar();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old folder to the new one, so only the
        /// selected folder's changes refresh actions. It then updates the path display item and
        /// calls the OnSelectedFolderChanged hook.
        /// </summary>
        public virtual BaseItem SelectedFolder
        {
            get { return GetProperty(() => SelectedFolder); }
            set
            {
                var oldVal = SelectedFolder;
                if (SetProperty(() => SelectedFolder, value))
                {
                    if (oldVal != null)
                    {
                        oldVal.PropertyChanged -= SelectedFolderPropertyChanged;
                    }
                    if (value != null)
                    {
                        value.PropertyChanged += SelectedFolderPropertyChanged;
                    }
                    m_pathItem.Item = SelectedFolder;
                    OnSelectedFolderChanged();
                }
            }
        }

        /// <summary>
        /// This hook runs after the selected folder changed and its subscription moved.
        /// </summary>
        protected virtual void OnSelectedFolderChanged()
        {

        }

        /// <summary>
        /// The event goes through the window's InvokeAsync so handlers run on its thread, whatever
        /// thread reported the change.
        /// </summary>
        private void SelectedFolderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Window.InvokeAsync(() =>
            {
                UpdateActions?.Invoke(this, EventArgs.Empty);
            });
        }



        public ItemVisibility FocussedElement
        {
            get { return GetProperty(() => FocussedElement); }
            set
            {
                SetProperty(() => FocussedElement, value);
            }
        }

        public event EventHandler UpdateActions;

        /// <summary>
        /// Clears the selection in both panes; either model may be null.
        /// </summary>
        public void ClearSelection()
        {
            FileViewModel?.ClearSelection();
            FolderViewModel?.ClearSelection();
        }

        /// <summary>
        /// Without a file model only the selected folder is reported, files stays null, and the
        /// result is false when no folder is selected. Otherwise the file model fills both outputs
        /// and decides the result.
        /// </summary>
        public bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out List<BaseItem> files)
        {
            folder = null;
            files = null;
            if (FileViewModel == null)
            {
                if (SelectedFolder != null)
                {
                    folder = SelectedFolder;
                    return true;
                }
                return false;
            }
            else
            {
                return FileViewModel.GetSelectedItem(sender, ignoreNoFocus, out folder, out files);
            }
        }

        public virtual void MainWindowActivate()
        {
        }


        public void RenameSelectedElement(BaseItem item)
        {
            FileViewModel?.RenameSelectedElement(item);
        }

        /// <summary>
        /// Back/forward history. The last entry of m_backList is the current location, so going
        /// back needs at least two entries. Weak references let unloaded items fall away, and dead
        /// entries are pruned whenever the lists are walked.
        /// </summary>
        private LinkedList<WeakReference<BaseItem>> m_backList = new LinkedList<WeakReference<BaseItem>>();

        private LinkedList<WeakReference<BaseItem>> m_forwardList = new LinkedList<WeakReference<BaseItem>>();

        /// <summary>
        /// This caps m_backList; the oldest entries are dropped first.
        /// </summary>
        private const int MaxHistory = 20;

        /// <summary>
        /// Records item as the new current location unless it already is the last live entry. That
        /// check keeps forward history intact when MoveBackward navigates to the previous entry:
        /// the resulting selection passes that same item here and nothing is added. A new item is
        /// appended, dead references pruned, the list trimmed to MaxHistory and the forward list
        /// cleared.
        /// </summary>
        private void AddToForewardBackward(string[] path, BaseItem item)
        {
            BaseItem historyItem;
            if (m_backList.Count == 0 || !m_backList.Last.Value.TryGetTarget(out historyItem) || item != historyItem)
            {
                m_backList.AddLast(new WeakReference<BaseItem>(item));
                var toRemove = m_backList.Where(a => { BaseItem x; return !a.TryGetTarget(out x); }).ToArray();
                foreach (var r in toRemove)
                {
                    m_backList.Remove(r);
                }

                while (m_backList.Count > MaxHistory)
                {
                    m_backList.RemoveFirst();
                }
                m_forwardList.Clear();
            }
        }

        /// <summary>
        /// Moves the current entry to the forward list and walks back to the nearest earlier entry
        /// that opens. Example: with back [A, B, C] and C current, C goes to forward and B is
        /// tried. If TryGotoFolder fails and B is no action item, B is dropped and A is tried.
        /// Action items navigate by their GotoPath.
        /// </summary>
        public void MoveBackward()
        {
            if (m_backList.Count > 1)
            {
                var toRemove = m_backList.Where((a) => { return !a.TryGetTarget(out var x); }).ToArray();
                foreach (var r in toRemove)
                {
                    m_backList.Remove(r);
                }

                m_forwardList.AddLast(m_backList.Last.Value);
                m_backList.RemoveLast();
                while (m_backList.Count > 0)
                {
                    if (m_backList.Last.Value.TryGetTarget(out var item))
                    {
                        if (FileSystemView?.TryGotoFolder(item) ?? false) break;
                        if (item is IActionItem ai)
                        {
                            FileSystemView?.GotoPath(ai.GotoPath);
                            break;
                        }
                    }
                    m_backList.RemoveLast();
                }
                // If every earlier entry failed, the entry just moved to forward is put back, so
                // m_backList still holds the current location.
                if (m_backList.Count == 0)
                {
                    m_backList.AddLast(m_forwardList.Last.Value);
                    m_forwardList.RemoveLast();
                }
            }
        }

        /// <summary>
        /// Two entries are needed because the last one is the current location.
        /// </summary>
        public bool CanMoveBackward()
        {
            return m_backList.Count > 1;
        }

        /// <summary>
        /// Takes the newest forward entry, moves it onto m_backList as the new current location and
        /// navigates to it. A dead reference is only removed from m_forwardList.
        /// </summary>
        public void MoveForward()
        {
            if (m_forwardList.Count > 0)
            {
                var toRemove = m_forwardList.Where(a => { return !a.TryGetTarget(out var x); }).ToArray();
                foreach (var r in toRemove)
                {
                    m_forwardList.Remove(r);
                }
                while (m_forwardList.Count > 0)
                {
                    if (m_forwardList.Last.Value.TryGetTarget(out var item))
                    {
                        m_backList.AddLast(m_forwardList.Last.Value);
                        m_forwardList.RemoveLast();

                        if (FileSystemView?.TryGotoFolder(item) ?? false) break;
                        if (item is IActionItem ai)
                        {
                            FileSystemView?.GotoPath(ai.GotoPath);
                            break;
                        }
                        // Failed targets are dropped, as are references that died after pruning,
                        // so each pass shrinks the list.
                        m_backList.RemoveLast();
                    }
                    else
                    {
                        m_forwardList.RemoveLast();
                    }
                }

            }
        }

        public bool CanMoveForward()
        {
            return m_forwardList.Count > 0;
        }

        #region IDisposable Support
        private bool disposedValue = false; // Dient zur Erkennung redundanter Aufrufe.

        /// <summary>
        /// disposedValue makes repeat calls do nothing. Clearing SelectedFolder through its setter
        /// unhooks the folder's PropertyChanged handler. The loop reaches only connections still
        /// listed in SystemConnection.Connections.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (SelectedFolder != null)
                    {
                        SelectedFolder = null;
                    }

                    if (SelectedFiles != null)
                    {
                        SelectedFiles.ItemPropertyChanged -= SelectedFiles_ItemPropertyChanged;
                        SelectedFiles.Clear();
                    }

                    FolderViewModel.UpdateActions -= FileViewUpdateActions;
                    FolderViewModel = null;
                    WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.RemoveHandler(null, nameof(SystemConnection.RootItemAdded), SystemConnection_RootItemAdded);
                    WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.RemoveHandler(null, nameof(SystemConnection.RootItemRemoved), SystemConnection_RootItemRemoved);
                    foreach (var con in SystemConnection.Connections)
                    {
                        con.SessionLost -= ServerSessionLost;
                        con.NewSession -= ServerNewSession;
                        con.ItemNotifications -= ItemNotifications;
                        con.FolderAccessDenied -= Connection_FolderAccessDenied;
                        con.CachesDropped -= Connection_CachesDropped;
                        con.DiskQuotaInformation -= Connection_DiskQuotaNotification;
                    }

                }

                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
            Dispose(true);
        }
        #endregion



        /// <summary>
        /// Hooks the same six handlers on the connection of a newly added root item;
        /// SystemConnection_RootItemRemoved removes exactly these.
        /// </summary>
        private void SystemConnection_RootItemAdded(object sender, DataEventArgs<BaseItem> e)
        {
            e.Data.Connection.SessionLost += ServerSessionLost;
            e.Data.Connection.NewSession += ServerNewSession;
            e.Data.Connection.ItemNotifications += ItemNotifications;
            e.Data.Connection.FolderAccessDenied += Connection_FolderAccessDenied;
            e.Data.Connection.CachesDropped += Connection_CachesDropped;
            e.Data.Connection.DiskQuotaInformation += Connection_DiskQuotaNotification;

        }

        private void SystemConnection_RootItemRemoved(object sender, DataEventArgs<BaseItem> e)
        {
            e.Data.Connection.SessionLost -= ServerSessionLost;
            e.Data.Connection.NewSession -= ServerNewSession;
            e.Data.Connection.ItemNotifications -= ItemNotifications;
            e.Data.Connection.FolderAccessDenied -= Connection_FolderAccessDenied;
            e.Data.Connection.CachesDropped -= Connection_CachesDropped;
            e.Data.Connection.DiskQuotaInformation -= Connection_DiskQuotaNotification;
        }

        /// <summary>
        /// Handles a lost session on the window thread. A call from another thread re-posts itself,
        /// and a window already disposed ends the call. Entries of the lost connection and dead
        /// references are purged from both history lists, and the selection is cleared if it lies
        /// on that connection. m_reconnectSelection turns false before any re-post and stays false
        /// until the posted call finishes.
        /// </summary>
        private void ServerSessionLost(object sender, SessionLostEventArgs e)
        {
            m_reconnectSelection = false;
            if (Window.InvokeRequired)
            {
                try
                {
                    Window.InvokeAsync(() =>
                   {
                       ServerSessionLost(sender, e);
                   });
                }
                catch (ObjectDisposedException)
                {

                }

                return;
            }

            foreach (var hItem in m_backList.ToArray())
            {
                if (!hItem.TryGetTarget(out var x))
                {
                    m_backList.Remove(hItem);
                    continue;
                }
                if (x.Connection == sender)
                {
                    m_backList.Remove(hItem);
                }
            }
            foreach (var hItem in m_forwardList.ToArray())
            {
                if (!hItem.TryGetTarget(out var x))
                {
                    m_forwardList.Remove(hItem);
                    continue;
                }
                if (x.Connection == sender)
                {
                    m_forwardList.Remove(hItem);
                }
            }
            if (sender != null)
            {
                if (SelectedFolder?.Connection == sender)
                {
                    ClearSelection();
                }
            }
            m_reconnectSelection = true;
        }

        /// <summary>
        /// Rebuilds the view for a connection that got a new session. A file model on that
        /// connection is forced to rebuild. With no file model and no selected folder, the
        /// connection's root item becomes the selection. If the selected folder belongs to that
        /// connection, its tree node is expanded.
        /// </summary>
        private void ServerNewSession(object sender, EventArgs e)
        {
            if (Window.InvokeRequired)
            {
                Window.InvokeAsync(() =>
                {
                    ServerNewSession(sender, e);
                });
                return;
            }
            if (FileViewModel != null)
            {
                if (FileViewModel.RootItem.Connection == sender)
                {
                    UpdateSelection(true);
                }
            }
            else
            {
                if (SelectedFolder == null)
                {
                    if (sender is SystemConnection sc)
                    {
                        SelectedFolder = sc.RootItem;
                        // Setting SelectedPath already runs UpdateSelection(false), unless
                        // DelayedSelection postpones it; the call below forces a pass with a new
                        // file model.
                        SelectedPath = new BaseItem[] { SelectedFolder };
                    }
                }
                if (SelectedFolder?.Connection == sender)
                {
                    UpdateSelection(true);
                }
            }
            if (SelectedFolder?.Connection == sender)
            {
                FileSystemView?.ExpandNode(SelectedFolder);
            }
        }

        /// <summary>
        /// While a dialog from this handler is open, further access-denied events are dropped
        /// instead of opening more dialogs.
        /// </summary>
        private bool m_inAcessDenied = false;
        /// <summary>
        /// Reports a denied folder on the window thread, and nothing happens while a drag-and-drop
        /// is active. Id "0", the id this class also uses to fetch folder info for server-level
        /// items, gets the system-wide message; any other item gets a message naming the folder.
        /// Dialogs appear only when the window is visible and can take focus. If the denied folder
        /// is selected, the view steps back in history, and the tree is told the load failed.
        /// </summary>
        private void Connection_FolderAccessDenied(object sender, DataEventArgs<BaseItem> e)
        {
            if (Window.InvokeRequired)
            {
                Window.InvokeAsync(() =>
                {
                    Connection_FolderAccessDenied(sender, e);
                });
                return;
            }
            if (!Helper.DnDActive)
            {
                if (m_inAcessDenied)
                {
                    return;
                }
                m_inAcessDenied = true;
                try
                {
                    if (e.Data.Id == "0")
                    {
                        if (Window.Visible && Window.CanFocus)
                        {
                            Message.ErrorBox(Window, MelnoTec.Common.tr._("Sie haben keine Berechtigung, auf das gewünschte System zuzugreifen. Bitte kontaktieren Sie Ihren Administrator.") );
                        }
                    }
                    else
                    {
                        if (Window.Visible && Window.CanFocus)
                        {
                            Message.ErrorBox(Window, MelnoTec.Common.tr._("Sie haben keine Berechtigung, auf den Inhalt des Ordners '{0}' zuzugreifen wird der Ordner ausgeblendet.", e.Data.Name) );
                        }
                    }
                    if (SelectedFolder == e.Data)
                    {
                        MoveBackward();
                    }
                    FileSystemView?.LoadFailed(e.Data);
                }
                finally
                {
                    m_inAcessDenied = false;
                }
            }
        }

        /// <summary>
        /// Reloads the view when a connection drops its caches, if the tree shows the system root
        /// or is rooted on that connection. The reload is scheduled through DelayedExecute on
        /// m_cacheDropDelay from the window thread.
        /// </summary>
        private void Connection_CachesDropped(object sender, EventArgs e)
        {
            if (FolderViewModel.RootItem is SystemRootItem || FolderViewModel.RootItem.Connection == sender)
            {
                Window.InvokeAsync(
                    () =>
                    {
                        m_cacheDropDelay.DelayedExecute(() =>
                        {
                            FileSystemView.Reload();
                        });
                    }
                );
            }
        }

        /// <summary>
        /// Shows the quota warning on the window thread. Sizes are cast to ulong for formatting,
        /// and the connection's own warning text is appended.
        /// </summary>
        private void Connection_DiskQuotaNotification(object sender, DMSDiskQuotaNotificationArgs e)
        {
            if (Window.InvokeRequired)
            {
                Window.InvokeAsync(() =>
                {
                    Connection_DiskQuotaNotification(sender, e);
                });
                return;
            }
            if (sender is SystemConnection con)
            {
                Message.Warning(Window, tr._("Sie haben mit '{0}' bereits {1} von Ihrem maximal zur Verfügung gestellten Speicher von {2} belegt. {3}", con.Name, UtilityFunctions.FormatSize((ulong)e.CurrentSize), UtilityFunctions.FormatSize((ulong)e.DiskQuota), con.ContentConnection.WarnTextDiskQuota));
            }
        }

        /// <summary>
        /// Navigation waits for FSViewLoaded: the continuation starts only after m_loadedTcs
        /// completes, then runs GotoPath on the window thread. The two Unwrap calls flatten the
        /// nested tasks so the caller receives the BaseItem. Requests made before loading wait and
        /// run once it completes.
        /// </summary>
        public virtual Task<BaseItem> GotoPath(GotoPath p)
        {
            return m_loadedTcs.Task.ContinueWith(a =>
            {
                return Window.InvokeAsync(() => FileSystemView?.GotoPath(p)).Unwrap();
            }).Unwrap();
        }

        /// <summary>
        /// FSViewLoaded completes this once; TrySetResult makes later load notifications have no
        /// effect.
        /// </summary>
        TaskCompletionSource<bool> m_loadedTcs = new TaskCompletionSource<bool>();

        [DevExpress.Mvvm.DataAnnotations.Command]
        public void FSViewLoaded()
        {
            m_loadedTcs.TrySetResult(true);
        }


        private FilePreviewModel m_filePreview;

        /// <summary>
        /// Created on first use with the PreviewController of that moment and kept from then on.
        /// </summary>
        private FilePreviewModel FilePreviewModel
        {
            get
            {
                if (m_filePreview == null)
                {
                    m_filePreview = new FilePreviewModel(PreviewController);
                }
                return m_filePreview;
            }
        }

        /// <summary>
        /// Refreshes the preview before the status bar.
        /// </summary>
        private void UpdateAdditionalViews()
        {
            UpdatePreview();
            UpdateStatusbar();
        }

        protected void CreatePreview(BaseItem file)
        {
            if (PreviewMode != PreviewMode.None)
            {
                FilePreviewModel.CreatePreview(file);
            }
        }

        /// <summary>
        /// Exactly one file previews that file, while none or several give an empty preview. The
        /// sequence is enumerated twice, by Count and by FirstOrDefault.
        /// </summary>
        protected void CreatePreview(IEnumerable<BaseItem> files)
        {
            if (PreviewMode != PreviewMode.None)
            {
                if (files != null && files.Count() == 1)
                {
                    FilePreviewModel.CreatePreview(files.FirstOrDefault());
                }
                else
                {
                    FilePreviewModel.CreatePreview();
                }
            }
        }

        /// <summary>
        /// Passes ignoreNoFocus as true. files is null when there is no file model, and the folder
        /// output is not used here.
        /// </summary>
        protected void UpdatePreview()
        {
            if (PreviewMode != PreviewMode.None)
            {
                GetSelectedItem(this, true, out var folder, out var files);
                FilePreviewModel.UpdatePreview(files);
            }
        }

        protected virtual void UpdateStatusbar()
        {
        }


        /// <summary>
        /// Every assignment rebuilds the file model, even with an unchanged filter, and the
        /// FileViewModel setter disposes the old one. With no folder selected the file model is
        /// removed.
        /// </summary>
        public Func<BaseItem, bool> FileViewFilter
        {
            get { return GetProperty(() => FileViewFilter); }
            set
            {
                SetProperty(() => FileViewFilter, value);
                if (SelectedFolder != null)
                {
                    FileViewModel = new FileViewModel(this, SelectedFolder, value);
                }
                else
                {
                    FileViewModel = null;
                }
            }
        }

        public double TreeContentFactor
        {
            get { return GetProperty(() => TreeContentFactor); }
            set { SetProperty(() => TreeContentFactor, value); }
        }

        public double ContentPreviewFactor
        {
            get { return GetProperty(() => ContentPreviewFactor); }
            set { SetProperty(() => ContentPreviewFactor, value); }
        }

        /// <summary>
        /// When true, folder and file selection changes wait 500 ms before updating.
        /// </summary>
        public bool DelayedSelection { get => m_delayedSelection; set => m_delayedSelection = value; }

        private bool m_delayedSelection = false;
        /// <summary>
        /// ServerSessionLost clears this while it runs so UpdateSelection does not start a
        /// reconnect.
        /// </summary>
        private bool m_reconnectSelection = true;

        /// <summary>
        /// Stores factors as integers scaled by 1000 and truncated, so a tree factor of 0.33
        /// becomes 330. The preview mode is written as 0 for None, 1 for Vertical and 2 otherwise.
        /// The content/preview factor goes to the height key for Vertical and to the width key for
        /// other modes. Without a controller nothing about the preview is saved.
        /// </summary>
        public virtual void SaveState(UIState state)
        {
            state.IntParameters[UIStateKeys.TreeContentFactor] = (int)(TreeContentFactor * 1000);
            if (PreviewController != null)
            {
                if (PreviewWindowMode == TorroNix.FileView.PreviewMode.None)
                {
                    state.IntParameters[UIStateKeys.PreviewMode] = 0;
                }
                else if (PreviewWindowMode == TorroNix.FileView.PreviewMode.Vertical)
                {
                    state.IntParameters[UIStateKeys.PreviewMode] = 1;
                }
                else
                {
                    state.IntParameters[UIStateKeys.PreviewMode] = 2;
                }
                if (PreviewWindowMode == TorroNix.FileView.PreviewMode.Vertical)
                {
                    state.IntParameters[UIStateKeys.ContentPreviewHeight] = (int)(ContentPreviewFactor * 1000);
                }
                else
                {
                    state.IntParameters[UIStateKeys.ContentPreviewWidth] = (int)(ContentPreviewFactor * 1000);
                }
                PreviewController.SaveState(state);
            }
        }


        /// <summary>
        /// Reverses SaveState, so 330 becomes 0.33. A state with only the older TreeWidth key gets
        /// the fixed factor 0.25 instead. The stored preview mode integer, or 2 when absent, is
        /// cast directly to PreviewMode. The matching height or width factor defaults to 0.67. The
        /// previews are then cleared and rebuilt from the selection if the preview control is
        /// enabled.
        /// </summary>
        public virtual void RestoreState(UIState state)
        {
            if (state.IntParameters.ContainsKey(UIStateKeys.TreeContentFactor))
            {
                TreeContentFactor = state.IntParameters[UIStateKeys.TreeContentFactor] / 1000.0;
            }
            else if (state.IntParameters.ContainsKey(UIStateKeys.TreeWidth))
            {
                TreeContentFactor = 0.25;
            }


            if (PreviewController != null)
            {
                PreviewMode mode = (PreviewMode)(state.IntParameters.ContainsKey(UIStateKeys.PreviewMode)
                    ? state.IntParameters[UIStateKeys.PreviewMode] : 2);
                PreviewWindowMode = mode;
                if (mode == TorroNix.FileView.PreviewMode.Vertical)
                {
                    if (state.IntParameters.ContainsKey(UIStateKeys.ContentPreviewHeight))
                    {
                        ContentPreviewFactor = state.IntParameters[UIStateKeys.ContentPreviewHeight] / 1000.0;
                    }
                    else
                    {
                        ContentPreviewFactor = 0.67;
                    }
                }
                else
                {
                    if (state.IntParameters.ContainsKey(UIStateKeys.ContentPreviewWidth))
                    {
                        ContentPreviewFactor = state.IntParameters[UIStateKeys.ContentPreviewWidth] / 1000.0;
                    }
                    else
                    {
                        ContentPreviewFactor = 0.67;
                    }
                }

                PreviewController.RestoreState(state);
                UpdateActions?.Invoke(this, EventArgs.Empty);
                PreviewController.ClearPreviews();
                PreviewController.AlwaysShowDocumentTabHeader = false;
                if (PreviewController.Control.IsEnabled && GetSelectedItem(this, true, out var folder, out var files))
                {
                    CreatePreview(files);
                }
            }
        }
        #region ColumnManagement

        /// <summary>
        /// Holds the custom field columns from the last GetCurrentColumnState call.
        /// ItemNotifications checks them for changed or deleted fields, and replacing the file
        /// model resets them.
        /// </summary>
        private List<FileViewFieldColumn> m_lastFieldColumns = null;

        public bool ConfigurableColumns { get => true; }

        /// <summary>
        /// Builds the column layout for item and returns null when item is null or its connection
        /// is down. Folder info comes from the folder, refreshed if needed, or from folder "0" for
        /// PACItem and ServerItem. Field definitions are fetched in parallel. Any failure,
        /// including duplicate ids in ToDictionary, is logged and leaves fields null: no custom
        /// columns result, but the column state is still resolved. With reset the local layout is
        /// deleted first.
        /// </summary>
        public async Task<Tuple<FileViewCustomColumn[], ColumnStates>> GetCurrentColumnState(BaseItem item, FileViewSystemTreeColumn treeColumn, bool reset)
        {
            if (!(item?.Connection.Connected ?? false)) return null;
            FolderInfo folderInfo = null;
            Dictionary<string, MetaField> fields = null;
            try
            {
                if (item is FolderItem fi)
                {
                    if (!fi.HasInfo)
                    {
                        await fi.UpdateInfoAsync();
                    }
                    folderInfo = fi.DataInfo;
                }
                else if (item is PACItem || item is ServerItem)
                {
                    folderInfo = await item.Connection.GetFolderAsync("0");
                }

                if (folderInfo?.Fields != null)
                {
                    var mfs = folderInfo.Fields.Select(a => item.Connection.GetFieldAsync(a.FieldId, false)).ToArray();
                    await Task.WhenAll(mfs);
                    fields = mfs.Select(a => a.Result).ToDictionary(a => a.Id);
                }
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
            }

            if (reset)
            {
                RemoveUIConfig(item);
            }
            ColumnStates columnState = GetColumnStates(treeColumn, item, folderInfo, reset);

            var customFieldCols = new List<FileViewFieldColumn>();
            if (folderInfo != null && fields != null)
            {
                // Custom columns follow the folder's field Position order, and fields whose
                // definition was not resolved are skipped.
                foreach (var field in folderInfo.Fields.OrderBy(a => a.Position))
                {
                    if (fields.ContainsKey(field.FieldId))
                    {
                        customFieldCols.Add(new FileViewFieldColumn(fields[field.FieldId]));
                    }
                }
            }
            m_lastFieldColumns = customFieldCols;
            var custmColums = customFieldCols.ToArray();
            return new Tuple<FileViewCustomColumn[], ColumnStates>(custmColums, columnState);
        }

        /// <summary>
        /// Chooses between the user's local layout and the folder's global one and marks the tree
        /// column with the outcome. With neither, defaults are used. With only global, global is
        /// used. With only local, local is used, marked Local only when MinorChanges is false. With
        /// both, local wins unless global is newer and local holds only minor changes. The result
        /// is then upgraded for the connection.
        /// </summary>
        private ColumnStates GetColumnStates(FileViewSystemTreeColumn treeCol, BaseItem item, FolderInfo fi, bool reset)
        {
            ColumnStates result;
            ColumnStates local = null;
            if (!reset)
            {
                local = GetLocalColumnState(item);
            }
            ColumnStates global = GetGlobalColumnState(fi);
            if (local == null && global == null)
            {
                SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                result = GetDefaultColumnState();
            }
            else if (local == null)
            {
                SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                result = global;
            }
            else if (global == null)
            {
                if (local.MinorChanges == false)
                {
                    SetSelectColumnState(treeCol, SelectColumnState.Local);
                }
                else
                {
                    SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                }
                result = local;
            }
            else if (global.LastMajorChange > local.LastMajorChange && local.MinorChanges == true)
            {
                RemoveUIConfig(item);
                SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                result = global;
            }
            else
            {
                if (global.LastMajorChange > local.LastMajorChange)
                {
                    // A local layout whose major-change time is still DateTime.MinValue is not
                    // flagged as outdated.
                    if (local.LastMajorChange != DateTime.MinValue)
                    {
                        SetSelectColumnState(treeCol, SelectColumnState.NewerGlobal);
                    }
                    else
                    {
                        SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                    }
                }
                else if (global.LastMajorChange == local.LastMajorChange && local.MinorChanges == true)
                {
                    SetSelectColumnState(treeCol, SelectColumnState.Noguid);
                }
                else
                {
                    SetSelectColumnState(treeCol, SelectColumnState.Local);
                }
                result = local;
            }
            UpgradeColumnState(result, item.Connection);
            return result;
        }

        /// <summary>
        /// Keeps the Pdf system column in step with the NO_SUBFILES permission. With the
        /// permission, a version 2 layout loses the column and drops to version 1. Without it, an
        /// older layout gains the column right after Size, or at the end if Size is absent, when
        /// the column is visible by default; either way it becomes version 2. Example: [Name, Size,
        /// Date] at version 1 becomes [Name, Size, Pdf, Date].
        /// </summary>
        private void UpgradeColumnState(ColumnStates state, SystemConnection connection)
        {
            if (Helper.HasPermission(connection.Configuration, DMSConnection.NO_SUBFILES))
            {
                if (state.Version >= 2)
                {
                    state.Columns.RemoveAll(a => a.IsSystemColumn && a.Id == FileViewSystemColumn.ColumnType.Pdf.ToString());
                    state.Version = 1;
                }
            }
            else
            {
                if (state.Version < 2)
                {
                    var iPos = state.Columns.FindIndex(a => a.IsSystemColumn && a.Id == FileViewSystemColumn.ColumnType.Size.ToString());
                    var newCol = FileViewSystemColumn.SystemColumns[FileViewSystemColumn.ColumnType.Pdf];
                    var cs = new ColumnState()
                    {
                        Id = newCol.Id,
                        Width = newCol.Width,
                        IsSystemColumn = true,
                        SortOrder = newCol.SortOrder,

                    };
                    if (newCol.Visible)
                    {
                        if (iPos < 0)
                            state.Columns.Add(cs);
                        else
                            state.Columns.Insert(iPos + 1, cs);
                    }
                    state.Version = 2;
                }

            }
        }


        /// <summary>
        /// Null folder info means there is no global layout.
        /// </summary>
        private ColumnStates GetGlobalColumnState(FolderInfo info)
        {
            if (info == null)
            {
                return null;
            }
            return info.GetColumnStates();
        }
        /// <summary>
        /// Local layouts are stored per server user and keyed by item id.
        /// </summary>
        private ColumnStates GetLocalColumnState(BaseItem item)
        {
            if (item == null)
            {
                return null;
            }
            return UIStateHelper.GetState(item.Connection.ServerUserId).GetColumnStates(item.Id);
        }
        /// <summary>
        /// The fallback layout holds every visible system column except the tree column, in Index
        /// order, at version 2.
        /// </summary>
        private ColumnStates GetStartColumnState()
        {
            ColumnStates state = new ColumnStates();
            state.Version = 2;
            state.Columns = new List<ColumnState>();
            foreach (var systemColumn in FileViewSystemColumn.SystemColumns.Values.OrderBy(a => a.Index))
            {
                if (systemColumn is FileViewSystemTreeColumn)
                {
                    continue;
                }
                if (systemColumn.Visible)
                {
                    var cs = new ColumnState()
                    {
                        Id = systemColumn.Id,
                        Width = systemColumn.Width,
                        IsSystemColumn = true,
                        SortOrder = systemColumn.SortOrder,

                    };
                    state.Columns.Add(cs);
                }
            }
            return state;
        }

        /// <summary>
        /// The JSON layout from application settings is used only if it parses and at least one
        /// column has a sort order. An empty setting, or one without sorting, falls back to
        /// GetStartColumnState. A parse error is logged and returns null.
        /// </summary>
        private ColumnStates GetDefaultColumnState()
        {
            string jsonState = TorroNix.Properties.Settings.Default.DefaultColumns;
            if (!string.IsNullOrEmpty(jsonState))
            {
                ColumnStates tmpState = null;
                try
                {
                    tmpState = Newtonsoft.Json.JsonConvert.DeserializeObject<ColumnStates>(jsonState);
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    return null;
                }
                if (tmpState != null)
                {
                    if (tmpState.Columns?.Any(a => a.SortOrder != MelnoTec.DMS.ColumnSortOrder.None) == true)
                    {
                        return tmpState;
                    }
                }
            }
            return GetStartColumnState();
        }

        /// <summary>
        /// The tree column's colour and tooltip show where the layout came from: gray for defaults,
        /// dark green for local, yellow when a newer global layout exists. A null column is
        /// ignored.
        /// </summary>
        private void SetSelectColumnState(FileViewSystemTreeColumn treeCol, SelectColumnState state)
        {
            if (treeCol != null)
            {
                switch (state)
                {
                    case SelectColumnState.Noguid:
                        treeCol.ColumnStateColor = Colors.Gray;
                        treeCol.Tooltip = MelnoTec.Common.tr._("Für die aktuele Ansicht sind keine Ordnereinstellungen angegeben. Es wurden deshalb Standardwerte verwendet.") ;
                        break;
                    case SelectColumnState.Local:
                        treeCol.ColumnStateColor = Colors.DarkGreen;
                        treeCol.Tooltip = MelnoTec.Common.tr._("Aktuell wird eine lokale Definition aus der lokalen Konfigurationsdatei verwendet.") ;
                        break;
                    case SelectColumnState.NewerGlobal:
                        treeCol.ColumnStateColor = Colors.Yellow;
                        treeCol.Tooltip = MelnoTec.Common.tr._("Für die aktuelle Ansicht wird momentan die lokale Definition verwendet. Die globale Definition unterscheidet sich jedoch.") ;
                        break;
                }
            }
        }

        private void RemoveUIConfig(BaseItem item)
        {
            if (item != null)
            {
                RemoveUIConfig(item.Connection.ServerUserId, item.Id);
            }
        }
        private void RemoveUIConfig(string serverUserId, string itemId)
        {
            UIStateHelper.GetState(serverUserId).RemoveColumnState(itemId);
        }

        private enum SelectColumnState
        {
            Noguid,
            Local,
            NewerGlobal
        }

        /// <summary>
        /// if minorChanges is null all changes are considered as major changes
        /// </summary>
        /// <param name="item"></param>
        /// <param name="treeColumn"></param>
        /// <param name="minorChanges"></param>
        public void SaveColumns(BaseItem item, FileViewSystemTreeColumn treeColumn, bool? minorChanges)
        {
            // Stores the file list's current columns as the local layout for item. The timestamp
            // is now, unless minorChanges is true, in which case the stored timestamp is kept. The
            // flag then merges with the stored one: true takes the stored value, false stays
            // false, null takes the stored value; with nothing stored, true becomes null. Example:
            // stored false plus a call with true gives false. Saving runs on a background task.
            try
            {
                if (item == null) return;
                ColumnStates columns = new ColumnStates();
                columns.Version = Helper.HasPermission(item.Connection.Configuration, DMSConnection.NO_SUBFILES) ? 1 : 2;

                bool? currentIsMinor = null;
                DateTime currentLastChange = DateTime.MinValue;

                var state = GetLocalColumnState(item);
                if (state != null)
                {
                    currentIsMinor = state.MinorChanges;
                    currentLastChange = state.LastMajorChange;
                }


                // A major save marks the tree column as local right away.
                if (minorChanges == false)
                {
                    SetSelectColumnState(treeColumn, SelectColumnState.Local);
                }

                columns.Columns = FileViewModel?.GetCurrentColumnStates();
                if (minorChanges != true)
                {
                    columns.LastMajorChange = DateTime.UtcNow;
                }
                else
                {
                    columns.LastMajorChange = currentLastChange;
                }
                if (currentIsMinor != null)
                {
                    if (minorChanges != null)
                    {
                        minorChanges = minorChanges == true ? currentIsMinor : minorChanges;
                    }
                    else
                    {
                        minorChanges = currentIsMinor;
                    }
                }
                else if (minorChanges == true)
                {
                    minorChanges = null;
                }
                columns.MinorChanges = minorChanges;
                // The last argument is true unless the merged flag is false.
                Task.Run(() => SaveColumnsInternal(item.Connection.ServerUserId, item, columns, minorChanges != false));
            }
            catch (Exception e)
            {
                Logging.WriteError("Could not save column states");
                Logging.WriteException(e);
            }
        }

        /// <summary>
        /// The layout is saved as global when the folder already has a global layout or
        /// saveInDefault is false.
        /// </summary>
        private void SaveColumnsInternal(string serverUserId, BaseItem item, ColumnStates columns, bool saveInDefault)
        {
            string id = item.Id;
            bool global = Helper.GetFolderInfo(item).GetColumnStates() != null || !saveInDefault;
            UIStateHelper.GetState(serverUserId).SaveColumnState(id, columns, global);
        }

        /// <summary>
        /// Deleting a field shown as a custom column, or updating the current folder, reruns column
        /// restoration. Updating a shown field fetches its definition and updates the column when
        /// the fetch completes, logging failures. The column list is read once into a local, so
        /// replacing it during the loop has no effect here.
        /// </summary>
        private void ItemNotifications(object sender, DMSItemNotificationEventArgs e)
        {
            var customColumns = m_lastFieldColumns;
            foreach (var noti in e.Notifications)
            {
                switch (noti.Type)
                {
                    case DMSItemNotification.NotificationType.Deleted:
                        if (customColumns != null && customColumns.Any(a => a.Id == noti.ItemId))
                        {
                            FileViewModel.RestoreColumns(false);
                        }
                        break;
                    case DMSItemNotification.NotificationType.Updated:
                        if (noti.ItemId == FileViewModel?.RootItem.Id)
                        {
                            FileViewModel.RestoreColumns(false);
                        }
                        else if (customColumns != null && customColumns.Any(a => a.Id == noti.ItemId))
                        {
                            var ci = customColumns?.First(a => a.Id == noti.ItemId);
                            FileViewModel.RootItem.Connection.GetFieldAsync(noti.ItemId, false).ContinueWith(a =>
                            {
                                try
                                {
                                    ci.Update(a.Result);
                                }
                                catch (Exception ex)
                                {
                                    Logging.WriteException(ex);
                                }
                            });
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// True only when the file list's folder has modify_inherited_properties among its parent
        /// credentials.
        /// </summary>
        public bool CanSaveGlobalColumDefinition
        {
            get
            {
                var item = FileViewModel?.RootItem;
                return item != null &&
                    item is ICredentialItem &&
                    ((item as ICredentialItem).ParentCredentials.Contains(Credential.modify_inherited_properties));
            }
        }

        /// <summary>
        /// A folder that reports any containers can have its layout applied to subfolders.
        /// </summary>
        public bool HasParentChildFolder
        {
            get
            {
                var item = FileViewModel?.RootItem;
                if (item == null) return false;
                return item.NumContainers != (uint)DMSContainerCount.None;
            }
        }

        public bool CanSaveColumnsRecursive
        {
            get => HasParentChildFolder;
        }

        public bool CanSaveColumnsRecursiveGlobal
        {
            get => CanSaveGlobalColumDefinition && CanSaveColumnsRecursive;
        }

        /// <summary>
        /// Writes the current columns as the folder's global layout on the server. A folder lacking
        /// modify_inherited_properties gets an error message instead. Folder info comes from the
        /// folder, or from folder "0" for PAC, server and cloud items; without it nothing is saved.
        /// The write runs under the connection's lock on the folder id. On success the local
        /// override is removed and columns are restored.
        /// </summary>
        [Command]
        public void SaveColumns()
        {
            try
            {
                var item = FileViewModel?.RootItem;

                if (item is ICredentialItem && !((item as ICredentialItem).ParentCredentials.Contains(Credential.modify_inherited_properties)))
                {
                    Message.ErrorBox(Window, MelnoTec.Common.tr._("Für diese Ansicht sind keine Bearbeitungsrechte vorhanden.") );
                    return;
                }

                FolderInfo info = null;
                try
                {
                    if (item is FolderItem)
                    {
                        var fi = item as FolderItem;
                        if (!fi.HasInfo)
                        {
                            fi.UpdateInfo(false);
                        }
                        info = fi.DataInfo;
                    }
                    else if (item is PACItem || item is ServerItem || item is CloudItem)
                    {
                        info = item.Connection.GetFolder("0");
                    }
                }
                catch (Exception pe)
                {
                    Logging.WriteException(pe);
                }

                if (info != null)
                {
                    ColumnStates columns = new ColumnStates();
                    columns.Version = Helper.HasPermission(item.Connection.Configuration, DMSConnection.NO_SUBFILES) ? 1 : 2;
                    columns.Columns = FileViewModel.GetCurrentColumnStates();
                    // A global layout carries no minor-change flag and a fresh major timestamp, so
                    // GetColumnStates treats it as newer than existing local layouts.
                    columns.LastMajorChange = DateTime.UtcNow;
                    columns.MinorChanges = null;
                    info.SetColumnState(columns);
                    try
                    {
                        using (item.Connection.AcquireLock(info.Id))
                        {
                            item.Connection.ModifyFolder(info);
                        }
                        RemoveUIConfig(item);
                        FileViewModel.RestoreColumns(false);
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                        Message.ErrorBox(Window, tr._("Ordnereinstellungen konnten nicht gespeichert werden. Ursache: {0}", e.Unwrap().Message));
                    }
                }
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                Message.ErrorBox(Window, tr._("Ordnereinstellungen konnten nicht gespeichert werden. Ursache: {0}", e.Unwrap().Message));
            }

        }

        [Command]
        public void ResetColumns()
        {
            FileViewModel?.RestoreColumns(true);
        }


        /// <summary>
        /// Applies the current folder's local layout to all readable subfolders as local state, as
        /// a progress job. Subfolders are collected recursively and loaded from the server. Each
        /// one's server-side layout is compared with the local one, column by column on id and sort
        /// order. With no local layout, the subfolders' local layouts are deleted instead.
        /// Cancelling stops the job between steps.
        /// </summary>
        [Command]
        public void SaveColumnsRecursive()
        {
            Action<MelnoTec.SME.GUI.Progress.IProgressParentWindow> action = (pw) =>
            {
                BaseItem item = null;
                item = FileViewModel?.RootItem;
                if (item == null)
                {
                    return;
                }
                var list = new List<string>();
                FindAllChildFolder(pw.Progress, item, list, false);
                if (pw.Progress.Cancel)
                {
                    return;
                }
                var folders = item.Connection.GetFolders(list.ToArray());
                if (pw.Progress.Cancel)
                {
                    return;
                }
                var localState = GetLocalColumnState(item);
                foreach (var folder in folders)
                {
                    if (pw.Progress.Cancel)
                    {
                        return;
                    }
                    bool sameSetting = true;
                    if (localState == null)
                    {
                        RemoveUIConfig(item.Connection.ServerUserId, folder.Id);
                    }
                    else
                    {
                        var folderState = folder.GetColumnStates();
                        if (folderState == null || folderState.Columns.Count != localState.Columns.Count)
                        {
                            sameSetting = false;
                        }
                        else
                        {
                            for (int i = 0; i < folderState.Columns.Count; i++)
                            {
                                if (folderState.Columns[i].Id != localState.Columns[i].Id ||
                                    folderState.Columns[i].SortOrder != localState.Columns[i].SortOrder)
                                {
                                    sameSetting = false;
                                    break;
                                }
                            }
                        }
                        var newState = new ColumnStates();
                        newState.Version = Helper.HasPermission(item.Connection.Configuration, DMSConnection.NO_SUBFILES) ? 1 : 2;
                        newState.Columns = localState.Columns;
                        // A matching layout is stored as a minor change and keeps the folder's
                        // timestamp, so a later global change can replace it; a differing one gets
                        // a fresh major timestamp.
                        newState.MinorChanges = sameSetting;
                        if (!sameSetting)
                        {
                            newState.LastMajorChange = DateTime.UtcNow;
                        }
                        else
                        {
                            newState.LastMajorChange = folderState.LastMajorChange;
                        }
                        UIStateHelper.GetState(item.Connection.ServerUserId).SaveColumnState(folder.Id, newState, true);
                    }
                }
            };
            ProgressWrapper.RunJob(Window, MelnoTec.Common.tr._("Unterordner ermitteln...") , action, (MelnoTec.SME.GUI.Progress.ProgressWindow.Options.ShowRetryButton | MelnoTec.SME.GUI.Progress.ProgressWindow.Options.ShowExecuteButton));

        }

        [Command]
        public void SaveColumnsRecursiveGlobal()
        {
            // Writes the current columns as the global layout of the folder and every subfolder
            // the user may change. Each folder is modified under the connection lock, and its
            // local override is removed. On failure a dialog offers retry or cancel. Cancelling
            // skips only that folder and the loop continues. Cancel with the checkbox ticked
            // cancels all later failures without asking.
            Action<MelnoTec.SME.GUI.Progress.IProgressParentWindow> action = (pw) =>
            {
                MelnoTec.SME.GUI.Progress.IProgressParentWindow prog = pw;
                BaseItem item = null;
                item = FileViewModel?.RootItem;

                var list = new List<string>();
                FindAllChildFolder(prog.Progress, item, list, true);
                FolderInfo[] folders = item.Connection.GetFolders(list.ToArray());

                List<ColumnState> currentColumns = FileViewModel.GetCurrentColumnStates();
                bool allSame = false;
                foreach (FolderInfo folder in folders)
                {
                    if (prog.Progress.Cancel)
                    {
                        return;
                    }
                    ColumnStates newState = new ColumnStates();
                    newState.Version = Helper.HasPermission(item.Connection.Configuration, DMSConnection.NO_SUBFILES) ? 1 : 2;
                    newState.Columns = currentColumns;
                    newState.MinorChanges = null;
                    newState.LastMajorChange = DateTime.UtcNow;

                    folder.SetColumnState(newState);

                    // The loop ends on success through break or once result is Cancel; Retry from
                    // the dialog tries the same folder again.
                    SimpleTaskResult result = SimpleTaskResult.Retry;
                    while (result != SimpleTaskResult.Cancel)
                    {
                        try
                        {
                            using (item.Connection.AcquireLock(folder.Id))
                            {
                                item.Connection.ModifyFolder(folder);
                            }
                            RemoveUIConfig(item.Connection.ServerUserId, folder.Id);
                            break;
                        }
                        catch (Exception e)
                        {
                            Logging.WriteException(e);
                            if (allSame)
                            {
                                result = SimpleTaskResult.Cancel;
                            }
                            else
                            {
                                Action askUser = delegate
                                {
                                    SimpleTaskDialogModel model = new SimpleTaskDialogModel(MelnoTec.Common.tr._("Berechtigung ändern") )
                                    {
                                        CheckBoxText = MelnoTec.Common.tr._("Verbleibende Fehler auf gleiche Weise behandeln") ,
                                        CheckBoxVisible = true
                                    };
                                    string error = e.Message;
                                    if (string.IsNullOrEmpty(error))
                                    {
                                        error = MelnoTec.Common.tr._("Nächste Aktion auswählen.") ;
                                    }
                                    else
                                    {
                                        error += @"\r\n" + MelnoTec.Common.tr._("Nächste Aktion auswählen.") ;
                                    }
                                    model.AddControl(new SimpleTaskLabel
                                    {
                                        Text = MelnoTec.Common.tr._("Einstellung des Ordners {0} konnte nicht zurückgesetzt werden.", folder.Path + folder.Name) ,
                                        Description = error
                                    });
                                    model.AddControl(new SimpleTaskButton
                                    {
                                        Text = MelnoTec.Common.tr._("Wiederholen") ,
                                        Description = MelnoTec.Common.tr._("Berechtigung erneut ändern") ,
                                        Result = SimpleTaskResult.Retry
                                    });
                                    model.AddControl(new SimpleTaskButton
                                    {
                                        Text = MelnoTec.Common.tr._("Abbrechen") ,
                                        Description = MelnoTec.Common.tr._("Änderungen an Einstellungen abbrechen") ,
                                        Result = SimpleTaskResult.Cancel
                                    });

                                    var dialog = new SimpleTaskDialog() { DataContext = model };
                                    prog.HostDialog(dialog);
                                    result = model.Result;
                                    allSame = model.CheckBoxChecked && result == SimpleTaskResult.Cancel;
                                };
                                if (Window.InvokeRequired)
                                {
                                    // Invoke blocks until the dialog closes, so result and allSame
                                    // are set before the loop condition is checked again.
                                    Window.Invoke(askUser);
                                }
                                else
                                {
                                    askUser();
                                }

                            }
                        }
                    }
                }
            };
            try
            {
                ProgressWrapper.RunJob(Window, MelnoTec.Common.tr._("Unterordner ermitteln...") , action, (MelnoTec.SME.GUI.Progress.ProgressWindow.Options.ShowRetryButton | MelnoTec.SME.GUI.Progress.ProgressWindow.Options.ShowExecuteButton));

            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                Message.Info(Window, MelnoTec.Common.tr._("Ordnereinstellungen konnten nicht gespeichert werden. Ursache: {0}", e.Message) );
            }

        }


        /// <summary>
        /// Collects the ids of item and its tree descendants depth-first. An item without
        /// read_children is skipped together with its subtree. With checkWriteCredential, an item
        /// lacking modify_inherited_properties is left out, but its children are still searched.
        /// Cancellation stops the walk between children.
        /// </summary>
        private void FindAllChildFolder(MelnoTec.Common.IProgressStatus progress, BaseItem item, List<string> folderToLoad, bool checkWriteCredential)
        {
            bool add = true;
            if (item is ICredentialItem)
            {
                if (!(item as ICredentialItem).Credentials.Contains(Credential.read_children))
                {
                    return;
                }
                if (checkWriteCredential && !(item as ICredentialItem).ParentCredentials.Contains(Credential.modify_inherited_properties))
                {
                    add = false;
                }
            }
            if (add)
            {
                folderToLoad.Add(item.Id);
            }
            var children = item.GetChildItemsLegacy(ViewMode.TreeViewStructure);

            if (children != null)
            {
                foreach (var child in children)
                {
                    if (progress.Cancel)
                        return;
                    FindAllChildFolder(progress, child, folderToLoad, checkWriteCredential);
                }
            }
        }

        #endregion

        /// <summary>
        /// This hook does nothing here.
        /// </summary>
        public virtual void UpdateAllowedActions(ViewActions actions, AllowedActionFlags flags) { }

        public bool ShowStatusbar { get => GetProperty(() => ShowStatusbar); set => SetProperty(() => ShowStatusbar, value); }

        /// <summary>
        /// An ExpandoObject, so bindings reach whatever members are set on it.
        /// </summary>
        public ExpandoObject StatusbarContent
        {
            get => GetProperty(() => StatusbarContent); set => SetProperty(() => StatusbarContent, value);
        }


    }
}
