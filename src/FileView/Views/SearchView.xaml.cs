/*
 * Code-behind for the search results view. It follows the DataContext as an IFileSystemView and
 * rebuilds the helper and the context-menu binding whenever that context changes. It also passes
 * visibility on to a SearchViewModel so its fields load when the view is shown. Grid events drive
 * the rest: opening items on double-click, dragging selected rows, F9 and Ctrl+C, Ctrl+X and
 * Delete shortcuts, filter popups split into words, custom sorts for the version and author
 * columns, and rebuilt cell and column menus. Drag state is recorded on mouse-down and read on
 * mouse-move, so those two handlers must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.LookUp;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Bars;
using DevExpress.Mvvm;
using DevExpress.Data;
using DevExpress.Data.Filtering;

using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.ClientPlugin.API;

using TorroNix;
using TorroNix.SystemItems;
using TorroNix.FileView.Models;
using MelnoTec.DMS.ClientPlugin.Base;

namespace TorroNix.FileView.Views
{
	public partial class SearchView : UserControl, ICopyData, IDisposable
	{
		#region Variables

        /// <summary>
        /// Built from the current file-system view. It is null while the DataContext is not an
        /// IFileSystemView, and in that state the grid menu is suppressed.
        /// </summary>
        FileSystemViewHelper searchGridHelper;
        IFileSystemView searchGridFileView;
        /// <summary>
        /// Actions for the result-row menu. Its FileSystemView is updated on every DataContext
        /// change so that menu actions target the current model.
        /// </summary>
        FileViewMenuActions FileViewSearchContextMenu;
        private bool disposed;

        /// <summary>
        /// Matches each maximal run of letters, digits, hyphens and underscores that is bounded by
        /// some other character or by the string ends. For example, "Smith, John Doe" yields
        /// "Smith", "John" and "Doe".
        /// </summary>
        Regex filterPopupContentRegex = new Regex(@"(?<=[^A-Za-z0-9-_]|^)[A-Za-z0-9-_]+(?=[^A-Za-z0-9-_]|$)");

        #endregion Variables

        #region Constructor

        /// <summary>
        /// Wires the menu and helper to whatever DataContext exists once InitializeComponent has
        /// run. The DataContext-changed handler repeats this wiring each time the context is
        /// replaced.
        /// </summary>
        public SearchView()
		{
			InitializeComponent();
            FileViewSearchContextMenu = new FileViewMenuActions();
            searchGridFileView = this.DataContext as IFileSystemView;
            FileViewSearchContextMenu.FileSystemView = searchGridFileView;
            if (searchGridFileView != null)
                searchGridHelper = new FileSystemViewHelper(searchGridFileView);
            else
                searchGridHelper = null;
		}
        /// <summary>
        /// Null when the DataContext is not a file-system view or has no window. The open, drag,
        /// delete and properties actions receive this value.
        /// </summary>
        public IParentWindow Window {
            get { return searchGridFileView?.Window; }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Unsubscribes from the old model first, so a replaced SearchViewModel can no longer
        /// select rows in this view. It then rebuilds the menu binding and the helper for the new
        /// context.
        /// </summary>
        private void SearchViewModel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SearchViewModel oldModel)
                oldModel.SelectFirstVisibleRow -= SearchViewModel_SelectFirstVisibleRow;

            searchGridFileView = this.DataContext as IFileSystemView;
            FileViewSearchContextMenu.FileSystemView = searchGridFileView;
            if (searchGridFileView != null)
                searchGridHelper = new FileSystemViewHelper(searchGridFileView);
            else
                searchGridHelper = null;

            // Only a SearchViewModel gets the row-selection hook. Other file-system views still
            // get the helper and menu.
            if (searchGridFileView is SearchViewModel sm)
            {
                sm.SelectFirstVisibleRow += SearchViewModel_SelectFirstVisibleRow;
                // A model handed to a shown view loads its fields as on becoming visible.
                if (IsVisible)
                    sm.VisibilityChanged();
            }
        }

        private void SearchView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Loads fields and the folder limits of the search when the search tab is shown.
            if (IsVisible)
                (DataContext as SearchViewModel)?.VisibilityChanged();
        }

        /// <summary>
        /// Hit-tests the click against the table view. A double-click on a row holding a BaseItem
        /// runs the Enter action on that single item. Any row hit marks the event handled, even
        /// when the row object is not a BaseItem.
        /// </summary>
        private void tableView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e != null)
            {
                TableViewHitInfo ht = (searchGrid.View as DevExpress.Xpf.Grid.TableView).CalcHitInfo(e.GetPosition(searchGrid.View));
                if (ht.InRow)
                {
                    object row = searchGrid.GetRow(ht.RowHandle);
                    if (row is BaseItem item)
                    {
                        List<BaseItem> items = new List<BaseItem>();
                        items.Add(row as BaseItem);
                        FileSystemActions.ProcessAction(this.Window, ActionType.Enter, items);
                    }
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Shows the table view's data-control menu at the sender element. Any exception is logged
        /// rather than allowed to leave the handler.
        /// </summary>
        private void OpenContextMenu(object sender, RoutedEventArgs e)
        {
            try
            {
                tableView?.DataControlMenu?.ShowPopup(sender as UIElement);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// True only when the event's original source lies inside a data row. Mouse-move relies on
        /// this so that a drag starts over rows and never over headers or empty space.
        /// </summary>
        private Boolean IsFileOverGrid(MouseEventArgs e)
        {
            if (e != null)
            {
                var view = this.searchGrid.View as DevExpress.Xpf.Grid.TableView;
                if (view != null)
                {
                    var hitInfo = view.CalcHitInfo(e.OriginalSource as DependencyObject);
                    if (hitInfo != null)
                    {
                        if (hitInfo.InRow)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the event's source lies in the PDF image column by comparing the hit
        /// column's field name. A null event, a view that is not a TableView, or no hit column all
        /// give false.
        /// </summary>
        private Boolean IsPdfcOverGrid(MouseEventArgs e)
        {
            if (e != null)
            {
                var view = this.searchGrid.View as DevExpress.Xpf.Grid.TableView;
                if (view != null)
                {
                    var hitInfo = view.CalcHitInfo(e.OriginalSource as DependencyObject);
                    if (hitInfo != null)
                    {
                        if (hitInfo.Column != null)
                            return hitInfo.Column.FieldName.Equals(nameof(SearchGridItem.PdfcolumnImg));
                    }
                }
            }
            return false;
        }

        private void tableView_OnShowFilterPopup(object sender, FilterPopupEventArgs e)
        {
            // Values of "Author", "Title" and "Keywords" are all space-seperated. But these popup-filters show the full string (with spaces).
            // We'll have to split the values seperating them by space (excluding special characters). 
            switch(e.Column.FieldName)
            {
                case nameof(SearchGridItem.Author):
                case nameof(SearchGridItem.Title):
                case nameof(SearchGridItem.Tags):

                    // Collects the distinct words of this column across all loaded items. For
                    // example, titles "Pump Spec" and "Spec Rev" give Pump, Rev and Spec after
                    // sorting.
                    List<String> authors = new List<String>();

                    SearchGridItemsSource gi = searchGrid.ItemsSource as SearchGridItemsSource;
                    if (gi != null)
                    {
                        // Reads the value by reflection using the column's field name. A missing
                        // property, a null value, an empty value or a non-string value contributes
                        // no words.
                        PropertyInfo col = typeof(SearchGridItem).GetProperty(e.Column.FieldName);
                        if (col != null)
                        {
                            foreach (SearchGridItem item in gi)
                            {
                                // An error while reading one item is caught, so the remaining
                                // items still contribute their words.
                                try
                                {
                                    String s = col.GetValue(item) as String;
                                    if (!String.IsNullOrEmpty(s))
                                    {
                                        foreach (System.Text.RegularExpressions.Match match in filterPopupContentRegex.Matches(s))
                                        {
                                            if (!authors.Contains(match.Value))
                                                authors.Add(match.Value);
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        authors.Sort();
                    }

                    // Two fixed entries come first: one filters on null values and one on non-null
                    // values. Each word then gets a Find criterion on the column, with the word
                    // passed as a criteria parameter rather than spliced into the criteria text.
                    List<CustomComboBoxItem> comboItems = new List<CustomComboBoxItem>();
                    comboItems.Add(new CustomComboBoxItem() { DisplayValue = tr._("-BLANK-"), EditValue = CriteriaOperator.Parse("[" + e.Column.FieldName + "] IS NULL") });
                    comboItems.Add(new CustomComboBoxItem() { DisplayValue = tr._("-NON BLANK-"), EditValue = CriteriaOperator.Parse("[" + e.Column.FieldName + "] IS NOT NULL") });
                    foreach (String author in authors)
                        comboItems.Add(new CustomComboBoxItem() { DisplayValue = author, EditValue = CriteriaOperator.Parse("Find([" + e.Column.FieldName + "], ?)", author) });

                    // Replaces the popup's item list with the word list built above.
                    e.ComboBoxEdit.ItemsSource = comboItems;

                    break;

                // All other columns keep the grid's default filter popup.
                default:
                    break;
            }
        }

        /// <summary>
        /// Uses a blocking Invoke on the grid's dispatcher, so the model's raising call returns
        /// only after the selection has been applied.
        /// </summary>
        private void SearchViewModel_SelectFirstVisibleRow(object sender, EventArgs e)
        {
            if (this.searchGrid != null)
                this.searchGrid.Dispatcher.Invoke(new Action(SelectFirstRow));
        }

        /// <summary>
        /// Clears the multi-selection, then makes the first visible row both current and selected,
        /// so only that row stays selected. An empty grid leaves the selection untouched.
        /// </summary>
        private void SelectFirstRow()
        {
            if (searchGrid.VisibleItems != null && searchGrid.VisibleItems.Count > 0)
            {
                object item = searchGrid.VisibleItems[0];
                searchGrid.SelectedItems?.Clear();
                searchGrid.CurrentItem = item;
                searchGrid.SelectedItem = item;
            }
        }

        /// <summary>
        /// Copies rather than cuts the selection through the helper. It passes false where the
        /// Ctrl+X path passes true.
        /// </summary>
        void ICopyData.CopyData(object sender)
        {
            searchGridHelper.ActionCopyData(sender, false, null, null);
        }

        #endregion

        #region Event handlers
        /// <summary>
        /// The clicked hyperlink's Tag carries the attachment. Any other tag is ignored; an
        /// attachment is opened as a one-item list through the shared open-files action.
        /// </summary>
        private void OpenPdf_Click(object sender, RoutedEventArgs e)
        {
            object tag = (sender as Hyperlink).Tag;
            FileAttachmentItemBase pdf = tag as FileAttachmentItemBase;
            if (pdf != null)
            {
                List<BaseItem> items = new List<BaseItem>();
                items.Add(pdf);
                FileSystemActions.ActionOpenFiles(Window, items, false);
            }
        }

        private object GetRow(int rowHandle)
        {
            return searchGrid.GetRow(rowHandle);
        }

        /// <summary>
        /// Written by mouse-down and read by mouse-move. It is null when the press did not land on
        /// an already selected row; otherwise it holds the selected BaseItems to drag.
        /// </summary>
        private List<BaseItem> _DragItems;
        /// <summary>
        /// Created on the first drag and reused afterwards, so the window it reports is the one
        /// current at creation.
        /// </summary>
        private WorkItemDragDropView _DragDropView;
        /// <summary>
        /// Position of the last left press relative to the window root. Mouse-move measures its
        /// movement threshold against this point.
        /// </summary>
        private Point _DragStartPoint;
        private void tableView_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            // The drag list is reset before the editing check, so a press while a cell editor is
            // open never leaves an earlier drag list behind.
            _DragStartPoint = e.GetPosition(null);
            _DragItems = null;

            if (this.tableView.IsEditing)
                return;

            TableViewHitInfo hit = tableView.CalcHitInfo(e.GetPosition(tableView));

            // A drag needs the press to land on a row that is already selected. Pressing an
            // unselected row leaves _DragItems null, so no drag starts from that press.
            if (hit.InRow && this.searchGrid.GetSelectedRowHandles().Contains(hit.RowHandle))
            {
                _DragItems = this.searchGrid.GetSelectedRowHandles().Select(x => GetRow(x)).OfType<BaseItem>().ToList();

                // Pressing the PDF image cell of a single selected item drags that item's PDF
                // attachment instead of the item. When several items are selected, the items
                // themselves are dragged.
                if (hit.InRowCell && hit.Column.FieldName.Equals(nameof(SearchGridItem.PdfcolumnImg)))
                {
                    if (_DragItems.Count == 1 && _DragItems[0].PdfAttachment != null)
                        _DragItems[0] = _DragItems[0].PdfAttachment;
                }
            }
        }

        private void tableView_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point diff = e.GetPosition(null);

            if (e != null && e.LeftButton == MouseButtonState.Pressed && IsFileOverGrid(e))
            {
              // A move of more than one unit on either axis counts as a drag. For example, a start
              // at (100,100) and a current point of (101,102) passes on Y.
              if ( (Math.Abs(diff.X - _DragStartPoint.X) > 1) || (Math.Abs(diff.Y - _DragStartPoint.Y) > 1) )  // do not drag mouse without move
              {              
                e.Handled = true;
                if (_DragDropView == null)
                    _DragDropView = new WorkItemDragDropView(this.Window, this.searchGrid);

                if (_DragItems?.Any() == true)
                {
                    BaseItem item = null;
                    // Passes the drag view, no single item, the list, a callback that marks the
                    // view's progress job as running, and OnDragDropEnd to clear that mark.
                    FileSystemDragDrop.StartDrag(_DragDropView, item, _DragItems, () => searchGridFileView?.Progress?.SetJobRunning(true), OnDragDropEnd, false);
                }
              }
            }
        }

        /// <summary>
        /// Pairs with the start callback, turning the progress job flag off once the drag ends.
        /// </summary>
        private void OnDragDropEnd()
        {
            searchGridFileView?.Progress?.SetJobRunning(false);
        }

        /// <summary>
        /// Keys are ignored while a cell is being edited or the grid menu is open, so typing and
        /// menu navigation behave as usual.
        /// </summary>
        private void tableView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.tableView.IsEditing || (this.tableView.DataControlMenu?.IsOpen ?? false))
                return;

            List<BaseItem> sel;
            // F9 shows properties for the selected items. An empty selection returns early and
            // leaves the key unhandled.
            if (e.Key == Key.F9 && FileSystemActions.GetSelectedItems(searchGridFileView, sender, out sel))
            {
                if (sel.Count == 0)
                    return;
                FileSystemActions.ActionShowProperties(Window, sel.ToArray(), searchGridFileView);
                e.Handled = true;
            }

            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Copy and cut are queued on the dispatcher instead of running inside the key
                // event.
                this.Dispatcher.InvokeAsync(() => searchGridHelper.ActionCopyData(sender, false, null, null));
                e.Handled = true;
            }
            if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
            {
                this.Dispatcher.InvokeAsync(() => searchGridHelper.ActionCopyData(sender, true, null, null));
                e.Handled = true;
            }
            // Delete is always marked handled. It deletes only when the helper lists ActionDelete
            // among this view's default actions and a selection is found.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (searchGridHelper.AllowedActions(this, AllowedActionFlags.None).DefaultActions.Contains("ActionDelete") && FileSystemActions.GetSelectedItems(searchGridFileView, sender, out sel))
                {
                    FileSystemActions.ActionDelete(Window, sel);
                }
                e.Handled = true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Return in the search box executes the search button's command, when one is bound.
        /// </summary>
        private void TextSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                searchButton.Command?.Execute(null);
        }

        /// <summary>
        /// Collapses a named part of the toolbar template when that part exists. A template without
        /// it is left unchanged.
        /// </summary>
        private void toolBar_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.ToolBar bar = sender as System.Windows.Controls.ToolBar;
            if (bar != null)
            {
                FrameworkElement templatePart = bar.Template.FindName("UNREADABLE_TEMPLATE_PART", bar) as FrameworkElement;
                if (templatePart != null)
                    templatePart.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the grid's context menus through customization actions. Exceptions are logged, so
        /// a failure while building a menu does not escape the handler.
        /// </summary>
        private void tableView_ShowGridMenu(object sender, GridMenuEventArgs e)
        {
            try
            {
                // Without a helper there are no actions to offer, so the whole menu is suppressed
                // by marking the event handled.
                if (searchGridHelper == null)
                {
                    e.Handled = true;
                    return;
                }

                // Row-cell menus get the actions allowed for the clicked column, inserted at the
                // top in list order. The column is then stored in the Tag of both the grid menu
                // and the action popup.
                if (e.MenuType == GridMenuType.RowCell)
                {
                    ViewActions actions = searchGridHelper.AllowedActions(e.MenuInfo.Column, AllowedActionFlags.AllowGoto);
                    FileViewSearchContextMenu.UpdateMenuActions(actions);
                    int index = 0;
                    foreach (BarItem menuItem in FileViewSearchContextMenu.Items)
                        e.Customizations.Add(new InsertBarItemAction() { Item = menuItem, ItemIndex = index++ });
                    e.MenuInfo.Menu.Tag = e.MenuInfo.Column;
                    if (FileViewSearchContextMenu?.PopupMenu != null)
                        FileViewSearchContextMenu.PopupMenu.Tag = e.MenuInfo.Column;
                }

                if (e.MenuType == GridMenuType.Column)
                {
                    // Removes every standard column-menu item. Each name is read through
                    // reflection from the public static string properties of
                    // DefaultColumnMenuItemNames.
                    foreach (PropertyInfo property in typeof(DefaultColumnMenuItemNames).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(p => p.PropertyType == typeof(string)))
                        e.Customizations.Add(new RemoveBarItemAndLinkAction() { ItemName = (string)property.GetValue(null) });

                    ColumnBase menuColumn = e.MenuInfo.Column;
                    List<BarItem> menuItems = new List<BarItem>();
                    List<BarSubItem> groupItems = new List<BarSubItem>();
                    BarItem lastSystemItem = null;

                    // The first entry is a command bound to the grid's DataContext, followed by a
                    // separator.
                    BarButtonItem resetItem = new BarButtonItem() { Content = tr._("UNREADABLE_MENU_TEXT") };
                    BindingOperations.SetBinding(resetItem, BarItem.CommandProperty, new Binding("UNREADABLE_COMMAND_PATH") { Source = searchGrid.DataContext });
                    menuItems.Add(resetItem);
                    menuItems.Add(new BarItemSeparator());

                    foreach (DevExpress.Xpf.Grid.GridColumn column in searchGrid.Columns)
                    {
                        // Columns without a DataContext, tree columns and one specific field are
                        // left out of the column-visibility list.
                        if (column.DataContext == null || column.DataContext is FileViewSystemTreeColumn || column.FieldName == "UNREADABLE_FIELD_NAME")
                            continue;

                        FileViewSystemColumn systemColumn = column.DataContext as FileViewSystemColumn;
                        string group = systemColumn?.Group;
                        // Each check item toggles its column's visibility. State-type system
                        // columns are listed but disabled.
                        BarCheckItem checkItem = new BarCheckItem() { Content = column.Header, IsChecked = column.Visible, IsEnabled = systemColumn?.Type != FileViewSystemColumn.ColumnType.State };
                        // A column made visible is placed right after the column whose menu was
                        // opened. For example, opening the menu on the column at index 2 places
                        // the shown column at index 3.
                        checkItem.ItemClick += (o, args) =>
                        {
                            column.Visible = !column.Visible;
                            if (column.Visible)
                                column.VisibleIndex = menuColumn.VisibleIndex + 1;
                        };

                        // Ungrouped columns go straight into the list, and the last ungrouped
                        // system column marks where submenus will go. Grouped columns are
                        // collected into one submenu per group name, created on first use and
                        // matched by exact text.
                        if (string.IsNullOrWhiteSpace(group))
                        {
                            menuItems.Add(checkItem);
                            if (systemColumn != null)
                                lastSystemItem = checkItem;
                        }
                        else
                        {
                            BarSubItem subItem = groupItems.FirstOrDefault(x => x.Content is string content && string.Equals(content, group));
                            if (subItem == null)
                            {
                                subItem = new BarSubItem() { Content = group };
                                groupItems.Add(subItem);
                            }
                            subItem.Items.Add(checkItem);
                        }
                    }

                    // Submenus are inserted just after the last ungrouped system column. They are
                    // reversed first because each insert at the same index pushes the earlier ones
                    // down: groups A and B, reversed to B and A, end up in the menu as A then B.
                    // With no such column, or when it is the last entry, they are appended at the
                    // end.
                    int insertIndex = lastSystemItem != null ? menuItems.IndexOf(lastSystemItem) + 1 : -1;
                    if (insertIndex >= 0 && insertIndex < menuItems.Count)
                    {
                        groupItems.Reverse();
                        foreach (BarSubItem subItem in groupItems)
                            menuItems.Insert(insertIndex, subItem);
                    }
                    else
                        menuItems.AddRange(groupItems);

                    // The built items are wrapped in UpdateContextMenuEventArgs and inserted at
                    // the top of the column menu in the order of its Items.
                    UpdateContextMenuEventArgs menuArgs = new UpdateContextMenuEventArgs(UpdateContextMenuEventArgs.MenuType.Column, e.MenuInfo.Column, menuItems);
                    int itemIndex = 0;
                    foreach (BarItem menuItem in menuArgs.Items)
                        e.Customizations.Add(new InsertBarItemAction() { Item = menuItem, ItemIndex = itemIndex++ });

                    // Six further named elements are removed from the column menu.
                    string[] removedElements = new string[] { "UNREADABLE_ELEMENT_1", "UNREADABLE_ELEMENT_2", "UNREADABLE_ELEMENT_3", "UNREADABLE_ELEMENT_4", "UNREADABLE_ELEMENT_5", "UNREADABLE_ELEMENT_6" };
                    foreach (RemoveAction action in removedElements.Select(name => new RemoveAction() { ElementName = name }))
                        e.Customizations.Add(action);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// The version column sorts by CKVersion comparison of the parsed strings, with null values
        /// treated as empty. Authors are compared as strings, and equal authors fall back to
        /// comparing each row's VersionString, looked up by list-source index. Every other column
        /// is left unhandled and keeps the grid's default sort.
        /// </summary>
        void SearchGrid_CustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            if (e.Column.FieldName == nameof(SearchGridItem.VersionNumberString))
            {
                CKVersion v1 = new CKVersion((String)e.Value1 ?? string.Empty);
                CKVersion v2 = new CKVersion((String)e.Value2 ?? string.Empty);
                e.Result = v1.CompareTo(v2);
                e.Handled = true;
            }
            else if (e.Column.FieldName == nameof(SearchGridItem.Author))
            {
                String name1 = (String)e.Value1 ?? string.Empty;
                String name2 = (String)e.Value2 ?? string.Empty;
                int result = name1.CompareTo(name2);
                if(result == 0)
                {
                    SearchGridItemsSource items = searchGrid.ItemsSource as SearchGridItemsSource;
                    if (items != null)
                    {
                        SearchGridItem item1 = items[e.ListSourceRowIndex1];
                        SearchGridItem item2 = items[e.ListSourceRowIndex2];

                        CKVersion v1 = new CKVersion(item1?.VersionString ?? string.Empty);
                        CKVersion v2 = new CKVersion(item2?.VersionString ?? string.Empty);

                        result = v1.CompareTo(v2);
                    }
                }
                e.Result = result;
                e.Handled = true;
            }
        }

#endregion
    }
}
