/*
 * Shows a file-system folder tree in a tree-list grid and turns mouse, keyboard, context-menu and
 * drag-and-drop input into calls on the view model, a helper and the drag-drop routines. The
 * DataContext supplies the model. The constructor and ViewDataContextChanged both rebuild the
 * helper and hand that model to the menu actions, the grid and the tree view. Selection changes
 * become SelectedPath, the chain of items from the root down to the selected node, and
 * UpdateActions is raised so listeners can refresh their commands. Context-menu handlers remember
 * the selection made before a right-click and restore it on close. Drag handlers show a floating
 * status window near the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TorroNix.FileView.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using DevExpress.Xpf.Bars;
using TorroNix.Views;
using DevExpress.Xpf.Grid;
using DevExpress.Data.TreeList;
using DevExpress.Xpf.Grid.TreeList;
using DevExpress.Utils;

// ReSharper disable InconsistentNaming
namespace TorroNix.FileView.Views
{
    /// <summary>
    /// Interaktionslogik für FSFolderView.xaml
    /// </summary>
    internal partial class FSFolderView : UserControl, IFileSystemDragDropView
    {
        /// <summary>
        /// Rebuilt around the model in the constructor and in ViewDataContextChanged, and null
        /// while the DataContext is not an IFSViewModel.
        /// </summary>
        private FileSystemViewHelper m_helper;
        private FileViewMenuActions m_fileMenu;

        #region DND stuff
        /// <summary>
        /// Drives slow-click rename. 0 is idle; 1 is set by GridPreviewMouseDown when the focused
        /// row's name cell is pressed; 2 is held while grid_PreviewMouseUp waits one double-click
        /// interval before opening the editor.
        /// </summary>
        private int m_clickState;
        /// <summary>
        /// Floating window that shows the drop state beside the cursor during drag-over. It is
        /// hidden on leave, on drop, or when no drop effect is allowed.
        /// </summary>
        private TorroNix.Views.DnDStatus m_dndStatusCtl = new TorroNix.Views.DnDStatus();
        /// <summary>
        /// Key for the delayed-execution helper, so a newer auto-expand request replaces the
        /// pending one and a single call can cancel it.
        /// </summary>
        private object m_dndExpandObj = new object();
        #endregion

        /// <summary>
        /// Last mouse position in root coordinates (GetPosition(null)), used to measure movement
        /// for starting a drag.
        /// </summary>
        private Point m_startPoint;
        /// <summary>
        /// True when the left press landed on an already selected row. It is cleared once a drag
        /// starts, so one press starts at most one drag.
        /// </summary>
        private bool m_startDrag;
        private IFSViewModel m_intModel;
        /// <summary>
        /// Node that was selected before a right-click moved the focus. MenuClosed restores it, and
        /// UpdateSelectedPath refreshes it.
        /// </summary>
        private FSNode m_lastSelection;
        /// <summary>
        /// Focused row handle captured when a menu opens. MenuClosed compares it with the current
        /// focus to decide whether to touch the selection.
        /// </summary>
        private int m_lastMenuNode;
        /// <summary>
        /// While true, grid_PreviewKeyDown ignores every shortcut.
        /// </summary>
        private bool m_contextMenuOpen;
        /// <summary>
        /// Node under the cursor that is scheduled to expand during drag-over. treeView_Drop takes
        /// it, clears it, and expands it if the drop succeeded.
        /// </summary>
        private FSNode m_dndExpandNode;
        /// <summary>
        /// Set for the duration of a drop, so that ClearSelection does nothing while drag-drop code
        /// runs.
        /// </summary>
        private bool m_noSelChange;

        private const bool AllowFolderViewFreeAreaPopupMenu = false;

        public FSFolderView()
        {
            InitializeComponent();

            // The shared popup menu is attached as the folder view's context menu.
            // PopupMenu_Opening cancels it each time, and row menus are built in
            // treeView_ShowGridMenu instead.
            m_fileMenu = new FileViewMenuActions();
            BarManager.SetDXContextMenu(this.folderView, m_fileMenu.PopupMenu);
            m_fileMenu.PopupMenu.Opening += PopupMenu_Opening;
            m_fileMenu.PopupMenu.Closed += MenuClosed;

            // The same model wiring is repeated in ViewDataContextChanged, so the helper, menu and
            // controls follow later DataContext changes.
            m_intModel = this.DataContext as IFSViewModel;
            m_fileMenu.FileSystemView = m_intModel;
            if (m_intModel != null)
            {
                m_helper = new FileSystemViewHelper(m_intModel);
            }
            else
            {
                m_helper = null;
            }

            grid.Model = m_intModel;
            treeView.Model = m_intModel;
        }

        #region Properties
        /// <summary>
        /// CurrentItem and SelectedPath bind two-way by default, so a binding without an explicit
        /// Mode writes view changes back to its source. GetSelectedItem reports CurrentItem as the
        /// folder.
        /// </summary>
        public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem", typeof(BaseItem), typeof(FSFolderView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Holds items ordered from the root to the selected node. UpdateSelectedPath sets it to an
        /// empty array rather than null when nothing is selected.
        /// </summary>
        public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register("SelectedPath", typeof(BaseItem[]), typeof(FSFolderView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ShowBorderProperty = DependencyProperty.Register("ShowBorder", typeof(bool), typeof(FSFolderView), new PropertyMetadata(true));

        // Actions
        public event EventHandler<EventArgs<List<BarItem>>> UpdateContextMenu;
        /// <summary>
        /// Raised with true from MenuOpened and with false from MenuClosed.
        /// </summary>
        public event EventHandler<EventArgs<bool>> ContextMenuOpenOrClose;
        /// <summary>
        /// Raised after selection, load, data and successful drop changes, and each time the path
        /// is rebuilt, so that listeners can re-evaluate which actions are available.
        /// </summary>
        public event EventHandler UpdateActions;

        public MelnoTec.DMS.ClientPlugin.API.IParentWindow Window
        {
            get
            {
                // Null when no model is set.
                return m_intModel?.Window;
            }
        }

        /// <summary>
        /// Rebinds everything to the new DataContext. The menu actions, grid and tree view receive
        /// null when the context is not an IFSViewModel.
        /// </summary>
        private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_intModel = this.DataContext as IFSViewModel;

            m_fileMenu.FileSystemView = m_intModel;
            if (m_intModel != null)
            {
                m_helper = new FileSystemViewHelper(m_intModel);
            }
            else
            {
                m_helper = null;
            }

            grid.Model = m_intModel;
            treeView.Model = m_intModel;
        }

        /// <summary>
        /// Gets the model. Internal Use Only
        /// </summary>
        /// <value>The model.</value>
        internal IFSModel Model
        {
            get
            {
                return m_intModel;
            }
        }

        public BaseItem[] SelectedPath
        {
            get { return (BaseItem[])GetValue(SelectedPathProperty); }
            set { SetValue(SelectedPathProperty, value); }
        }

        public BaseItem CurrentItem
        {
            get { return (BaseItem)GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }

        public bool ShowBorder
        {
            get { return (bool)GetValue(ShowBorderProperty); }
            set { SetValue(ShowBorderProperty, value); }
        }

        public FSTreeList TreeList
        {
            get { return this.grid; }
        }

        public FSTreeListView TreeView
        {
            get { return this.treeView; }
        }

        #endregion Properties

        /// <summary>
        /// Sorting defers to FolderViewComparer whenever both rows hold BaseItems. Otherwise the
        /// event stays unhandled and the grid's default comparison applies.
        /// </summary>
        private void treeView_CustomColumnSort(object sender, TreeListCustomColumnSortEventArgs e)
        {
            var node1 = e.Node1.Content as BaseItem;
            var node2 = e.Node2.Content as BaseItem;
            if (node1 == null || node2 == null)
                return;

            e.Result = FolderViewComparer.StaticCompare(node1, node2);
            e.Handled = true;
        }

        /// <summary>
        /// Only row-cell menus are customised; other grid menu types pass through untouched. The
        /// work is wrapped in a try/catch that logs, so a failure here does not escape the grid
        /// event.
        /// </summary>
        private void treeView_ShowGridMenu(object sender, GridMenuEventArgs e)
        {
            try
            {
                //If we're dealing with a row menu.
                if (e.MenuType == GridMenuType.RowCell)
                {
                    // The helper decides which actions apply to the right-clicked row, and the
                    // menu items are then shown or hidden to match.
                    var cAllowedActions = m_helper.AllowedActions(sender, AllowedActionFlags.ForFolderView);
                    m_fileMenu.UpdateMenuActions(cAllowedActions);
                    // The items are copied into a new list, so subscribers can add, remove or
                    // reorder entries without changing the menu's own collection.
                    EventArgs<List<BarItem>> Args = new EventArgs<List<BarItem>>(m_fileMenu.Items.ToList());
                    // Subscribers may still change the list before it is inserted; whatever
                    // remains in Args.Data is used.
                    UpdateContextMenu?.Invoke(this, Args);
                    // i counts only the visible items, so inserted entries get consecutive
                    // indexes. For example, items A (hidden), B and C end up with B at 0 and C at
                    // 1.
                    int i = 0;
                    foreach (BarItem cBarItem in Args.Data)
                    {
                        if (cBarItem.IsVisible)
                        {
                            e.Customizations.Add(new InsertBarItemAction
                            {
                                Item = cBarItem,
                                ItemIndex = i++
                            });
                        }
                    }
                    ((Popup)e.MenuInfo.Menu).Opened -= this.MenuOpened;
                    ((Popup)e.MenuInfo.Menu).Closed -= this.MenuClosed;
                    ((Popup)e.MenuInfo.Menu).Opened += this.MenuOpened;
                    ((Popup)e.MenuInfo.Menu).Closed += this.MenuClosed;

                    //If the context menu is empty.
                    if (e.Customizations.Count == 0)
                    {
                        //Cancel the event.
                        e.Handled = true;

                        //And reset what we've done. We have eg. selected a specific Node from
                        //(triggered by) right-clicking on it.
                        //Es muss auch resetted wreden, wenn es nur so aussieht, als ob kein Kontextmenü da ist.
                        MenuClosed(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the grid still shows its menu unchanged.
                MelnoTec.Common.Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// The focused row is captured at open time. A right-click has usually moved focus already,
        /// so this is the row the menu belongs to.
        /// </summary>
        private void MenuOpened(object sender, EventArgs e)
        {
            m_contextMenuOpen = true;
            m_lastMenuNode = this.treeView.FocusedRowHandle;
            ContextMenuOpenOrClose?.Invoke(this, new EventArgs<bool>(true));
        }

        /// <summary>
        /// The selection is changed only if focus is still on the row the menu opened for. The view
        /// then either restores the pre-menu node or accepts the right-clicked row through
        /// UpdateSelectedPath. A FolderViewModel with DontRevertSelectionOnContextMenuClosed picks
        /// the second choice; any other DataContext reverts.
        /// </summary>
        private void MenuClosed(object sender, EventArgs e)
        {
            try
            {
                //Wenn die Zeilen die gleiche sind
                if (this.m_lastMenuNode == this.treeView.FocusedRowHandle)
                {
                    bool selectBeforeMenu = true;
                    var folderViewModel = this.DataContext as FolderViewModel;
                    if (folderViewModel != null)
                    {
                        selectBeforeMenu = !folderViewModel.DontRevertSelectionOnContextMenuClosed;
                    }

                    if (selectBeforeMenu)
                    {//Revert selection to the selected node before the Context Menu was opened.
                        this.treeView.FocusedNode = this.m_lastSelection;
                    }
                    else
                    {//update the selected path as the context menu is now closed and selection state is
                        // now acceptable
                        this.UpdateSelectedPath();
                    }                   
                }
            }
            finally
            {
                // Runs in finally, so the open flag is cleared and the close event is raised even
                // when restoring focus throws.
                m_contextMenuOpen = false;
                ContextMenuOpenOrClose?.Invoke(this, new EventArgs<bool>(false));
            }
        }

        /// <summary>
        /// Always cancels the attached popup. Its only effect is to put focus back on the last
        /// selected node.
        /// </summary>
        private void PopupMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.m_lastMenuNode = this.treeView.FocusedRowHandle;
            e.Cancel = true;
            this.treeView.FocusedNode = this.m_lastSelection;
        }

        /// <summary>
        /// A double left-click on an expandable node toggles it, mouse buttons X1 and X2 navigate
        /// the model's history, and a hit in the data area clears the selection when the model
        /// allows that.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1)
            {
                // Acts on the last selected node rather than on the hit row. At this point the
                // first click of the double-click has normally selected that row.
                var node = grid.GetSelectedNodes()?.LastOrDefault() as FSNode;
                if (node != null && node.IsExpandButtonVisible == DefaultBoolean.True)
                {
                    if (node.IsExpanded)
                        node.CollapseAll();
                    else
                        node.Expand();

                    e.Handled = true;
                    return;
                }
            }

            var model = this.DataContext as FolderViewModel;
            if (model != null)
            {
                // History navigation needs a FolderViewModel; X1 moves backward and X2 moves
                // forward.
                if (e.ChangedButton == MouseButton.XButton1 || e.ChangedButton == MouseButton.XButton2)
                {
                    if (e.ChangedButton == MouseButton.XButton1)
                        model.MoveBackward();
                    else
                        model.MoveForward();

                    e.Handled = true;
                    return;
                }

                // ReSharper disable once CannotClearLocalVariable
                if (treeView.CalcHitInfo(e.GetPosition(treeView)).IsDataArea && model.AllowNoSelection)
                {
                    // Clears the grid selection and the focus together. The path is then updated
                    // through the selection-changed handlers.
                    grid.UnselectAll();
                    treeView.FocusedNode = null;
                }
            }
        }

        private void grid_SelectionChanged(object sender, TreeListSelectionChangedEventArgs e)
        {
            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignored while the right button is down, so a right-click's focus change does not rewrite
        /// SelectedPath. MenuClosed later decides whether to accept the change.
        /// </summary>
        private void grid_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            if (Mouse.RightButton == MouseButtonState.Pressed)
                return;

            UpdateSelectedPath();
        }

        /// <summary>
        /// Also records m_lastSelection, which later serves as the restore point for context menus.
        /// </summary>
        private void UpdateSelectedPath()
        {
            var node = m_lastSelection = grid.GetSelectedNodes()?.FirstOrDefault() as FSNode;

            if (node == null)
            {
                SelectedPath = System.Array.Empty<BaseItem>();
            }
            else
            {
                List<BaseItem> lst = new List<BaseItem>();
                // Climbs ParentNode from the first selected node and stops at a null node or at a
                // node without an Item. Selecting C under A/B collects [C, B, A], which the
                // reverse below turns into [A, B, C].
                for (; node?.Item != null; node = node.ParentNode as FSNode)
                    lst.Add(node.Item);
                SelectedPath = Enumerable.Reverse(lst).ToArray();
            }

            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        private void grid_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        private void treeView_DataChanged(object sender, EventArgs e)
        {
            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shortcuts are skipped during in-place editing and while a context menu is open. Each
        /// shortcut requires exactly its modifier, so Ctrl+Shift+V does not paste.
        /// </summary>
        private void grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (treeView.IsEditing || m_contextMenuOpen)
                return;

            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Clipboard actions are queued on the dispatcher, so they run after this key event
                // has finished routing.
                this.Dispatcher.InvokeAsync(() => this.m_helper.ActionPaste(sender));
                e.Handled = true;
            }

            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                this.Dispatcher.InvokeAsync(() => this.m_helper.ActionCopyData(sender, false, null, null));
                e.Handled = true;
            }

            if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
            {
                this.Dispatcher.InvokeAsync(() => this.m_helper.ActionCopyData(sender, true, null, null));
                e.Handled = true;
            }

            // Right arrow expands a collapsed expandable node. On an already expanded node it
            // moves the selection and focus to the first child. The key is marked handled whenever
            // a node is selected.
            if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None)
            {
                var node = grid.GetSelectedNodes()?.LastOrDefault() as FSNode;
                // Returns without setting Handled, so the grid's default key handling still
                // applies when nothing is selected.
                if (node == null)
                    return;

                if (node.IsExpandButtonVisible == DefaultBoolean.True && !node.IsExpanded)
                {
                    node.Expand();
                }
                else if (node.IsExpanded)
                {
                    if (node.Nodes?.Any() == true)
                    {
                        var firstChild = node.Nodes.First();
                        grid.UnselectAll();
                        grid.SelectItem(firstChild);
                        grid.View.FocusedNode = firstChild;
                    }
                }

                e.Handled = true;
            }

            // Left arrow collapses an expanded node together with its whole subtree. Otherwise it
            // moves the selection and focus to the parent node.
            if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None)
            {
                var node = grid.GetSelectedNodes()?.LastOrDefault() as FSNode;
                if (node == null)
                    return;

                if (node.IsExpanded)
                {
                    node.CollapseAll();
                }
                else if (node.ParentNode != null)
                {
                    var newNode = node.ParentNode;
                    grid.UnselectAll();
                    grid.SelectItem(newNode);
                    grid.View.FocusedNode = newNode;
                }

                e.Handled = true;
            }

            // Delete acts only when the helper lists ActionDelete among the default actions for
            // the current state. The key is marked handled either way.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                var allowed = m_helper.AllowedActions(this, AllowedActionFlags.None);
                if (allowed.DefaultActions.Contains("ActionDelete"))
                {
                    List<BaseItem> items;
                    if (FileSystemActions.GetSelectedItems(m_intModel, sender, out items))
                        FileSystemActions.ProcessAction(this.Model.Window, ActionType.Delete, items);
                }
                e.Handled = true;
            }

            // F2 renames only when exactly one item is selected; a multi-selection leaves the key
            // handled with no effect.
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                m_helper.AllowedActions(this, AllowedActionFlags.None);
                List<BaseItem> items;
                if (FileSystemActions.GetSelectedItems(m_intModel, sender, out items) && items.Count == 1)
                {
                    RenameSelectedElement(items[0]);
                }
                e.Handled = true;
            }

            // F9 opens the properties for every selected item at once.
            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None)
            {
                List<BaseItem> items;
                if (FileSystemActions.GetSelectedItems(m_intModel, sender, out items) && items.Count > 0)
                {
                    FileSystemActions.ActionShowProperties(this.Model.Window, items.ToArray(), this.m_intModel);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Puts the name column back to its default editing setting once the inline editor closes.
        /// Rename paths therefore have to enable editing again each time.
        /// </summary>
        private void treeView_HiddenEditor(object sender, TreeListEditorEventArgs e)
        {
            colName.AllowEditing = DefaultBoolean.Default;
        }

        /// <summary>
        /// Slow-click rename. A left release on the name cell of the single selected, already
        /// focused row, close to the press point and with state 1, starts a wait of one
        /// double-click interval. The editor opens only if no other click reset the state
        /// meanwhile; a second press with ClickCount 2 sets the state to 0.
        /// </summary>
        private async void grid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
                if (hitInfo.InRowCell && hitInfo.Column == this.colName && this.grid.SelectedItems != null && this.grid.SelectedItems.Count == 1 && this.treeView.FocusedRowHandle == hitInfo.RowHandle && m_clickState == 1)
                {
                    var p = e.GetPosition(this.treeView);
                    // Euclidean distance from the press point. A move of (3, 4) gives exactly 5,
                    // which is not below ClickRange, so that click does not start a rename.
                    var distance = Math.Sqrt(Math.Pow(p.X - this.m_clickStartPoint.X, 2) + Math.Pow(p.Y - this.m_clickStartPoint.Y, 2));
                    if (distance < ClickRange)
                    {
                        var ri = this.grid.GetRow(hitInfo.RowHandle) as IActionItem;
                        // Rows whose item is not an IActionItem, or cannot be renamed, never enter
                        // state 2.
                        if (ri != null && ri.CanRename == true)
                        {
                            m_clickState = 2;
                            await Task.Delay(System.Windows.Forms.SystemInformation.DoubleClickTime);
                            if (m_clickState == 2)
                            {
                                this.colName.AllowEditing = DefaultBoolean.True;
                                this.treeView.ShowEditor();
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
            // Reached on every path, after the wait when there is one, so each rename attempt
            // needs a fresh press.
            this.m_clickState = 0;
        }

        /// <summary>
        /// Largest distance, in device-independent units, that the pointer may travel between press
        /// and release for the click to count toward rename.
        /// </summary>
        private const int ClickRange = 5;
        private Point m_clickStartPoint;

        /// <summary>
        /// Arms slow-click rename only for a single click on the name cell of the row that already
        /// has focus. The window manager's focused element must not be the Folders area, and no
        /// rename wait may be pending (state 2). Any other left press resets the state to 0.
        /// </summary>
        private void GridPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
                var rh = MelnoTec.Common.Singleton<WindowManager, WindowManager>.Instance.GetDMSWindow()?.FocussedElement != MelnoTec.DMS.ClientPlugin.API.ItemVisibility.Folders
                        && e.ClickCount == 1
                        && hitInfo.InRowCell
                        && hitInfo.Column == this.colName
                        && this.treeView.FocusedRowHandle == hitInfo.RowHandle
                        && m_clickState != 2;

                if (rh)
                {

                    m_clickStartPoint = e.GetPosition(this.treeView);
                    m_clickState = 1;
                }
                else
                {
                    m_clickState = 0;
                }
            }
        }

        /// <summary>
        /// Does nothing during a drop or when the model does not allow an empty selection.
        /// Otherwise it clears selection and focus and tells the root item that its structure
        /// changed.
        /// </summary>
        public void ClearSelection()
        {
            if (m_noSelChange)
                return;

            var folderViewModel = this.DataContext as FolderViewModel;
            if (folderViewModel != null && folderViewModel.AllowNoSelection)
            {
                grid.UnselectAll();
                treeView.FocusedNode = null;
                folderViewModel.RootItem?.OnStructureChanged();
            }
        }

        /// <summary>
        /// Reports only CurrentItem as the folder; files is always null. Returns false when there
        /// is no model or no current item.
        /// </summary>
        internal bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out List<BaseItem> files)
        {
            folder = null;
            files = null;
            if (this.Model == null)
            {
                return false;
            }
            folder = this.CurrentItem;
            return folder != null;
        }

        /// <summary>
        /// Returns quietly unless the item is a renamable IActionItem with a row in the grid.
        /// </summary>
        internal void RenameSelectedElement(BaseItem item)
        {
            if (item == null)
                return;

            if (!(item is IActionItem))
                return;

            if (!((IActionItem)item).CanRename)
                return;

            int row = grid.FindRow(item);
            if (row >= 0)
            {
                // The selection is replaced by this row unless exactly one row is already selected
                // or the item is already the selected item.
                if (grid.SelectedItems?.Count != 1 && grid.SelectedItem != item)
                {
                    grid.UnselectAll();
                    grid.SelectItem(row);
                }
                grid.CurrentColumn = colName;
                grid.CurrentItem = item;
                // Editing is switched on only for this call; treeView_HiddenEditor resets it when
                // the editor closes.
                colName.AllowEditing = DefaultBoolean.True;
                this.treeView.ShowEditor();
            }
        }

        /// <summary>
        /// The row under the cursor serves as both target item and parent. Moving onto a different
        /// row schedules an expand of that node after 1000 ms under the shared key, which replaces
        /// the previous request. Over empty space the pending expand is cancelled and the model
        /// root becomes the parent. Any exception sets the effect to None, which hides the status
        /// window.
        /// </summary>
        private void treeView_DragOver(object sender, DragEventArgs e)
        {
            BaseItem objDropItemParent = null;
            BaseItem objDropItem = null;
            DndState state = DndState.None;

            try
            {
                if (treeView.DragOverRowHandle >= 0)
                {
                    objDropItemParent = objDropItem = grid.GetRow(treeView.DragOverRowHandle) as BaseItem;

                    var fsnode = this.treeView.GetNodeByRowHandle(treeView.DragOverRowHandle) as FSNode;
                    if (fsnode != m_dndExpandNode)
                    {
                        m_dndExpandNode = fsnode;
                        DevExpress.Data.DelayedExecutionExtension.DelayedExecute(m_dndExpandObj, 1000, ExpandDropNode);
                    }
                }
                else
                {
                    DevExpress.Data.DelayedExecutionExtension.RemoveDelayedExecute(m_dndExpandObj);
                    objDropItemParent = this.Model.RootItem;
                }

                state = FileSystemDragDrop.DragOver(objDropItemParent, objDropItem, new FileSystemDragDrop.WpfDragEventArgs(e));
            }
            catch
            {
                e.Effects = DragDropEffects.None;
            }

            if (e.Effects == DragDropEffects.None)
            {
                m_dndStatusCtl.Hide();
            }
            else
            {
                // Converts the screen point from device pixels to device-independent units. At
                // 150% scaling, (300, 150) becomes (200, 100) before the offsets are added.
                PresentationSource source = PresentationSource.FromVisual(m_dndStatusCtl);
                Point point = PointToScreen(e.GetPosition(this));
                if (source != null)
                {
                    point = source.CompositionTarget.TransformFromDevice.Transform(point);
                }
                // The status window is placed 10 units to the right of the cursor and 32 units
                // below it.
                double num1 = 10.0;
                double num2 = 32.0;
                point.X += num1;
                point.Y += num2;
                m_dndStatusCtl.Left = point.X;
                m_dndStatusCtl.Top = point.Y;
                m_dndStatusCtl.State = state;
                if (!m_dndStatusCtl.IsVisible)
                {
                    m_dndStatusCtl.Show();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs when the delay expires. It expands the node only if the cursor is still over that
        /// same node, so rows passed over quickly stay collapsed.
        /// </summary>
        private void ExpandDropNode()
        {
            if (treeView.DragOverRowHandle >= 0 && this.treeView.GetNodeByRowHandle(treeView.DragOverRowHandle) as FSNode == m_dndExpandNode)
            {
                m_dndExpandNode.Expand();
            }
        }

        /// <summary>
        /// Entering uses the drag-over logic, so the status window and the effect are set up
        /// immediately.
        /// </summary>
        private void treeView_DragEnter(object sender, DragEventArgs e)
        {
            treeView_DragOver(sender, e);
        }

        /// <summary>
        /// Waits 100 ms before hiding the status window. If the tree view still reports a drag in
        /// progress by then, the window stays visible.
        /// </summary>
        private async void treeView_DragLeave(object sender, DragEventArgs e)
        {
            FileSystemDragDrop.DragLeave();
            await Task.Delay(100);
            if (!this.treeView.InDragDrop)
            {
                m_dndStatusCtl.Hide();
            }
        }

        /// <summary>
        /// Selects the item's row when it is found and adds it to the existing selection without
        /// clearing it. Items without a row are ignored.
        /// </summary>
        void IFileSystemDragDropView.SelectItem(BaseItem item)
        {
            int row = grid.FindRow(item);
            if (row >= 0)
            {
                grid.SelectItem(row);
            }
        }

        void IFileSystemDragDropView.Focus()
        {
            Keyboard.Focus(treeView);
        }

        /// <summary>
        /// Hides the status window and takes the pending expand node. A hit on a row uses that row
        /// as both item and parent; empty space uses the model root with a null parent. Drops with
        /// a null item or onto a VirtualFolderItem are ignored.
        /// </summary>
        private void treeView_Drop(object sender, DragEventArgs e)
        {
            m_dndStatusCtl.Hide();

            BaseItem dropItem;
            BaseItem dropItemParent = null;

            var fsNode = m_dndExpandNode;
            m_dndExpandNode = null;

            var hitInfo = treeView.CalcHitInfo(e.GetPosition(this));
            if (hitInfo.InRow)
            {
                dropItemParent = dropItem = grid.GetRow(hitInfo.RowHandle) as BaseItem;
            }
            else
            {
                dropItem = this.Model.RootItem;
            }

            if (dropItem == null)
                return;
            if (dropItem is VirtualFolderItem)
                return;            

            bool operationExecuted;

            try
            {
                // While this flag is set, ClearSelection returns immediately. The finally block
                // resets it even if the drop throws.
                m_noSelChange = true;
                // Runs the drag-over evaluation on this drop's event arguments before the drop
                // itself is performed.
                FileSystemDragDrop.DragOver(dropItem, dropItemParent, new FileSystemDragDrop.WpfDragEventArgs(e));

                operationExecuted = FileSystemDragDrop.DragDrop(m_intModel, this, new FileSystemDragDrop.WpfDragEventArgs(e), dropItem, dropItemParent, true, true);
            }
            finally
            {
                m_noSelChange = false;
                
            }
            // On success the node that was hovered during drag-over is expanded, so the dropped
            // content becomes visible.
            if (operationExecuted)
            {
                fsNode?.Expand();
                UpdateActions?.Invoke(this, EventArgs.Empty);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Records where the left press happened. A drag can later start only if that press landed
        /// on a row that was already selected.
        /// </summary>
        private void treeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            m_startPoint = e.GetPosition(null);
            m_startDrag = IsGridRowAvailable(e);
        }

        /// <summary>
        /// Starts a drag once the pointer moves more than 1 unit on either axis with the left
        /// button held over a selected row. Only the last element of SelectedPath, the selected
        /// node's own item, is dragged. The model's progress is marked running at the start and
        /// cleared by the second callback.
        /// </summary>
        private void treeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Get the current mouse position
            Point mousePos = e.GetPosition(null);

            if (m_startDrag && e.LeftButton == MouseButtonState.Pressed && IsGridRowAvailable(e))
            {
                if (Math.Abs(mousePos.X - m_startPoint.X) > 1
                    || Math.Abs(mousePos.Y - m_startPoint.Y) > 1)
                {
                    if ((SelectedPath?.Any()) == true)
                    {
                        m_startDrag = false;
                        e.Handled = true;
                        List<BaseItem> items = new List<BaseItem>();
                        items.Add(SelectedPath?.LastOrDefault());
                        FileSystemDragDrop.StartDrag(this, this.Model.RootItem, items, () =>
                        {
                                m_intModel?.Progress?.SetJobRunning(true);
                            
                        }, () =>
                        {
                                m_intModel?.Progress?.SetJobRunning(false);
                            
                        });                        
                    }
                }

            }
            // Updated on every move, so the threshold is measured against the previous move event
            // rather than the original press.
            m_startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// True only when the cursor is inside a row that is currently selected.
        /// </summary>
        private bool IsGridRowAvailable(MouseEventArgs e)
        {
            var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
            if (hitInfo.InRow)
            {
                if (grid.GetSelectedRowHandles().Contains(hitInfo.RowHandle))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A row that is not a folder is evaluated as a drop into the model root. If such a row
        /// yields a state that is neither None nor includes Update, RowHandle is set to -1 so the
        /// drop is moved off that row. Exceptions are swallowed and leave the state at None.
        /// </summary>
        private void treeView_ValidateDropNode(object sender, DropRowValidatingEventArgs e)
        {
            BaseItem objDropItemParent = null;
            DndState state = DndState.None;

            try
            {
                BaseItem dropItemParent;
                if (e.RowHandle >= 0)
                {
                    objDropItemParent = dropItemParent = grid.GetRow(e.RowHandle) as BaseItem;
                    if (!FolderLinkItem.IsFolderItem(dropItemParent))
                    {
                        dropItemParent = this.Model.RootItem;
                    }
                }
                else
                {
                    dropItemParent = this.Model.RootItem;
                }

                state = FileSystemDragDrop.DragOver(dropItemParent, objDropItemParent, new FileSystemDragDrop.WpfDragEventArgs(e.DragEventArgs));
            }
            catch
            {
            }

            if (!FolderLinkItem.IsFolderItem(objDropItemParent))
            {
                if (((state & DndState.Update) != DndState.Update) && (state != DndState.None))
                {
                    e.RowHandle = -1;
                }
            }
        }

        /// <summary>
        /// Adds the item's row to the selection and returns true, or returns false when the grid
        /// has no row for the item.
        /// </summary>
        public bool TrySelectItem(BaseItem item)
        {
            int row = grid.FindRow(item);
            if (row >= 0)
            {
                grid.SelectItem(row);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Backs the name column. Reading returns the item's name, or an empty string when the node
        /// has no item. Writing renames through SetName only when a non-null string differs from
        /// the current name, so confirming unchanged text does no rename.
        /// </summary>
        private void TreeView_CustomUnboundColumnData(object sender, DevExpress.Xpf.Grid.TreeList.TreeListUnboundColumnDataEventArgs e)
        {
            var node = e.Node as FSNode;
            if (e.IsGetData)
            {
                e.Value = node?.Item?.Name ?? string.Empty;
            }
            else if (e.IsSetData)
            {
                var value = e.Value as string;
                if (value != null)
                {
                    if (node?.Item != null && node.Item.Name != value)
                    {
                        node.Item.SetName(this.Window, value);
                    }
                }
            }
        }
    }
}
