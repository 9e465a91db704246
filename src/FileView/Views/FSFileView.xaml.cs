/*
 * Shows the items of a file system model in a DevExpress tree list and turns mouse, keyboard, menu
 * and drag-and-drop input into actions on that model. The model comes from DataContext. From it a
 * FileSystemViewHelper is built, which decides the allowed actions, while FileViewMenuActions
 * supplies the menu items. Menu items and navigation are handed to the host through events before
 * they take effect. The grid's columns are rebuilt from the bound Columns collection by reusing,
 * creating, moving or hiding columns. Click-to-rename and drag start both track mouse state across
 * the down, move and up handlers, so those handlers depend on each other's fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid.TreeList;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Views;
using FileAttachmentItemBase = TorroNix.SystemItems.FileAttachmentItemBase;
using BaseItem = TorroNix.SystemItems.BaseItem;
using TorroNix.SystemItems;
using TorroNix.FileView.Models;
using System.Collections;

namespace TorroNix.FileView.Views
{
    /// <summary>
    /// Interaction logic for FSFileView.xaml
    /// </summary>
    internal partial class FSFileView : UserControl, IFileSystemDragDropView
    {
        /// <summary>
        /// Built whenever DataContext is an IFSViewModel and null otherwise. Menu and key handlers
        /// return early while it is null, so without a model the view offers no actions.
        /// </summary>
        FileSystemViewHelper m_helper;
        /// <summary>
        /// Created once in the constructor and attached as the data-area context menu. It is reused
        /// for every row and data-area menu, and its items are rebuilt each time a menu opens.
        /// </summary>
        FileViewMenuActions m_fileMenu;

        #region PreProccess

        /// <summary>
        /// Distance in device-independent pixels between the mouse-down and mouse-up points below
        /// which a click on the name cell counts as a rename click. It is measured as a
        /// straight-line distance, so a move of 3 right and 4 down (distance 5) is already too far.
        /// </summary>
        const int ClickRange = 5;
        /// <summary>
        /// Recorded relative to treeView in GridPreviewMouseDown and compared in
        /// grid_PreviewMouseUp.
        /// </summary>
        Point m_clickStartPoint;
        /// <summary>
        /// 0 means idle, 1 means armed by a qualifying mouse down, and 2 means waiting out the
        /// double-click time before the editor opens. Any other mouse down resets it to 0, which
        /// cancels a pending rename.
        /// </summary>
        int m_clickState;

        #endregion

        #region DragAndDrogProccess

        /// <summary>
        /// Relative to this control and compared in treeView_PreviewMouseMove against a threshold
        /// of 2 pixels per axis.
        /// </summary>
        Point m_startPoint;
        /// <summary>
        /// True only from a mouse down on an already selected row until the first move beyond the
        /// threshold, a mouse up, or the mouse leaving.
        /// </summary>
        bool m_startDrag;
        /// <summary>
        /// Snapshot of the selection taken at mouse down, so the drag carries what was selected
        /// when the button was pressed.
        /// </summary>
        List<BaseItem> m_dndItems;

        /// <summary>
        /// Created lazily by DndStatusCtl on the first drag that needs the status display.
        /// </summary>
        DnDStatus m_dndStatusCtl;
        #endregion

        /// <summary>
        /// The same object is exposed as IFSModel through Model and handed to the grid, the tree
        /// view and the helper.
        /// </summary>
        IFSViewModel m_intModel;
        /// <summary>
        /// Set on DragEnter and cleared on Drop and at the end of DragLeave. While it is true,
        /// grid_PreviewKeyDown marks every key as handled.
        /// </summary>
        bool m_inDrag = false;

        /// <summary>
        /// Incremented once per comparison in treeView_CustomColumnSort.
        /// </summary>
        public int sortCnt = 0;

        /// <summary>
        /// Raised with the proposed menu items before a row, column-header or data-area menu is
        /// shown. Handlers may edit the list. For row and column menus, setting Cancel suppresses
        /// the menu.
        /// </summary>
        public event EventHandler<UpdateContextMenuEventArgs> UpdateContextMenu;
        /// <summary>
        /// Raised instead of running an action when Enter or a double-click targets exactly one
        /// folder, virtual folder or plugin item.
        /// </summary>
        public event EventHandler<MelnoTec.Common.EventArgs<BaseItem>> NavigateToChild;
        /// <summary>
        /// Raised with true when the grid menu starts building and with false from a finally block,
        /// so listeners get the closing call even after an exception or an early return.
        /// </summary>
        public event EventHandler<MelnoTec.Common.EventArgs<bool>> ContextMenuOpenOrClose;

        /// <summary>
        /// Raised on selection changes, data changes, load, keyboard focus changes and after a
        /// successful drop, so the host can refresh its command states.
        /// </summary>
        public event EventHandler UpdateActions;
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Null while no model is set.
        /// </summary>
        public IParentWindow Window { get { return Model?.Window; } }

        /// <summary>
        /// The status control is created on first use and kept for later drags.
        /// </summary>
        DnDStatus DndStatusCtl { get { if (m_dndStatusCtl == null) { m_dndStatusCtl = new DnDStatus(); } return m_dndStatusCtl; } }

        /// <summary>
        /// Pushed into the menu and the helper by the FSExtension setter. A helper created later
        /// receives it in ViewDataContextChanged.
        /// </summary>
        IFSExtension m_fsExt;

        /// <summary>
        /// Handles the DataContextChanged event of the ViewBase control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not an IFSViewModel gives null here, which clears the helper
            // below and leaves the grid without a model.
            m_intModel = DataContext as IFSViewModel;
            m_fileMenu.FileSystemView = m_intModel;

            if (m_intModel != null)
            {
                // A new helper is built for each model and given the current extension, because
                // the FSExtension setter only reaches a helper that already exists.
                m_helper = new FileSystemViewHelper(m_intModel);
                m_helper.FSExtension = FSExtension;
            }
            else
            {
                m_helper = null;
            }

            // Clears any filter set for the previous model before the new model is attached.
            grid.FilterCriteria = null;
            grid.Model = m_intModel;
            treeView.Model = m_intModel;

        }

        /// <summary>
        /// Binds two-way by default, so a binding on SelectedItems writes back without declaring
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(IList), typeof(FSFileView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ShowBorderProperty = DependencyProperty.Register("ShowBorder", typeof(bool), typeof(FSFileView),
            new PropertyMetadata(true));

        /// <summary>
        /// ColumnsChanged runs whenever a new collection is assigned, and it subscribes to changes
        /// inside that collection.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(ObservableCollection<FileViewColumnBase>), typeof(FSFileView),
            new PropertyMetadata(default(ObservableCollection<FileViewColumnBase>), ColumnsChanged));

        internal IFSModel Model
        {
            get { return m_intModel; }
        }

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        /// <value>
        /// The selected item.
        /// </value>
        public System.Collections.IList SelectedItems
        {
            get { return (System.Collections.IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show border].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show border]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowBorder
        {
            get { return (bool)GetValue(ShowBorderProperty); }
            set { SetValue(ShowBorderProperty, value); }
        }

        public ObservableCollection<FileViewColumnBase> Columns
        {
            get { return (ObservableCollection<FileViewColumnBase>)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        /// <summary>
        /// Returns the same grid control that SyncColumns and the input handlers work on.
        /// </summary>
        public FSTreeList TreeList
        {
            get { return grid; }
        }

        public FSTreeListView TreeView
        {
            get { return treeView; }
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one, so
        /// edits to a collection that was replaced no longer resync this view. Any add, remove or
        /// move in the bound collection then triggers a full SyncColumns.
        /// </summary>
        private static void ColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var baseView = d as FSFileView;
            var oldCollection = e.OldValue as ObservableCollection<FileViewColumnBase>;
            var newCollection = e.NewValue as ObservableCollection<FileViewColumnBase>;

            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= baseView.ColumnsCollectionChanged;
            }
            if (newCollection != null)
            {
                newCollection.CollectionChanged += baseView.ColumnsCollectionChanged;
            }

            baseView.SyncColumns();
        }

        private void ColumnsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SyncColumns();
        }

        /// <summary>
        /// Makes the grid's columns follow Columns in order. Existing grid columns are matched by
        /// TypeName and reused, and missing ones are built from DataTemplates in
        /// FSFileViewColumnTemplates. Columns are never removed from the grid. Leftovers are hidden
        /// and their DataContext is set to null, and the next sync uses that null DataContext to
        /// recognise them as hidden.
        /// </summary>
        void SyncColumns()
        {
            // With no bound collection, the grid keeps whatever columns it has.
            var desiredColumns = Columns;
            if (desiredColumns == null)
            {
                return;
            }

            // BeginUpdate batches the many inserts, moves and visibility changes. Every continue
            // stays inside the loop, so EndUpdate is still reached.
            grid.Columns.BeginUpdate();

            // Starts as every FSTreeListColumn in the grid. Each column that gets matched is taken
            // out, and whatever remains at the end is hidden.
            var unusedColumns = new HashSet<FSTreeListColumn>(grid.Columns.OfType<FSTreeListColumn>());
            // Columns hidden by an earlier sync still have no DataContext.
            var removedColumns = new HashSet<FSTreeListColumn>(unusedColumns.Where(a => a.DataContext == null));
            // Every DataContext is cleared first, so only columns matched below get a new one.
            foreach (var unusedColumn in unusedColumns)
            {
                unusedColumn.DataContext = null;
            }
            // True when any desired column is the tree column. In that mode every other column
            // uses its NonTreeListColumn template and TypeName.
            bool isCustomColumn = desiredColumns.Any(a => (a as FileViewSystemColumn)?.Type == FileViewSystemColumn.ColumnType.Tree);

            // Position in grid.Columns where the next matched column must end up.
            int index = 0;
            FSTreeListColumn sortedColumn = null;

            foreach (var column in desiredColumns)
            {
                // Several columns can share a type name. For example, two field columns both give
                // "Meta": the first reuses an existing Meta column, and the second creates a new
                // one, because a reused column leaves unusedColumns.
                var typeName = GetColumnType(column);
                if (typeName == null)
                {
                    // unsupported column type
                    continue;
                }

                // Both the tree column and a plain name column map to "Name". They are kept apart
                // by TypeName: "Name" for the tree column in tree mode and "NameNonTreeListColumn"
                // for the name column in that mode.
                bool isTreeListColumn = (column as FileViewSystemColumn)?.Type == FileViewSystemColumn.ColumnType.Tree;

                FSTreeListColumn newColumn;

                if (isTreeListColumn)
                {
                    newColumn = unusedColumns.FirstOrDefault(a => a.TypeName == typeName);
                }
                else if (isCustomColumn)
                {
                    newColumn = unusedColumns.FirstOrDefault(a => a.TypeName == typeName + "NonTreeListColumn");
                }
                else
                {
                    newColumn = unusedColumns.FirstOrDefault(a => a.TypeName == typeName);
                }


                // If this is a new column, create it from the XAML template
                if (newColumn == null)
                {
                    // The template key is the type name plus "Column" for the tree column and in
                    // non-tree mode, or plus "NonTreeListColumn" for the other columns in tree
                    // mode. For example, Size in tree mode loads "SizeNonTreeListColumn".
                    if (isTreeListColumn)
                    {
                        newColumn = ((DataTemplate)FSFileViewColumnTemplates.Resources[typeName + "Column"]).LoadContent() as FSTreeListColumn;
                    }
                    else if (isCustomColumn)
                    {
                        newColumn = ((DataTemplate)FSFileViewColumnTemplates.Resources[typeName + "NonTreeListColumn"]).LoadContent() as FSTreeListColumn;
                    }
                    else
                    {
                        newColumn = ((DataTemplate)FSFileViewColumnTemplates.Resources[typeName + "Column"]).LoadContent() as FSTreeListColumn;
                    }

                    // A template that does not produce an FSTreeListColumn is skipped, and index
                    // is not advanced.
                    if (newColumn == null)
                    {
                        continue;
                    }
                    // TypeName gets the same suffix that was used for the lookup, so the next sync
                    // finds this column again.
                    newColumn.TypeName = typeName;
                    if (!isTreeListColumn && isCustomColumn)
                    {
                        newColumn.TypeName += "NonTreeListColumn";
                    }
                    // The descriptor becomes the DataContext, which IsSystemColumn, the sort
                    // handler and the unbound-data handler all read.
                    newColumn.DataContext = column;
                    // The attachment column shows a link that opens the attachment (Hyperlink_Click).
                    if (typeName == "Attachment")
                        newColumn.CellTemplate = (DataTemplate)Resources["AttachmentLinkTemplate"];

                    // Add it to the display
                    grid.Columns.Insert(index, newColumn);
                    // Example: desired [Tree, Size] with existing columns [Size, Name]. The tree
                    // column matches Name and moves from 1 to 0, then Size moves to 1.
                    index++;
                }
                else
                {
                    // move column to right position
                    unusedColumns.Remove(newColumn);
                    // Read before the move, because earlier inserts and moves may have shifted
                    // this column's position.
                    var existingIndex = grid.Columns.IndexOf(newColumn);
                    newColumn.DataContext = column;
                    // Only columns hidden by an earlier sync are made visible again. A reused
                    // column that the user hid through the column menu stays hidden.
                    if (removedColumns.Contains(newColumn))
                    {
                        newColumn.Visible = true;
                    }

                    if (index != existingIndex)
                    {
                        grid.Columns.Move(existingIndex, index);
                    }

                    index++;
                }

                // Save the sorted column
                if (sortedColumn == null && column.SortOrder != MelnoTec.DMS.ColumnSortOrder.None)
                {
                    // Only the first desired column with a sort order counts. Later sorted columns
                    // are ignored.
                    sortedColumn = newColumn;
                }
            }

            // Remove the rest of the unused columns
            foreach (var unusedColumn in unusedColumns)
            {
                // Hidden rather than removed, with DataContext left null, so the column can be
                // reused by a later sync.
                unusedColumn.DataContext = null;
                unusedColumn.Visible = false;
            }

            // Sort
            if (sortedColumn != null)
            {
                // Replaces all sort info with this single column, in the direction taken from its
                // descriptor.
                grid.SortInfo.ClearAndAddRange(new GridSortInfo(sortedColumn.FieldName, (sortedColumn.DataContext as TorroNix.FileView.Models.FileViewColumnBase).SortOrder == MelnoTec.DMS.ColumnSortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending));
            }

            grid.Columns.EndUpdate();
        }

        /// <summary>
        /// Maps a column descriptor to the type name that forms its template key and TypeName. Tree
        /// and Name both give "Name", Pdf gives "Attachment", and every field column gives "Meta".
        /// Other objects and system column types missing from the switch give null, and SyncColumns
        /// skips those.
        /// </summary>
        private string GetColumnType(object item)
        {
            if (item is FileViewSystemColumn)
            {
                switch (((FileViewSystemColumn)item).Type)
                {
                    case FileViewSystemColumn.ColumnType.Tree:
                        return "Name";
                    case FileViewSystemColumn.ColumnType.Name:
                        return "Name";
                    case FileViewSystemColumn.ColumnType.Pdf:
                        return "Attachment";
                    case FileViewSystemColumn.ColumnType.State:
                        return "State";
                    case FileViewSystemColumn.ColumnType.Version:
                        return "Version";
                    case FileViewSystemColumn.ColumnType.Size:
                        return "Size";
                    case FileViewSystemColumn.ColumnType.Type:
                        return "Type";
                    case FileViewSystemColumn.ColumnType.Modified:
                        return "Modified";
                    case FileViewSystemColumn.ColumnType.ModifiedBy:
                        return "ModifiedBy";
                    case FileViewSystemColumn.ColumnType.Created:
                        return "Created";
                    case FileViewSystemColumn.ColumnType.CreatedBy:
                        return "CreatedBy";
                    case FileViewSystemColumn.ColumnType.Imported:
                        return "Imported";
                    case FileViewSystemColumn.ColumnType.ImportedBy:
                        return "ImportedBy";
                    case FileViewSystemColumn.ColumnType.Archived:
                        return "Archived";
                    case FileViewSystemColumn.ColumnType.ArchivedBy:
                        return "ArchivedBy";
                    case FileViewSystemColumn.ColumnType.ArchiveSpan:
                        return "ArchiveSpan";
                    case FileViewSystemColumn.ColumnType.ArchiveRemaining:
                        return "ArchiveRemaining";
                    case FileViewSystemColumn.ColumnType.Expires:
                        return "Expires";
                }
            }
            else if (item is FileViewFieldColumn)
            {
                return "Meta";
            }
            return null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FSFileView"/> class.
        /// </summary>
        public FSFileView()
        {
            // Creates grid, treeView and fileView, which the lines below need.
            InitializeComponent();

            m_fileMenu = new FileViewMenuActions();

            // Attaches the popup as the DevExpress context menu of fileView. Each time it opens,
            // PopupMenu_Opening rebuilds it.
            BarManager.SetDXContextMenu(fileView, m_fileMenu.PopupMenu);
            m_fileMenu.PopupMenu.Opening += PopupMenu_Opening;
            // Later DataContext changes are handled by ViewDataContextChanged. This only covers a
            // DataContext that is already set at construction.
            m_intModel = DataContext as IFSViewModel;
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
        /// The getter is private, so code outside this class can only set the extension.
        /// </summary>
        public MelnoTec.DMS.ClientPlugin.API.IFSExtension FSExtension
        {
            private get { return m_fsExt; }
            set
            {
                m_fsExt = value;

                // The menu and the helper may not exist yet. The helper receives the stored value
                // when ViewDataContextChanged creates it.
                if (m_fileMenu != null)
                {
                    m_fileMenu.FSExtension = m_fsExt;
                }

                if (m_helper != null)
                {
                    m_helper.FSExtension = m_fsExt;
                }
            }
        }

        /// <summary>
        /// Handles the ShowGridMenu event of the DataPresenter control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="GridMenuEventArgs"/> instance containing the event data.</param>
        void treeView_ShowGridMenu(object sender, GridMenuEventArgs e)
        {
            // Handles two menu kinds. On a row cell it inserts the allowed file actions at the
            // top. On a column header it replaces the grid's default items with a column chooser.
            try
            {
                ContextMenuOpenOrClose?.Invoke(this, new MelnoTec.Common.EventArgs<bool>(true));

                // Without a model, the grid's menu is suppressed completely.
                if (m_helper == null)
                {
                    e.Handled = true;
                    return;
                }
                if (e.MenuType == GridMenuType.RowCell)
                {
                    // Actions depend on the clicked column, so for example the Pdf column can
                    // offer actions on the attachment.
                    ViewActions actions = m_helper.AllowedActions(e.MenuInfo.Column);

                    m_fileMenu.UpdateMenuActions(actions);
                    UpdateContextMenuEventArgs updateargs = new UpdateContextMenuEventArgs(UpdateContextMenuEventArgs.MenuType.Row, sender, m_fileMenu.Items.ToList<BarItem>());
                    UpdateContextMenu?.Invoke(this, updateargs);
                    if (updateargs.Cancel)
                    {
                        e.Handled = true;
                        return;
                    }
                    // Items are inserted at indexes 0, 1, 2 and so on, which keeps the host's
                    // order ahead of any remaining grid items.
                    int itemIndex = 0;
                    foreach (BarItem item in updateargs.Items)
                    {
                        e.Customizations.Add(new InsertBarItemAction() { Item = item, ItemIndex = itemIndex++ });
                    }
                    ((FrameworkElement)(e.MenuInfo.Menu)).Tag = e.MenuInfo.Column as ColumnBase;
                    // Both menus are tagged with the clicked column. GetSelectedItem reads this
                    // Tag back to detect the Pdf column and act on the attachment.
                    if (m_fileMenu?.PopupMenu != null)
                    {
                        ((FrameworkElement)(m_fileMenu?.PopupMenu)).Tag = e.MenuInfo.Column as ColumnBase;
                    }
                }

                if (e.MenuType == GridMenuType.Column)
                {
                    // Every public static string property of DefaultColumnMenuItemNames names one
                    // default item, and each of those items is removed.
                    foreach (var f in typeof(DefaultColumnMenuItemNames).GetProperties(System.Reflection.BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                        .Where(a => a.PropertyType == typeof(string)))
                    {
                        var x = new RemoveBarItemAndLinkAction() { ItemName = (string)f.GetValue(null) };
                        e.Customizations.Add(x);
                    }

                    var curCol = e.MenuInfo.Column;

                    var items = new List<BarItem>();
                    var groups = new List<BarSubItem>();

                    BarItem curItem = null;
                    FileViewSystemColumn fvsc = null;
                    // Hidden columns have a null DataContext, and the tree column is excluded, so
                    // neither appears in the chooser.
                    foreach (var col in grid.Columns)
                    {
                        if (col.DataContext != null && !(col.DataContext is FileViewSystemTreeColumn))
                        {
                            fvsc = col.DataContext as FileViewSystemColumn;
                            var group = fvsc?.Group;

                            // The State column is listed but cannot be toggled.
                            BarCheckItem barItem = new BarCheckItem()
                            {
                                Content = col.Header,
                                IsChecked = col.Visible,
                                IsEnabled = fvsc?.Type != FileViewSystemColumn.ColumnType.State
                            };
                            // A column that becomes visible is placed directly after the column
                            // whose header was clicked.
                            barItem.ItemClick += (a, b) =>
                            {
                                col.Visible = !col.Visible;
                                if (col.Visible)
                                {
                                    col.VisibleIndex = curCol.VisibleIndex + 1;
                                }
                            };

                            if (string.IsNullOrWhiteSpace(group))
                            {
                                items.Add(barItem);
                                if (fvsc != null)
                                {
                                    // Remembers the last ungrouped system-column entry, so the
                                    // group submenus can follow the system columns.
                                    curItem = barItem;
                                }
                            }
                            else
                            {
                                // Groups are matched by exact, case-sensitive name, and each
                                // distinct name gets one submenu.
                                var gr = groups.FirstOrDefault(a => a.Content is string && string.Equals(a.Content as string, group));
                                if (gr == null)
                                {
                                    gr = new BarSubItem() { Content = group };
                                    groups.Add(gr);
                                }
                                gr.Items.Add(barItem);
                            }
                        }
                    }

                    // Example: items [Name, Size, Meta1] with Size as the last system entry give
                    // listIndex 2. The groups are then inserted before Meta1.
                    var listIndex = curItem != null ? items.IndexOf(curItem) + 1 : -1;

                    if (listIndex >= 0 && listIndex < items.Count)
                    {
                        // Every group is inserted at the same index, so reversing first keeps
                        // their original order.
                        groups.Reverse();
                        foreach (var bg in groups)
                        {
                            items.Insert(listIndex, bg);
                        }
                    }
                    else
                    {
                        // Used when there is no ungrouped system entry, or when it is already the
                        // last item, where listIndex equals Count.
                        items.AddRange(groups);
                    }

                    var updateArgs = new UpdateContextMenuEventArgs(UpdateContextMenuEventArgs.MenuType.Column, e.MenuInfo.Column, items);
                    UpdateContextMenu?.Invoke(this, updateArgs);
                    if (updateArgs.Cancel)
                    {
                        e.Handled = true;
                        return;
                    }
                    int itemIndex = 0;
                    foreach (BarItem item in updateArgs.Items)
                    {
                        e.Customizations.Add(new InsertBarItemAction() { Item = item, ItemIndex = itemIndex++ });
                    }

                    // These items are removed by element name, separately from the
                    // DefaultColumnMenuItemNames removals above.
                    foreach (var menuAction in new[] { "Save Column Layout", "Complete Column Layout", "Full Expand", "Best Fit", "Best Fit (All Columns)", "Reset Column Layout" }.Select(a => new RemoveAction() { ElementName = a }))
                    {
                        e.Customizations.Add(menuAction);
                    }



                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. The menu then shows with whatever customizations were
                // added before the failure.
                MelnoTec.Common.Logging.WriteException(ex);
            }
            finally
            {
                ContextMenuOpenOrClose?.Invoke(this, new MelnoTec.Common.EventArgs<bool>(false));
            }
        }

        /// <summary>
        /// Builds the data-area popup. It opens only over the grid's data area and only when a
        /// model is present.
        /// </summary>
        private void PopupMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var hitItem = treeView.CalcHitInfo(Mouse.GetPosition(this));

            // Is the click outside of the active grid area, cancel the operation
            if (!hitItem.IsDataArea || m_helper == null)
            {
                e.Cancel = true;
                return;
            }

            var menu = sender as FrameworkElement;
            if (menu != null)
            {
                // Clears a column Tag left over from a row menu, so GetSelectedItem does not
                // mistake this menu for a Pdf-column menu.
                menu.Tag = null;
            }

            // Get the actions as for DataArea
            ViewActions actions = m_helper.AllowedActions(sender);

            m_fileMenu.UpdateMenuActions(actions);

            UpdateContextMenuEventArgs updateargs = new UpdateContextMenuEventArgs(UpdateContextMenuEventArgs.MenuType.DataArea, null, m_fileMenu.Items.ToList<BarItem>());
            UpdateContextMenu?.Invoke(this, updateargs);

            // The popup is refilled from the host-edited list, so items the host removed do not
            // reappear.
            m_fileMenu.PopupMenu.Items.Clear();
            foreach (BarItem item in updateargs.Items)
            {
                m_fileMenu.PopupMenu.Items.Add(item);
            }
        }

        public void ClearSelection()
        {
            // Also clears the focused node, so no row stays marked as current.
            grid.UnselectAll();
            treeView.FocusedNode = null;
        }

        /// <summary>
        /// Reads the selected item in a treeview.
        /// </summary>
        internal bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out List<BaseItem> files)
        {
            // Both outputs are null when the method returns false.
            folder = null;
            files = null;
            if (Model == null)
            {
                return false;
            }
            // folder is always the model's root item, not a selected folder.
            folder = Model.RootItem;
            files = grid.GetSelectedNodes()?.OfType<FSNode>().Select(a => a.Item).ToList();

            GridColumnBase column = null;

            // The column can come from a column, from an element whose Tag holds it (the menus
            // tagged in treeView_ShowGridMenu), or from a content element whose content ancestors
            // lead up to such an element.
            if (sender is GridColumnBase)
            {
                column = (GridColumnBase)sender;
            }
            else if (sender is FrameworkElement)
            {
                column = (sender as FrameworkElement).Tag as GridColumnBase;
            }
            else if (sender is FrameworkContentElement)
            {
                var fce = sender as FrameworkContentElement;
                while (fce.Parent is FrameworkContentElement)
                {
                    fce = fce.Parent as FrameworkContentElement;
                }
                column = (fce.Parent as FrameworkElement)?.Tag as GridColumnBase;
            }

            // With exactly one selected item in the Pdf column, its PDF attachment replaces it, so
            // the action applies to the attachment.
            if (column != null && IsSystemColumn(column, FileViewSystemColumn.ColumnType.Pdf) &&
                files.Count == 1 && files[0].PdfAttachment != null)
            {
                files[0] = files[0].PdfAttachment;
            }

            return true;
        }


        private void treeView_CustomColumnSort(object sender, DevExpress.Xpf.Grid.TreeList.TreeListCustomColumnSortEventArgs e)
        {
            // Runs once per pair comparison, so it counts comparisons, not sorts.
            sortCnt++;
            var item1 = e.Node1.Content as BaseItem;
            var item2 = e.Node2.Content as BaseItem;

            // Rows whose content is not a BaseItem are left to the grid's default comparison.
            if (item1 == null || item2 == null)
            {
                return;
            }

            FileViewComparer.SortBy? sortBy = null;

            MelnoTec.DMS.Connection.Types.MetaField metaField = null;

            var cdescrCur = e.Column.DataContext as FileViewColumnBase;

            if (cdescrCur != null)
            {
                sortBy = cdescrCur.SortBy;
                // A column without SortBy keeps the grid's default sort, because Handled stays
                // false.
                if (!sortBy.HasValue)
                {
                    return;
                }
                // Passed to the comparer so that field columns can be sorted by that field.
                metaField = cdescrCur.SortMetaField;
            }
            else
            {
                return;
            }

            // The comparer is handed the opposite direction of the grid's sort order. The result
            // is given as for ascending: the grid itself reverses it for a descending sort.
            e.Result = FileViewComparer.Compare(item1, item2, sortBy.Value,
                e.SortOrder == DevExpress.Data.ColumnSortOrder.Ascending ? System.Windows.Forms.SortOrder.Descending : System.Windows.Forms.SortOrder.Ascending,
                metaField);

            // Handled tells the grid to use the result in place of its own comparison.
            e.Handled = true;
        }

        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The mouse Back and Forward buttons move through the model's history, and only for a
            // FileViewModel.
            var baseModel = m_intModel as FileViewModel;
            if (baseModel != null)
            {
                switch (e.ChangedButton)
                {
                    case MouseButton.XButton1:
                        baseModel.MoveBackward();
                        e.Handled = true;
                        return;
                    case MouseButton.XButton2:
                        baseModel.MoveForward();
                        e.Handled = true;
                        return;
                }
            }
            // Any other button pressed where the hit test reports the data area clears selection
            // and focus.
            if (treeView.CalcHitInfo(e.GetPosition(treeView)).IsDataArea)
            {
                grid.UnselectAll();
                treeView.FocusedNode = null;
            }
        }

        private void grid_SelectionChanged(object sender, DevExpress.Xpf.Grid.TreeList.TreeListSelectionChangedEventArgs e)
        {
            // SelectionChanged is raised only here, while UpdateActions is also raised by the
            // handlers below.
            UpdateActions?.Invoke(this, EventArgs.Empty);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        private void grid_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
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

        private void treeView_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button opens items.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            TreeListViewHitInfo hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
            // Double-clicks on the expand button or while editing keep their default behaviour.
            if (hitInfo.InRow && !hitInfo.InNodeExpandButton && !treeView.IsEditing)
            {
                object row = grid.GetRow(hitInfo.RowHandle);
                if (row is BaseItem)
                {
                    List<BaseItem> items = new List<BaseItem>();
                    items.Add(row as BaseItem);
                    ProcessEnterAction(ActionType.Enter, items);
                }
                // Marked handled even when the row is not a BaseItem, so the grid's own
                // double-click handling does not run.
                e.Handled = true;
            }
        }

        private void grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Without a model, or while editing or while the grid menu is open, keys keep the
            // grid's default handling.
            if (m_helper == null)
            {
                return;
            }
            if (treeView.IsEditing)
            {
                return;
            }
            if (treeView.DataControlMenu?.IsOpen ?? false)
            {
                return;
            }

            // Right expands a collapsed node, or selects the first child of an expanded one. The
            // key is consumed even for nodes without an expand button.
            if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The last selected node is used when several rows are selected.
                FSNode node = grid.GetSelectedNodes()?.LastOrDefault() as FSNode;
                if (node == null)
                {
                    return;
                }
                if (node.IsExpandButtonVisible == DefaultBoolean.True)
                {
                    if (!node.IsExpanded)
                    {
                        node.Expand();
                    }
                    else
                    {
                        var first = node.Nodes.FirstOrDefault();
                        if (first != null)
                        {
                            grid.UnselectAll();
                            grid.SelectItem(first);
                            grid.View.FocusedNode = first;
                        }
                    }
                }
                e.Handled = true;
            }
            // Left collapses an expanded node together with all its descendants. Otherwise it
            // moves the selection to the parent.
            if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None)
            {
                FSNode node = grid.GetSelectedNodes()?.LastOrDefault() as FSNode;
                if (node == null)
                {
                    return;
                }
                if (node.IsExpandButtonVisible == DefaultBoolean.True && node.IsExpanded)
                {
                    node.CollapseAll();
                }
                else if (node.ParentNode != null)
                {
                    grid.UnselectAll();
                    var parent = node.ParentNode;
                    grid.SelectItem(parent);
                    grid.View.FocusedNode = parent;
                }
                e.Handled = true;
            }
            if (e.Key == Key.V &&
                Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Use Dispatcher to handle this action at a later time, when the sent window is closed again
                Dispatcher.InvokeAsync(() => m_helper.ActionPaste(sender));

                e.Handled = true;
            }
            if (e.Key == Key.C &&
                Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Use Dispatcher to handle this action at a later time, when the sent window is closed again
                Dispatcher.InvokeAsync(() => m_helper.ActionCopyData(sender, false, null, null));

                e.Handled = true;
            }
            if ((e.Key == Key.X) &&
                Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Use Dispatcher to handle this action at a later time, when the sent window is closed again
                Dispatcher.InvokeAsync(() => m_helper.ActionCopyData(sender, true, null, null));

                e.Handled = true;
            }
            // Delete runs only when the helper lists ActionDelete for the current state, and the
            // key is consumed either way.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                List<BaseItem> items;
                var actions = m_helper.AllowedActions(this);

                if (actions.DefaultActions.Contains("ActionDelete") && FileSystemActions.GetSelectedItems(m_intModel, sender, out items))
                {
                    ProcessEnterAction(ActionType.Delete, items);
                }
                e.Handled = true;
            }

            if (e.Key == Key.Return)
            {
                // Enter opens or navigates, and Shift+Enter shows versions, both on the current
                // selection.
                if (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    if (FileSystemActions.GetSelectedItems(m_intModel, sender, out List<BaseItem> items))
                    {
                        ProcessEnterAction(Keyboard.Modifiers == ModifierKeys.Shift ? ActionType.ShowVersions : ActionType.Enter, items);
                    }

                    e.Handled = true;
                }
            }
            // Renaming needs exactly one selected item.
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Rename
                if (FileSystemActions.GetSelectedItems(m_intModel, sender, out List<BaseItem> items) && items.Count == 1)
                {
                    RenameSelectedElement(items[0]);
                }
                e.Handled = true;
            }
            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // F9 shows properties for all selected items at once.
                if (FileSystemActions.GetSelectedItems(m_intModel, sender, out List<BaseItem> items) && items.Count > 0)
                {
                    FileSystemActions.ActionShowProperties(Model.Window, items.ToArray(), m_intModel);
                }
                e.Handled = true;
            }

            // During a drag, every key is swallowed, including keys handled above.
            if (m_inDrag)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sends Enter on exactly one folder, virtual folder or plugin item to NavigateToChild.
        /// Everything else, including Enter on several folders, goes to
        /// FileSystemActions.ProcessAction.
        /// </summary>
        private void ProcessEnterAction(ActionType type, List<BaseItem> items)
        {
            if (type == ActionType.Enter && items.Count == 1)
            {
                if (FolderLinkItem.IsFolderItem(items[0]) || items[0] is VirtualFolderItem || items[0] is PluginItem)
                {
                    NavigateToChild?.Invoke(this, new MelnoTec.Common.EventArgs<BaseItem>(items[0]));
                    return;
                }
            }
            FileSystemActions.ProcessAction(Model.Window, type, items);
        }

        /// <summary>
        /// Once the editor closes, the Name column's AllowEditing is set back to Default. This
        /// undoes the True set by the rename paths, so later clicks do not open the editor.
        /// </summary>
        private void treeView_HiddenEditor(object sender, TreeListEditorEventArgs e)
        {
            var name = grid.Columns.FirstOrDefault(c => IsSystemColumn(c, FileViewSystemColumn.ColumnType.Name));

            if (name != null)
            {
                name.AllowEditing = DefaultBoolean.Default;
            }
        }





        /// <summary>
        /// Second half of click-to-rename. A left click in the Name cell of the single selected,
        /// already focused row, released within ClickRange of where GridPreviewMouseDown armed it,
        /// starts a wait of one double-click time. If no mouse down resets the state during that
        /// wait, the editor opens.
        /// </summary>
        private async void grid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));

                // A tree-bound column has type Tree, so it does not count as the Name column here.
                if (hitInfo.InRowCell && IsSystemColumn(hitInfo.Column, FileViewSystemColumn.ColumnType.Name) &&
                    grid.GetSelectedRowHandles()?.Length == 1 && treeView.FocusedRowHandle == hitInfo.RowHandle &&
                    m_clickState == 1)
                {
                    var clickLocation = e.GetPosition(treeView);
                    if (Math.Sqrt(Math.Pow(clickLocation.X - m_clickStartPoint.X, 2) + Math.Pow(clickLocation.Y - m_clickStartPoint.Y, 2)) < ClickRange)
                    {
                        var item = grid.GetRow(hitInfo.RowHandle) as IActionItem;

                        if (item != null && item.CanRename)
                        {
                            // State 2 tells GridPreviewMouseDown not to re-arm. A second mouse
                            // down within the wait resets the state to 0, so a double-click opens
                            // the item instead of renaming it.
                            m_clickState = 2;


                            // For example, with a double-click time of 500 ms, the editor opens
                            // 500 ms after the release unless another click came first.
                            await System.Threading.Tasks.Task.Delay(System.Windows.Forms.SystemInformation.DoubleClickTime);
                            if (m_clickState == 2)
                            {
                                hitInfo.Column.AllowEditing = DefaultBoolean.True;
                                treeView.ShowEditor();
                                e.Handled = true;
                            }

                        }
                    }

                    hitInfo = null;


                }

                // Reached after the wait as well, so every completed attempt ends idle.
                m_clickState = 0;
            }
        }

        /// <summary>
        /// First half of click-to-rename, and right-click selection handling. It only acts on
        /// events whose source is treeView itself.
        /// </summary>
        private void GridPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source == treeView)
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
                    // The selection rectangle is only allowed when the press lands in the data
                    // area.
                    treeView.ShowSelectionRectangle = hitInfo.IsDataArea;
                    // Arms only on a single click in the Name cell of the row that already has
                    // focus, and only when the DMS window's focused element is not GroupedColumns.
                    // The first click on a row therefore only focuses it.
                    if (hitInfo.InRowCell && IsSystemColumn(hitInfo.Column, FileViewSystemColumn.ColumnType.Name)
                        && treeView.FocusedRowHandle == hitInfo.RowHandle && m_clickState != 2 && e.ClickCount == 1 &&
                        MelnoTec.Common.Singleton<WindowManager, WindowManager>.Instance.GetDMSWindow()?.FocussedElement != ItemVisibility.GroupedColumns)
                    {
                        m_clickStartPoint = e.GetPosition(treeView);
                        m_clickState = 1;
                        return;
                    }
                }
                if (e.ChangedButton == MouseButton.Right)
                {
                    var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
                    // Right-clicking an unselected row makes it the only selection, so the menu
                    // acts on it. Right-clicking a selected row keeps a multi-selection.
                    if (hitInfo.InRow && !grid.GetSelectedRowHandles().Contains(hitInfo.RowHandle))
                    {
                        grid.UnselectAll();
                        grid.SelectItem(hitInfo.RowHandle);
                    }
                }
            }
            // Every path that did not arm resets the state, which cancels a pending rename.
            m_clickState = 0;
        }

        internal void RenameSelectedElement(TorroNix.SystemItems.BaseItem item)
        {
            // Only items implementing IActionItem with CanRename can be edited.
            if (item == null)
            {
                return;
            }
            if (!(item is IActionItem))
            {
                return;
            }
            if (!((IActionItem)item).CanRename)
            {
                return;
            }
            // A negative handle means the item is not shown in this grid, and then nothing
            // happens.
            var rowHndl = grid.FindRow(item);
            if (rowHndl >= 0)
            {
                var nameColumn = grid.Columns.FirstOrDefault(c => IsSystemColumn(c, FileViewSystemColumn.ColumnType.Name));

                if (nameColumn?.Visible == false) // if the column from tree list = NULL -> error; therefor if ( ==false)
                {
                    return;
                }

                // Makes the item the single selection before editing, if it is not already.
                if (grid.GetSelectedNodes()?.Length != 1 || grid.SelectedItem != item)
                {
                    grid.UnselectAll();
                    grid.SelectItem(rowHndl);
                }

                if (nameColumn != null)
                {
                    grid.CurrentColumn = nameColumn;
                    grid.CurrentItem = item;
                    // treeView_HiddenEditor resets AllowEditing once the editor closes.
                    nameColumn.AllowEditing = DefaultBoolean.True;
                    treeView.ShowEditor();
                }
            }

        }

        /// <summary>
        /// Drops onto a folder go into that folder. Drops onto any other row, or onto empty space,
        /// go into the model's root item. item is still set to the hovered row, so DragOver can
        /// take the exact row into account.
        /// </summary>
        private void treeView_DragOver(object sender, DragEventArgs e)
        {
            BaseItem target;
            BaseItem item = null;
            DndState state = DndState.None;
            try
            {
                if (treeView.DragOverRowHandle >= 0)
                {
                    item = target = grid.GetRow(treeView.DragOverRowHandle) as BaseItem;

                    if (!FolderLinkItem.IsFolderItem(target))
                    {
                        target = Model.RootItem;
                    }
                }
                else
                {
                    target = Model.RootItem;
                }

                // Sets e.Effects and returns the state shown in the status control. Any exception
                // turns the effect into None.
                state = FileSystemDragDrop.DragOver(target, item, new FileSystemDragDrop.WpfDragEventArgs(e));
            }
            catch
            {
                e.Effects = DragDropEffects.None;
            }

            if (e.Effects == DragDropEffects.None)
            {
                DndStatusCtl.Hide();
            }
            else
            {
                // PointToScreen gives device pixels, and TransformFromDevice converts them to the
                // units used by Left and Top. For example, at 150% scaling the point (300,150)
                // becomes (200,100), and with the offset below it becomes (210,132).
                PresentationSource source = PresentationSource.FromVisual(DndStatusCtl);
                Point point = this.PointToScreen(e.GetPosition(this));

                // When no presentation source is found for the status control, the untransformed
                // point is used.
                if (source != null)
                {
                    point = source.CompositionTarget.TransformFromDevice.Transform(point);
                }

                // Places the status below and to the right of the cursor.
                int offsetX = 10;
                int offsetY = 32;

                point.X += offsetX;
                point.Y += offsetY;

                DndStatusCtl.Left = point.X;
                DndStatusCtl.Top = point.Y;

                DndStatusCtl.State = state;
                if (!DndStatusCtl.IsVisible)
                {
                    DndStatusCtl.Show();
                }
            }
            // Handled even when the effect is None, so the tree list's own drag handling does not
            // override it.
            e.Handled = true;
        }

        private void treeView_DragEnter(object sender, DragEventArgs e)
        {
            // Reuses DragOver so the effect and the status appear immediately on entry.
            treeView_DragOver(sender, e);
            m_inDrag = true;
        }

        private async void treeView_DragLeave(object sender, DragEventArgs e)
        {
            FileSystemDragDrop.DragLeave();
            // Waits 100 ms, then hides the status only if treeView.InDragDrop is false at that
            // point. m_inDrag stays set during the wait, so keys are still swallowed.
            await System.Threading.Tasks.Task.Delay(100);

            if (!treeView.InDragDrop)
            {
                DndStatusCtl.Hide();
            }

            m_inDrag = false;
        }

        void IFileSystemDragDropView.SelectItem(BaseItem item)
        {
            // Adds the row to the selection without clearing it. Items not shown in this grid are
            // ignored.
            var rowHndl = grid.FindRow(item);
            if (rowHndl >= 0)
            {
                grid.SelectItem(rowHndl);
            }
        }

        void IFileSystemDragDropView.Focus()
        {
            Keyboard.Focus(treeView);
        }

        /// <summary>
        /// Uses the same target rule as treeView_DragOver, but with a hit test at the drop point.
        /// </summary>
        private void treeView_Drop(object sender, DragEventArgs e)
        {
            DndStatusCtl.Hide();
            m_inDrag = false;

            BaseItem target;
            BaseItem item = null;

            var hitInfo = treeView.CalcHitInfo(e.GetPosition(this));
            if (hitInfo.InRow)
            {
                item = target = grid.GetRow(hitInfo.RowHandle) as BaseItem;

                if (!FolderLinkItem.IsFolderItem(target))
                {
                    target = Model.RootItem;
                }
            }
            else
            {
                target = Model.RootItem;
            }

            // A null target, when the model has no root item, ends the drop without doing
            // anything.
            if (target == null)
            {
                return;
            }

            if (target is VirtualFolderItem)
            {
                //Virtual folder as target is not allowed
                return;
            }

            // This call here is required to show the cursor animation in the target control
            FileSystemDragDrop.DragOver(target, item, new FileSystemDragDrop.WpfDragEventArgs(e));

            // The target, the row under the cursor and the current extension are passed on. The
            // view is passed as an IFileSystemDragDropView, so the drop can select and focus items
            // through it.
            var success = FileSystemDragDrop.DragDrop(m_intModel, this, new FileSystemDragDrop.WpfDragEventArgs(e), target, item, true, false, FSExtension);
            // Actions are refreshed only after a successful drop.
            if (success)
            {
                UpdateActions?.Invoke(this, EventArgs.Empty);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Arms a drag only when the press lands on an already selected row while not editing.
        /// Pressing an unselected row does not start a drag.
        /// </summary>
        private void treeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            m_startPoint = e.GetPosition(this);
            m_startDrag = false;

            if (!treeView.IsEditing)
            {
                var hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));
                if (hitInfo.InRow && grid.GetSelectedRowHandles().Contains(hitInfo.RowHandle))
                {
                    m_startDrag = true;
                    // Captures the whole selection. As in GetSelectedItem, one selected item
                    // pressed in the Pdf column is replaced by its PDF attachment.
                    m_dndItems = grid.GetSelectedNodes()?.OfType<FSNode>().Select(a => a.Item).ToList().ToList();

                    if (hitInfo.InRowCell && IsSystemColumn(hitInfo.Column, FileViewSystemColumn.ColumnType.Pdf) &&
                        m_dndItems.Count == 1 && m_dndItems[0].PdfAttachment != null)
                    {
                        m_dndItems[0] = m_dndItems[0].PdfAttachment;
                    }
                }
            }
        }



        /// <summary>
        /// Starts the drag once the mouse has moved more than 2 pixels on either axis with the
        /// button still held.
        /// </summary>
        private void treeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(this);

            if (m_startDrag && e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(mousePos.X - m_startPoint.X) > 2 || Math.Abs(mousePos.Y - m_startPoint.Y) > 2)
                {
                    // Cleared first, so each press starts at most one drag.
                    m_startDrag = false;
                    e.Handled = true;
                    // The two callbacks mark the model's progress job as running and then as
                    // stopped.
                    FileSystemDragDrop.StartDrag(this, Model.RootItem, m_dndItems, () => m_intModel?.Progress?.SetJobRunning(true), () => m_intModel?.Progress?.SetJobRunning(false));
                }
            }
        }

        /// <summary>
        /// True only when the pointer is over a row that is currently selected.
        /// </summary>
        private bool IsGridRowAvailable(MouseEventArgs e)
        {
            TreeListViewHitInfo hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));

            if (hitInfo.InRow && grid.GetSelectedRowHandles().Contains(hitInfo.RowHandle))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same target rule as treeView_DragOver, and a failing DragOver leaves the state
        /// at None.
        /// </summary>
        private void treeView_ValidateDropNode(object sender, DropRowValidatingEventArgs e)
        {
            BaseItem target;
            BaseItem item = null;
            DndState state = DndState.None;
            try
            {
                if (e.RowHandle >= 0)
                {
                    item = target = grid.GetRow(e.RowHandle) as BaseItem;

                    if (!FolderLinkItem.IsFolderItem(target))
                    {
                        target = Model.RootItem;
                    }
                }
                else
                {
                    target = Model.RootItem;
                }

                state = FileSystemDragDrop.DragOver(target, item, new FileSystemDragDrop.WpfDragEventArgs(e.DragEventArgs));
            }
            catch
            {
            }

            // When the row under the cursor is not a folder, the state is not None and it does not
            // include Update, the handle is set to -1. The drop then counts as a drop onto the
            // view, not onto that row.
            if (!FolderLinkItem.IsFolderItem(item) && !(state.HasFlag(DndState.Update) == true) && state != DndState.None)
            {
                e.RowHandle = -1;
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Only a hyperlink whose Tag holds a FileAttachmentItemBase opens anything, and the
            // attachment is opened on its own.
            if ((sender as Hyperlink).Tag is FileAttachmentItemBase link && link != null)
            {
                var items = new List<BaseItem>();
                items.Add(link);
                FileSystemActions.ActionOpenFiles(Window, items, false);
            }

        }

        private void treeView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button before the move threshold is reached cancels the pending drag.
            m_startDrag = false;
        }

        private void treeView_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the control also cancels a pending drag, so re-entering with the button
            // still held does not start one.
            m_startDrag = false;
        }

        /// <summary>
        /// Completes at once with null, so callers awaiting it never get an item from this view.
        /// </summary>
        public Task<BaseItem> GotoPath(GotoPath p)
        {
            //Do not deltete
            return Task.FromResult<BaseItem>(null);
        }

        private void Grid_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Raised whenever keyboard focus enters or leaves the grid, so the host can refresh
            // its command states.
            UpdateActions?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True only when the column's DataContext is a FileViewSystemColumn of exactly this type.
        /// Hidden columns, with a null DataContext, never match.
        /// </summary>
        private bool IsSystemColumn(GridColumnBase column, FileViewSystemColumn.ColumnType type)
        {
            var context = (column as FrameworkContentElement)?.DataContext as FileViewSystemColumn;
            return (context != null && context.Type == type);
        }

        // This is used to copy values from the model to the view and vice versa
        private void TreeView_CustomUnboundColumnData(object sender, TreeListUnboundColumnDataEventArgs e)
        {
            // The node gives the row's item for both reading and writing values.
            var hitInfo = e.Node as FSNode;

            if (e.IsGetData)
            {
                // Custom columns take their value from the descriptor for the row's item. If the
                // item is missing, no value is set.
                if (((FrameworkContentElement)e.Column).DataContext is FileViewCustomColumn column)
                {
                    if (hitInfo?.Item != null)
                    {
                        e.Value = column.GetValue(hitInfo.Item);
                        return;
                    }
                }
                // Every other system column bound to unbound data shows the item's name, and an
                // empty string when there is no item.
                if (((FrameworkContentElement)e.Column).DataContext is FileViewSystemColumn)
                {
                    e.Value = hitInfo?.Item?.Name ?? string.Empty;
                    return;
                }

            }
            else if (e.IsSetData)
            {
                //If the column is a FileViewSystemColumn and the SetData action occured, it is a name set
                if (((FrameworkContentElement)e.Column).DataContext is FileViewSystemColumn)
                {
                    // A null value is ignored, and setting the same name again does nothing. Only
                    // a real change calls SetName with the owning window.
                    var name = e.Value as string;
                    if (name != null)
                    {
                        if (hitInfo?.Item != null && hitInfo.Item.Name != name)
                        {
                            hitInfo.Item.SetName(Window, name);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Empty, so this event has no effect on sorting.
        /// </summary>
        private void TreeView_SyncSortInfo(object sender, EventArgs e)
        {
        }
    }
}
