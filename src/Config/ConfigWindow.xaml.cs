/*
 * Hosts one configuration window that shows a tree of configuration items and guards moves between
 * items and closing with save prompts and lock release. Callers use the static Show methods. These
 * either create the window through WindowManager and keep it in a static field, or bring the
 * existing one forward, and then navigate to a slash-separated node path. The view model is
 * created in the constructor, fills its server items on first load, and is disposed when the
 * window closes. Row context menus are rebuilt from the view model's menu items each time one
 * opens.
 */
using MelnoTec.Common;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.SME.GUI.Views;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid.TreeList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using DevExpress.Xpf.Grid;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Config
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : AppWindow
    {
        /// <summary>
        /// The one live instance, set by the factory in Show and cleared by WindowClosed, so the
        /// next Show after a close builds a new window.
        /// </summary>
        static ConfigWindow thisWindow;

        private ConfigModel viewmodel;
        /// <summary>
        /// Set by ForceClose before it calls Close, so window_Closing skips the save prompt and
        /// lock release.
        /// </summary>
        private bool m_closeForced = false;

        public ConfigWindow()
            : base("DMSConfig.ConfigWindow")
        {
            viewmodel = new ConfigModel();

            InitializeComponent();
            // Sorted by the name column, whose CustomColumnSort orders the pages by SortIndex.
            treeList.SortInfo.Add(new GridSortInfo("Name", ListSortDirection.Ascending));

            DataContext = viewmodel;

            // Subscribed before any handler that Show adds, and event handlers run in subscription
            // order, so the items are filled before that handler navigates the tree.
            Loaded += window_Loaded;
        }

        void window_Loaded(object sender, RoutedEventArgs e)
        {
            viewmodel.InitServerConfigItems();

            // Detached after the first run so the server items are filled only once per window.
            this.Loaded -= window_Loaded;
        }

        /// <summary>
        /// Walks the path one segment at a time. For "a/b/c" it finds the root child with Id "a",
        /// then its child "a/b", then "a/b/c", and selects and expands the deepest node it reached.
        /// When a child is missing and plugin loading is allowed, it waits for that server item's
        /// plugin and retries once with loading disallowed.
        /// </summary>
        private void ShowTreeElement(string nodeToSelect, bool allowPluginLoading)
        {
            if (string.IsNullOrEmpty(nodeToSelect)) return;

            string[] segments = nodeToSelect.Split('/');
            //set up root folder node
            var currentNode = viewmodel.RootItem?.ChildItems?.FirstOrDefault(x => String.Equals(x.Id, segments.First()));

            if (currentNode != null)
            {

                foreach (string segment in segments.Skip(1))
                {
                    var newNode = currentNode.ChildItems?.FirstOrDefault(x => String.Equals(x.Id, currentNode.Id + "/" + segment));
                    if (newNode != null)
                    {
                        currentNode = newNode;
                    }
                    else 
                    {
                        if (!allowPluginLoading) break;
                        var serverConfigItem = currentNode as ServerConfigItem;
                        if (serverConfigItem == null) break;
                        //wait for the plugin and retry afterwards
                        serverConfigItem.PluginLoadingTask?.ContinueWith(t => ShowTreeElement(nodeToSelect, false));
                        // Selection is left to the retry; if PluginLoadingTask is null, no retry
                        // is scheduled and nothing is selected.
                        return;
                    }
                }
                
                var toSelect = currentNode as ConfigTreeItemBase;
                if (toSelect != null)
                {
                    // The retry runs as a task continuation and can arrive off the UI thread, so
                    // the selection is then queued to the dispatcher.
                    if (!Dispatcher.CheckAccess()) 
                    { 
                        Dispatcher.BeginInvoke(
                            new Action(() => { 
                            viewmodel.SelectedTreeItem = toSelect; 
                            toSelect.IsExpanded = true; }));
                        return; 
                    }
                    viewmodel.SelectedTreeItem = toSelect;
                    toSelect.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Shows the configuration window.
        /// </summary>
        internal static void Show(IParentWindow parent, string nodeToSelect = null)
        {
            Show(parent.Id, nodeToSelect);
        }

        internal static void Show(string parent, string nodeToSelect = null)
        {
            // Keep window managed, although there might be only one window instance in process
            if (thisWindow == null)
            {
                // Declared before it is assigned so the lambda can unsubscribe itself after its
                // single run.
                RoutedEventHandler loadedHandler = null;
                loadedHandler = (o, a) =>
                {
                    if (o is ConfigWindow window)
                    {
                        window.ShowTreeElement(nodeToSelect, true);
                        window.Loaded -= loadedHandler;
                    }
                };
                // The factory runs only when the manager has no window for this parent and key.
                // The navigation handler is attached only for a non-empty path.
                WindowManager.Instance.GetOrShowAppWindow(parent, "DMSConfig.ConfigWindow", p =>
                {
                    thisWindow = new ConfigWindow();
                    thisWindow.ParentWindow = p;
                    thisWindow.Closed += WindowClosed;
                    if (!String.IsNullOrEmpty(nodeToSelect))
                    {
                        thisWindow.Loaded += loadedHandler;
                    }
                    return thisWindow;
                });
            }
            else
            {
                // An existing window already has its items loaded, so it is navigated directly; an
                // empty path leaves the selection unchanged.
                thisWindow.Activate();
                thisWindow.ShowTreeElement(nodeToSelect, true);
            }
        }

        private static void WindowClosed(object sender, EventArgs e)
        {
            thisWindow.Closed -= WindowClosed;
            thisWindow = null;
        }

        /// <summary>
        /// The lock release is tried only after the save prompt succeeds, and either failing
        /// cancels the close. An exception is logged, and the close proceeds with whatever Cancel
        /// value was already set.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // If window was forced to close, do not check for unsaved changes
                if (m_closeForced) return;
                if (!viewmodel.AskForSave(viewmodel?.SelectedTreeItem, true))
                {
                    e.Cancel = true;
                }
                if (!e.Cancel && viewmodel.SelectedTreeItem != null && !viewmodel.SelectedTreeItem.PerformReleaseLock())
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Delegate for <see cref="IAppWindow.CanClose"/>
        /// </summary>
        /// <returns></returns>
        public bool CanClose()
        {
            // Copied from window_Closing event
            return viewmodel.AskForSave(viewmodel?.SelectedTreeItem, true);
        }

        /// <summary>
        /// Delegate for <see cref="IAppWindow.ForceClose"/>
        /// </summary>
        public void ForceClose()
        {
            // The result of the lock release is ignored here, because the close goes ahead
            // regardless.
            m_closeForced = true;
            if (viewmodel.SelectedTreeItem != null)
            {
                viewmodel.SelectedTreeItem.PerformReleaseLock();
            }
            Close();
        }

        /// <summary>
        /// Delegate for <see cref="IAppWindow.CloseForced"/>
        /// </summary>
        public bool CloseForced
        {
            get { return m_closeForced; }
        }

        void cancelItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Orders the tree by SortIndex. For example, SortIndex 2 against 5 gives Result -3, so the
        /// first node comes first. When the indexes are equal, or a row is not a
        /// ConfigTreeItemBase, the event stays unhandled and the default name order decides.
        /// </summary>
        private void tv_opendocs_CustomColumnSort(object sender, TreeListCustomColumnSortEventArgs e)
        {
            var node1 = e.Node1.Content as ConfigTreeItemBase;
            var node2 = e.Node2.Content as ConfigTreeItemBase;
            if (node1 == null || node2 == null)
            {
                return;
            }

            if (node1.SortIndex != node2.SortIndex)
            {
                e.Result = node1.SortIndex - node2.SortIndex;
                e.Handled = true;
            }
        }

        private void TreeListView_FocusedRowChanging(object sender, CanceledEventArgs e)
        {
            if (viewmodel == null) return;
            DynTreeListView treeListView = sender as DynTreeListView;

            // Always cancel, if ask for saved changes is cancelled, even if different row is selected
            ConfigTreeItemBase currentItem = treeListView.DataControl.GetRow(e.OldRowHandle) as ConfigTreeItemBase;
            // If the user aborts the save prompt for the old row, focus stays on that row.
            if (!viewmodel.AskForSave(currentItem, true))
            {
                e.Cancel = true;
            }
            if (!e.Cancel)
            {
                ConfigTreeItemBase nextItem = treeListView.DataControl.GetRow(e.NewRowHandle) as ConfigTreeItemBase;
                // Do not release lock if user switches between config items of same server
                if (currentItem != null && nextItem != null && String.Compare(currentItem.LockId, nextItem.LockId) != 0)
                {
                    // If the release fails, focus stays on the old row. When either row is not a
                    // config item, no release is attempted.
                    if (!currentItem.PerformReleaseLock())
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Afterwards the view model is null, so FocusedRowChanging returns early for any event
        /// that still arrives.
        /// </summary>
        private void window_Closed(object sender, EventArgs e)
        {
                    viewmodel?.Dispose();
                    viewmodel = null;
                    this.DataContext = null;
        }

        /// <summary>
        /// Adds items only to row-cell menus, inserting them at indices 0, 1, 2 and so on so they
        /// head the menu in view-model order. Errors are logged instead of propagating.
        /// </summary>
        private void treeListView_ShowGridMenu(object sender, GridMenuEventArgs e)
        {
                    try
                    {
                        if (e.MenuType == GridMenuType.RowCell)
                        {
                            var pendingCustomization = BuildItems().ToList();

                            int i = 0;
                            foreach (DevExpress.Xpf.Bars.BarItem pendingItem in pendingCustomization)
                            {
                                e.Customizations.Add(new InsertBarItemAction { Item = pendingItem, ItemIndex = i++ });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                    }
        }

        /// <summary>
        /// Each separator starts hidden. The pending separator is shown when the next separator or
        /// the end is reached, if a visible non-separator item has been seen since the last
        /// separator that was shown. Example: with visible A, separator S, then visible B, S stays
        /// hidden in the loop and is shown after it because B set the flag.
        /// </summary>
        private IEnumerable<BarItem> BuildItems()
        {
            if (viewmodel?.ContextMenuItems?.Any() == true)
            {
                bool takeOverIsVisible = false;

                var pendingCustomization = viewmodel.ContextMenuItems.Select(item => item.BuildButton()).ToArray();
                BarItemSeparator pendingSeparator = null;
                foreach (BarItem item in pendingCustomization)
                {
                    if (item is BarItemSeparator)
                    {
                        //show the required separator, hide possibly multiple separators in between
                        if (takeOverIsVisible && pendingSeparator != null)
                        {
                            pendingSeparator.IsVisible = true;
                            takeOverIsVisible = false;
                        }
                        pendingSeparator = item as BarItemSeparator;
                        pendingSeparator.IsVisible = false;
                    }
                    else
                    {
                        takeOverIsVisible |= item.IsVisible;
                    }
                }
                if (takeOverIsVisible && pendingSeparator != null)
                {
                    //if there are any items which will become visible, show any separators
                    pendingSeparator.IsVisible = true;
                    takeOverIsVisible = false;
                }
                return pendingCustomization;
            }
            return Enumerable.Empty<BarItem>();
        }
    }
}
