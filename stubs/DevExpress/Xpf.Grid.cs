// Stand-in for DevExpress.Xpf.Grid (+ .TreeList, .Native): grids and tree lists shown with a plain WPF ListBox of rows (one cell per column), with the properties, events and virtual members the program uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid.Native;
using DevExpress.Xpf.Grid.TreeList;

namespace DevExpress.Xpf.Grid
{
	public enum FilterPopupMode { Default, List, CheckedList, Custom, Date, DateAlt, DateSmart, Excel }
	public enum GridMenuType { Column, RowCell, GroupPanel, TotalSummary, FixedTotalSummary, GroupSummary, Band }
	public enum HeaderPresenterType { Headers, GroupPanel, ColumnChooser }
	public enum WaitIndicatorType { None, Cell, Panel }
	public enum SelectionState { None, Selected, Focused, FocusedAndSelected, Highlighted }

	/// <summary>
	/// Holds only a plain pixel width. Unlike the DevExpress type, it has no star or auto widths,
	/// and a width of zero or less is shown as 100 (ShownWidth).
	/// </summary>
	public struct GridColumnWidth
	{
		public GridColumnWidth(double value) { Value = value; }
		public double Value { get; }
		public static implicit operator GridColumnWidth(double value) => new GridColumnWidth(value);
	}

	public class ColumnBase : FrameworkContentElement
	{
		public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register(nameof(FieldName), typeof(string), typeof(ColumnBase));
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(ColumnBase));
		public static readonly DependencyProperty VisibleProperty = DependencyProperty.Register(nameof(Visible), typeof(bool), typeof(ColumnBase), new PropertyMetadata(true));
		public static readonly DependencyProperty VisibleIndexProperty = DependencyProperty.Register(nameof(VisibleIndex), typeof(int), typeof(ColumnBase), new PropertyMetadata(-1));
		public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(nameof(Width), typeof(GridColumnWidth), typeof(ColumnBase), new PropertyMetadata(new GridColumnWidth(100)));
		public static readonly DependencyProperty SortOrderProperty = DependencyProperty.Register(nameof(SortOrder), typeof(ColumnSortOrder), typeof(ColumnBase));
		public static readonly DependencyProperty SortIndexProperty = DependencyProperty.Register(nameof(SortIndex), typeof(int), typeof(ColumnBase), new PropertyMetadata(-1));
		public static readonly DependencyProperty SortModeProperty = DependencyProperty.Register(nameof(SortMode), typeof(XtraGrid.ColumnSortMode), typeof(ColumnBase));
		public static readonly DependencyProperty UnboundTypeProperty = DependencyProperty.Register(nameof(UnboundType), typeof(UnboundColumnType), typeof(ColumnBase));
		/// <summary>
		/// FilterPopupMode is only stored, since this stub has no filter popup. DevExpress opens a
		/// popup of the chosen kind from the column header.
		/// </summary>
		public static readonly DependencyProperty FilterPopupModeProperty = DependencyProperty.Register(nameof(FilterPopupMode), typeof(FilterPopupMode), typeof(ColumnBase));
		public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(nameof(AllowEditing), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));
		public static readonly DependencyProperty CellTemplateProperty = DependencyProperty.Register(nameof(CellTemplate), typeof(DataTemplate), typeof(ColumnBase));

		public string FieldName { get => (string)GetValue(FieldNameProperty); set => SetValue(FieldNameProperty, value); }
		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public bool Visible { get => (bool)GetValue(VisibleProperty); set => SetValue(VisibleProperty, value); }
		public int VisibleIndex { get => (int)GetValue(VisibleIndexProperty); set => SetValue(VisibleIndexProperty, value); }
		public GridColumnWidth Width { get => (GridColumnWidth)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
		public ColumnSortOrder SortOrder { get => (ColumnSortOrder)GetValue(SortOrderProperty); set => SetValue(SortOrderProperty, value); }
		public int SortIndex { get => (int)GetValue(SortIndexProperty); set => SetValue(SortIndexProperty, value); }
		public XtraGrid.ColumnSortMode SortMode { get => (XtraGrid.ColumnSortMode)GetValue(SortModeProperty); set => SetValue(SortModeProperty, value); }
		public UnboundColumnType UnboundType { get => (UnboundColumnType)GetValue(UnboundTypeProperty); set => SetValue(UnboundTypeProperty, value); }
		public FilterPopupMode FilterPopupMode { get => (FilterPopupMode)GetValue(FilterPopupModeProperty); set => SetValue(FilterPopupModeProperty, value); }
		public DefaultBoolean AllowEditing { get => (DefaultBoolean)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
		public DataTemplate CellTemplate { get => (DataTemplate)GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }
		// What a cell shows instead of FieldName; its source is the row.
		public BindingBase Binding { get; set; }

		// Raised when something the grid shows of the column changes.
		internal event EventHandler Changed;
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == VisibleProperty || e.Property == VisibleIndexProperty || e.Property == WidthProperty || e.Property == HeaderProperty || e.Property == FieldNameProperty || e.Property == CellTemplateProperty)
				Changed?.Invoke(this, EventArgs.Empty);
		}
		internal double ShownWidth => Width.Value > 0 ? Width.Value : 100;
		internal object Caption => Header ?? FieldName;
	}

	public class GridColumnBase : ColumnBase { }
	public class GridColumn : GridColumnBase
	{
		/// <summary>
		/// GroupIndex is only stored and this stub never groups rows. The DevExpress grid groups by
		/// every column whose GroupIndex is 0 or more.
		/// </summary>
		public static readonly DependencyProperty GroupIndexProperty = DependencyProperty.Register(nameof(GroupIndex), typeof(int), typeof(GridColumn), new PropertyMetadata(-1));
		public int GroupIndex { get => (int)GetValue(GroupIndexProperty); set => SetValue(GroupIndexProperty, value); }
	}
	public class TreeListColumn : GridColumnBase { }

	public class ColumnCollection<T> : ObservableCollection<T>
	{
		int m_updates;
		/// <summary>
		/// The counter is never read, so column changes made between BeginUpdate and EndUpdate
		/// still take effect and notify at once. DevExpress holds them until the last EndUpdate.
		/// </summary>
		public void BeginUpdate() => m_updates++;
		public void EndUpdate() { if (m_updates > 0) m_updates--; }
	}
	public class GridColumnCollection : ColumnCollection<GridColumn> { }
	public class TreeListColumnCollection : ColumnCollection<TreeListColumn> { }

	public class GridSortInfo
	{
		public GridSortInfo(string fieldName, ListSortDirection sortOrder) { FieldName = fieldName; SortOrder = sortOrder; }
		public string FieldName { get; }
		public ListSortDirection SortOrder { get; }
	}

	public class GridSortInfoCollection : ObservableCollection<GridSortInfo>
	{
		public void ClearAndAddRange(params GridSortInfo[] items)
		{
			ClearItems();
			foreach (var i in items) Add(i);
		}
	}

	public class DataControllerSelection
	{
		/// <summary>
		/// All three are empty in this stub. In DevExpress, selection changes made between
		/// BeginSelection and EndSelection are reported once, at EndSelection.
		/// </summary>
		public void BeginSelection() { }
		public void EndSelection() { }
		public void RaiseChanged() { }
	}

	public class GridDataController
	{
		int m_updates;
		public object ListSource { get; set; }
		public DataControllerSelection Selection { get; } = new DataControllerSelection();
		/// <summary>
		/// BeginDataUpdate and EndDataUpdate end here, but the counter is never read, so rows are
		/// still rebuilt after each change. DevExpress defers the update until the matching
		/// EndDataUpdate.
		/// </summary>
		public void BeginUpdate() => m_updates++;
		public void EndUpdate() { if (m_updates > 0) m_updates--; }
		/// <summary>
		/// Returns at once, since this stub loads nothing asynchronously.
		/// </summary>
		public void WaitForAsyncEnd() { }
	}

	public abstract class DataControlBase : Control, IDataControllerVisualClient
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(DataControlBase),
			new PropertyMetadata(null, (d, e) => ((DataControlBase)d).ReadItemsSource()));
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataControlBase),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DataControlBase)d).OnRowSet(e.OldValue, e.NewValue)));
		public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(DataControlBase),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DataControlBase)d).OnRowSet(e.OldValue, e.NewValue)));
		// A list bound here is kept filled with the selected rows, and the rows the program puts in it are selected.
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(DataControlBase),
			new PropertyMetadata(null, (d, e) => ((DataControlBase)d).OnSelectedItemsBound(e.OldValue as INotifyCollectionChanged, e.NewValue as INotifyCollectionChanged)));
		/// <summary>
		/// FilterString, FilterCriteria and IsFilterEnabled are only stored and hide no row, unlike
		/// DevExpress, where the criteria filter the rows. In this stub only GridControl's
		/// CustomRowFilter hides rows.
		/// </summary>
		public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register(nameof(FilterString), typeof(string), typeof(DataControlBase));
		public static readonly DependencyProperty FilterCriteriaProperty = DependencyProperty.Register(nameof(FilterCriteria), typeof(CriteriaOperator), typeof(DataControlBase));
		public static readonly DependencyProperty IsFilterEnabledProperty = DependencyProperty.Register(nameof(IsFilterEnabled), typeof(bool), typeof(DataControlBase), new PropertyMetadata(true));

		// Selected row items (data rows; nodes in a tree list), the focused one, and the view's row list once its template is applied.
		readonly List<object> m_selected = new List<object>();
		object m_focused;
		DataViewBase m_view;
		ListBox m_list;
		bool m_sync, m_rowsPending, m_columnsPending;

		public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public object CurrentItem { get => GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
		public string FilterString { get => (string)GetValue(FilterStringProperty); set => SetValue(FilterStringProperty, value); }
		public CriteriaOperator FilterCriteria { get => (CriteriaOperator)GetValue(FilterCriteriaProperty); set => SetValue(FilterCriteriaProperty, value); }
		public bool IsFilterEnabled { get => (bool)GetValue(IsFilterEnabledProperty); set => SetValue(IsFilterEnabledProperty, value); }
		public GridDataController DataController { get; } = new GridDataController();
		/// <summary>
		/// Only the tree list reads SortInfo: its CollectionChanged handler copies it into the data
		/// provider. A GridControl sorts only by its columns' SortOrder, whereas adding to SortInfo
		/// in DevExpress sorts the grid.
		/// </summary>
		public GridSortInfoCollection SortInfo { get; } = new GridSortInfoCollection();
		public ColumnBase CurrentColumn { get; set; }

		IList Rows => DataController.ListSource as IList;
		/// <summary>
		/// For a grid this counts every row of the list source, including rows hidden by
		/// CustomRowFilter. Handles stay list indexes that GetRowHandleByVisibleIndex returns
		/// unchanged, so visible index 2 gives source row 2 even when sorting shows another row
		/// third. DevExpress counts and orders the rows as shown.
		/// </summary>
		public virtual int VisibleRowCount => Rows?.Count ?? 0;
		public virtual int GetRowHandleByVisibleIndex(int visibleIndex) => visibleIndex;
		public virtual object GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < VisibleRowCount ? Rows[rowHandle] : null;
		public object GetRowByListIndex(int listSourceRowIndex) => GetRow(listSourceRowIndex);
		public int FindRow(object row) => HandleOf(RowItemOf(row, false));
		int FindRowByValue(string fieldName, object value)
		{
			for (int i = 0; i < VisibleRowCount; i++)
			{
				var p = Rows[i]?.GetType().GetProperty(fieldName);
				if (p != null && Equals(p.GetValue(Rows[i]), value)) return i;
			}
			return int.MinValue;
		}
		/// <summary>
		/// Completes synchronously with a linear search by reflection. It gives int.MinValue when
		/// no row's property equals the value or the property is missing.
		/// </summary>
		public Task<int> FindRowByValueAsync(string fieldName, object value) => Task.FromResult(FindRowByValue(fieldName, value));

		public void SelectItem(int rowHandle)
		{
			var item = RowItemByHandle(rowHandle);
			if (item == null) return;
			if (!m_selected.Contains(item)) m_selected.Add(item);
			var old = SelectedItem;
			Sync(() => SelectedItem = RowOf(item));
			PushSelection();
			RaiseSelectionEvents(old);
		}
		public void UnselectAll()
		{
			var old = SelectedItem;
			m_selected.Clear();
			Sync(() => SelectedItem = null);
			PushSelection();
			RaiseSelectionEvents(old);
		}
		public int[] GetSelectedRowHandles() => m_selected.OrderBy(i => m_list?.Items.IndexOf(i) ?? 0).Select(HandleOf).Where(h => h != int.MinValue).ToArray();
		public IList SelectedItems { get => GetValue(SelectedItemsProperty) as IList ?? ShownSelection; set => SetValue(SelectedItemsProperty, value); }
		IList ShownSelection => this is GridControl && m_list != null ? m_list.SelectedItems : m_selected.Select(RowOf).ToList();
		void FillBoundSelection()
		{
			if (!(GetValue(SelectedItemsProperty) is IList bound) || bound.IsReadOnly) return;
			var rows = ShownSelection.Cast<object>().ToList();
			if (bound.Cast<object>().SequenceEqual(rows)) return;
			Sync(() =>
			{
				bound.Clear();
				foreach (var row in rows) bound.Add(row);
			});
		}
		void OnSelectedItemsBound(INotifyCollectionChanged oldList, INotifyCollectionChanged newList)
		{
			if (oldList != null) oldList.CollectionChanged -= BoundSelectionChanged;
			if (newList == null) { FillBoundSelection(); return; }
			newList.CollectionChanged += BoundSelectionChanged;
			BoundSelectionChanged(newList, null);
		}
		// The program changed the bound list: its rows become the selected ones.
		void BoundSelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (m_sync) return;
			m_selected.Clear();
			m_selected.AddRange(((IList)sender).Cast<object>().Select(r => RowItemOf(r, false)).Where(i => i != null));
			PushSelection();
		}
		public IList VisibleItems => Rows;
		/// <summary>
		/// The text is the property value passed through Convert.ToString. Unlike DevExpress, no
		/// display format and no CustomColumnDisplayText handler is applied.
		/// </summary>
		public string GetCellDisplayText(int rowHandle, string fieldName)
		{
			var row = GetRow(rowHandle);
			return Convert.ToString(row?.GetType().GetProperty(fieldName ?? "")?.GetValue(row));
		}
		public string GetCellDisplayText(int rowHandle, ColumnBase column) => GetCellDisplayText(rowHandle, column?.FieldName);
		public void RefreshRow(int rowHandle) { var item = RowItemByHandle(rowHandle); if (item != null) RowsRefresh?.Invoke(item); }
		public void RefreshData() => RowsRefresh?.Invoke(null);
		public void BeginDataUpdate() => DataController.BeginUpdate();
		public void EndDataUpdate() => DataController.EndUpdate();
		void IDataControllerVisualClient.UpdateLayout() => UpdateLayout();

		#region What the view shows

		// Row items and handles: a plain grid shows the data rows themselves, a tree list (override) its visible nodes.
		internal virtual IEnumerable ListRows => DataController.ListSource as IEnumerable;
		internal virtual object RowOf(object rowItem) => rowItem;
		internal virtual object RowItemOf(object row, bool reveal) => row;
		internal virtual int HandleOf(object rowItem) => rowItem == null ? int.MinValue : Rows?.IndexOf(rowItem) ?? int.MinValue;
		internal virtual object RowItemByHandle(int rowHandle) => GetRow(rowHandle);
		internal virtual IEnumerable<ColumnBase> AllColumns => Enumerable.Empty<ColumnBase>();
		internal virtual void OnItemsSourceChanged() => InvalidateRows();
		// The rows of ItemsSource (an IListSource's list) are read (again).
		internal void ReadItemsSource() { DataController.ListSource = ItemsSource is IListSource s ? s.GetList() : ItemsSource; OnItemsSourceChanged(); }
		internal virtual void RaiseSelectedItemChanged(object oldItem, object newItem) { }
		internal virtual void RaiseSelectionChanged() { }
		internal DataViewBase ViewBase => m_view;
		internal object FocusedRowItem => m_focused;
		internal event Action<object> RowsRefresh;

		// Visible columns in VisibleIndex order (columns without one keep their place in Columns).
		internal List<ColumnBase> VisibleColumns => AllColumns.Select((c, i) => new { c, i }).Where(x => x.c.Visible)
			.OrderBy(x => x.c.VisibleIndex >= 0 ? x.c.VisibleIndex : x.i).Select(x => x.c).ToList();

		internal void SetView(DataViewBase oldView, DataViewBase newView)
		{
			if (oldView != null)
			{
				oldView.DataControl = null;
				RemoveVisualChild(oldView);
				RemoveLogicalChild(oldView);
			}
			m_view = newView;
			if (newView != null)
			{
				newView.DataControl = this;
				AddLogicalChild(newView);
				AddVisualChild(newView);
			}
			OnViewChanged(oldView, newView);
			AttachList(newView?.RowList);
			InvalidateMeasure();
		}
		internal virtual void OnViewChanged(DataViewBase oldView, DataViewBase newView) { }

		protected override int VisualChildrenCount => m_view == null ? 0 : 1;
		protected override Visual GetVisualChild(int index) => m_view;
		protected override IEnumerator LogicalChildren => (m_view == null ? new object[0] : new object[] { m_view }).GetEnumerator();
		protected override Size MeasureOverride(Size constraint)
		{
			if (m_view == null) return new Size();
			m_view.Measure(constraint);
			return m_view.DesiredSize;
		}
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			m_view?.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}

		// Called by the view when its template gives it the row list.
		internal void AttachList(ListBox list)
		{
			if (m_list != null) m_list.SelectionChanged -= ListSelectionChanged;
			m_list = list;
			if (list == null) return;
			if (list is RowList rows) rows.PassLeftRight = this is TreeListControl;
			list.SelectionChanged += ListSelectionChanged;
			RebuildRows();
			RebuildColumns();
		}

		internal void InvalidateRows()
		{
			if (m_rowsPending) return;
			m_rowsPending = true;
			Dispatcher.BeginInvoke(new Action(() => { m_rowsPending = false; RebuildRows(); }));
		}
		internal virtual void RebuildRows()
		{
			if (m_list == null) return;
			var rows = ListRows;
			if (!ReferenceEquals(m_list.ItemsSource, rows)) Sync(() => m_list.ItemsSource = rows);
			m_selected.RemoveAll(r => !m_list.Items.Contains(r));
			PushSelection();
			FillBoundSelection();
		}

		// Column changes (of Columns or of a column) rebuild the headers and the cells once.
		internal void ColumnsChanged(object sender, EventArgs e)
		{
			// Reordering Columns puts the visible columns in the new collection order.
			var move = (e as NotifyCollectionChangedEventArgs)?.Action == NotifyCollectionChangedAction.Move;
			foreach (var c in AllColumns) { c.Changed -= ColumnChanged; c.Changed += ColumnChanged; if (move) c.VisibleIndex = -1; }
			ColumnChanged(sender, e);
		}
		void ColumnChanged(object sender, EventArgs e)
		{
			if (m_columnsPending) return;
			m_columnsPending = true;
			Dispatcher.BeginInvoke(new Action(() => { m_columnsPending = false; RebuildColumns(); }));
		}
		void RebuildColumns()
		{
			var columns = VisibleColumns;
			for (int i = 0; i < columns.Count; i++)
				if (columns[i].VisibleIndex != i) columns[i].VisibleIndex = i;
			m_view?.ShowHeaders(columns);
			RowsRefresh?.Invoke(null);
		}

		void Sync(Action a)
		{
			bool was = m_sync;
			m_sync = true;
			try { a(); }
			finally { m_sync = was; }
		}

		// The list shows the selection kept here.
		void PushSelection()
		{
			if (m_list == null) return;
			Sync(() =>
			{
				m_list.SelectedItems.Clear();
				foreach (var item in m_selected.Where(m_list.Items.Contains)) m_list.SelectedItems.Add(item);
			});
		}

		void RaiseSelectionEvents(object oldItem)
		{
			FillBoundSelection();
			if (!Equals(oldItem, SelectedItem)) RaiseSelectedItemChanged(oldItem, SelectedItem);
			RaiseSelectionChanged();
		}

		// Focus moves to a row item: SelectedItem, CurrentItem, FocusedRowHandle and FocusedNode follow it.
		void Focus(object item)
		{
			m_focused = item;
			var row = item == null ? null : RowOf(item);
			Sync(() =>
			{
				SelectedItem = row;
				CurrentItem = row;
				if (m_view != null) m_view.SetFocused(HandleOf(item), item as TreeListNode);
			});
			if (item != null) m_list?.ScrollIntoView(item);
		}

		// The user changed the list's selection.
		void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_sync || e.OriginalSource != m_list) return;
			var focused = e.AddedItems.Count > 0 ? e.AddedItems[e.AddedItems.Count - 1] : m_list.SelectedItem;
			if (focused != m_focused && m_view != null && !m_view.AllowFocusChange(HandleOf(m_focused), HandleOf(focused)))
			{
				PushSelection();
				return;
			}
			var old = SelectedItem;
			m_selected.Clear();
			m_selected.AddRange(m_list.SelectedItems.Cast<object>());
			Focus(focused);
			RaiseSelectionEvents(old);
		}

		// SelectedItem or CurrentItem set by a binding or the program: that row becomes the only selected and the focused one.
		void OnRowSet(object oldRow, object newRow)
		{
			if (m_sync) return;
			FocusRowItem(newRow == null ? null : RowItemOf(newRow, true), oldRow, true);
		}

		// FocusedRowHandle or FocusedNode set: the row is focused and, unless it is already among the selected rows, becomes the only one selected.
		internal void FocusRowItem(object item, object oldRow, bool select)
		{
			if (m_sync) return;
			if (oldRow == null) oldRow = SelectedItem;
			if (select || item != null && !m_selected.Contains(item))
			{
				m_selected.Clear();
				if (item != null) m_selected.Add(item);
			}
			Focus(item);
			PushSelection();
			RaiseSelectionEvents(oldRow);
		}

		// A cell's value: the row's FieldName property, else (tree list) the view's unbound data; an edited value goes to a writable FieldName property, else to the unbound data.
		internal bool IsBound(object row, ColumnBase column) =>
			column.UnboundType == UnboundColumnType.Bound && !string.IsNullOrEmpty(column.FieldName) && row?.GetType().GetProperty(column.FieldName) != null;
		internal object GetCellValue(object item, ColumnBase column)
		{
			var row = RowOf(item);
			if (IsBound(row, column)) return row.GetType().GetProperty(column.FieldName).GetValue(row);
			return (m_view as TreeListView)?.UnboundData(item as TreeListNode, column, null, true);
		}
		internal void SetCellValue(object item, ColumnBase column, object value)
		{
			var row = RowOf(item);
			var p = IsBound(row, column) ? row.GetType().GetProperty(column.FieldName) : null;
			if (p != null && p.CanWrite) p.SetValue(row, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
			else (m_view as TreeListView)?.UnboundData(item as TreeListNode, column, value, false);
		}
		// Row items ordered by a column (grid and tree list): the control's CustomColumnSort first (raise gets both items and their cell values, gives the result if handled; a
		// handled result is given as for ascending and reversed for a descending column), else the fallback.
		internal void SortRows<T>(List<T> rows, ColumnBase column, Func<T, T, object, object, int?> raise, Comparison<T> fallback)
		{
			try { rows.Sort((a, b) => (column == null ? null : raise(a, b, GetCellValue(a, column), GetCellValue(b, column))) ?? fallback(a, b)); }
			catch (InvalidOperationException) { }
		}
		internal RowData RowDataOf(object item)
		{
			var data = item is TreeListNode ? new TreeListRowData(null) : new RowData(null);
			data.View = m_view;
			data.Row = RowOf(item);
			data.RowHandle = new RowHandle(HandleOf(item));
			return data;
		}

		// The cell shown for a row item and column (scrolled into view first).
		internal CellPresenter FindCell(object item, ColumnBase column)
		{
			if (m_list == null) return null;
			m_list.ScrollIntoView(item);
			m_list.UpdateLayout();
			var row = FindChild<RowPresenter>(m_list.ItemContainerGenerator.ContainerFromItem(item) as DependencyObject);
			row?.BuildNow(this);
			return row?.Children.OfType<CellPresenter>().FirstOrDefault(c => c.Column == column);
		}
		internal void FocusList() => (m_list?.ItemContainerGenerator.ContainerFromItem(m_focused) as UIElement ?? m_list)?.Focus();
		// Keyboard focus given to the grid or its view goes on to the rows.
		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this || e.NewFocus == m_view) FocusList();
		}
		static T FindChild<T>(DependencyObject d) where T : DependencyObject
		{
			if (d == null || d is T) return d as T;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
				if (FindChild<T>(VisualTreeHelper.GetChild(d, i)) is T t) return t;
			return null;
		}

		#endregion
	}

	public class GridControl : DataControlBase
	{
		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(nameof(View), typeof(DataViewBase), typeof(GridControl),
			new PropertyMetadata(null, (d, e) => ((DataControlBase)d).SetView(e.OldValue as DataViewBase, e.NewValue as DataViewBase)));
		public static readonly DependencyProperty ColumnsSourceProperty = DependencyProperty.Register(nameof(ColumnsSource), typeof(IEnumerable), typeof(GridControl),
			new PropertyMetadata(null, (d, e) => ((GridControl)d).OnColumnsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));
		public static readonly DependencyProperty ColumnGeneratorTemplateProperty = DependencyProperty.Register(nameof(ColumnGeneratorTemplate), typeof(DataTemplate), typeof(GridControl));
		public static readonly DependencyProperty ColumnGeneratorTemplateSelectorProperty = DependencyProperty.Register(nameof(ColumnGeneratorTemplateSelector), typeof(DataTemplateSelector), typeof(GridControl));
		public DataViewBase View { get => (DataViewBase)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
		public IEnumerable ColumnsSource { get => (IEnumerable)GetValue(ColumnsSourceProperty); set => SetValue(ColumnsSourceProperty, value); }
		public DataTemplate ColumnGeneratorTemplate { get => (DataTemplate)GetValue(ColumnGeneratorTemplateProperty); set => SetValue(ColumnGeneratorTemplateProperty, value); }
		public DataTemplateSelector ColumnGeneratorTemplateSelector { get => (DataTemplateSelector)GetValue(ColumnGeneratorTemplateSelectorProperty); set => SetValue(ColumnGeneratorTemplateSelectorProperty, value); }
		public GridColumnCollection Columns { get; } = new GridColumnCollection();
		public GridControl()
		{
			Columns.CollectionChanged += ColumnsChanged;
			View = new TableView();
		}
		internal override IEnumerable<ColumnBase> AllColumns => Columns;
		internal override void RaiseSelectedItemChanged(object oldItem, object newItem) => SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(this) { OldItem = oldItem, NewItem = newItem });

		// The rows CustomRowFilter leaves visible are shown in the order of the sorted column (the first by SortIndex with a SortOrder), CustomColumnSort
		// first, else by cell value; handles stay the rows' list indexes. Added or removed rows are filtered and sorted in again.
		INotifyCollectionChanged m_source;
		internal override void OnItemsSourceChanged()
		{
			if (m_source != null) m_source.CollectionChanged -= SourceChanged;
			m_source = DataController.ListSource as INotifyCollectionChanged;
			if (m_source != null) m_source.CollectionChanged += SourceChanged;
			base.OnItemsSourceChanged();
		}
		void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) => InvalidateRows();
		internal override IEnumerable ListRows
		{
			get
			{
				var column = Columns.Where(c => c.SortOrder != ColumnSortOrder.None).OrderBy(c => c.SortIndex).FirstOrDefault();
				if (column == null && CustomRowFilter == null || !(DataController.ListSource is IList source)) return base.ListRows;
				var rows = source.Cast<object>().Where((row, i) => RowVisible(i)).ToList();
				if (column == null) return rows;
				int sign = column.SortOrder == ColumnSortOrder.Descending ? -1 : 1;
				SortRows(rows, column, (a, b, v1, v2) =>
				{
					var e = new CustomColumnSortEventArgs { Column = column, Value1 = v1, Value2 = v2, ListSourceRowIndex1 = source.IndexOf(a), ListSourceRowIndex2 = source.IndexOf(b), SortOrder = column.SortOrder };
					CustomColumnSort?.Invoke(this, e);
					return e.Handled ? e.Result * sign : (int?)null;
				}, (a, b) => Comparer.Default.Compare(GetCellValue(a, column), GetCellValue(b, column)) * sign);
				return rows;
			}
		}

		// A row is hidden where a CustomRowFilter handler handles it and sets Visible false.
		bool RowVisible(int listSourceRowIndex)
		{
			var e = new RowFilterEventArgs { ListSourceRowIndex = listSourceRowIndex, Visible = true };
			CustomRowFilter?.Invoke(this, e);
			return !e.Handled || e.Visible;
		}

		// Builds one column per ColumnsSource item from the generator template; the item becomes the column's DataContext.
		void OnColumnsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
		{
			if (oldSource is System.Collections.Specialized.INotifyCollectionChanged o) o.CollectionChanged -= ColumnsSourceCollectionChanged;
			if (newSource is System.Collections.Specialized.INotifyCollectionChanged n) n.CollectionChanged += ColumnsSourceCollectionChanged;
			ColumnsSourceCollectionChanged(null, null);
		}
		void ColumnsSourceCollectionChanged(object sender, EventArgs e)
		{
			Columns.Clear();
			foreach (var item in ColumnsSource ?? new object[0])
			{
				var content = (ColumnGeneratorTemplateSelector?.SelectTemplate(item, this) ?? ColumnGeneratorTemplate)?.LoadContent();
				if (content is ContentControl cc) { content = cc.Content as DependencyObject; cc.Content = null; }
				if (content is GridColumn column) { column.DataContext = item; Columns.Add(column); }
			}
		}

		public event CustomColumnSortEventHandler CustomColumnSort;
		/// <summary>
		/// Never raised in this stub. DevExpress raises it so a handler can change the text a cell
		/// shows.
		/// </summary>
		public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;
		public event RowFilterEventHandler CustomRowFilter;
		/// <summary>
		/// Never raised, because no filter can change in this stub.
		/// </summary>
		public event RoutedEventHandler FilterChanged;
		public event SelectedItemChangedEventHandler SelectedItemChanged;
	}

	public class TreeListControl : DataControlBase
	{
		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(nameof(View), typeof(TreeListView), typeof(TreeListControl),
			new PropertyMetadata(null, (d, e) => ((DataControlBase)d).SetView(e.OldValue as DataViewBase, e.NewValue as DataViewBase)));
		public TreeListView View { get => (TreeListView)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
		public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
		public event SelectedItemChangedEventHandler SelectedItemChanged;
		public event TreeListSelectionChangedEventHandler SelectionChanged;
		public void SelectItem(TreeListNode node) { if (node != null) SelectItem(node.RowHandle); }
		public TreeListNode[] GetSelectedNodes() => View?.GetSelectedNodes() ?? new TreeListNode[0];
		TreeListNode[] VisibleNodes => View == null ? new TreeListNode[0] : SortedVisible(View.Nodes, null).ToArray();
		public override int VisibleRowCount => VisibleNodes.Length;
		public override int GetRowHandleByVisibleIndex(int visibleIndex) => visibleIndex >= 0 && visibleIndex < VisibleNodes.Length ? VisibleNodes[visibleIndex].RowHandle : int.MinValue;
		public override object GetRow(int rowHandle) => (RowItemByHandle(rowHandle) as TreeListNode)?.Content;
		public TreeListControl()
		{
			SortInfo.CollectionChanged += (s, e) => { View?.DataProviderBase.Synchronize(SortInfo, 0, FilterCriteria, true); InvalidateRows(); };
			Columns.CollectionChanged += ColumnsChanged;
			View = new TreeListView();
			// Added once loaded, so the views' own KeyDown handlers come first.
			Loaded += (s, e) => { RemoveHandler(KeyDownEvent, (KeyEventHandler)ExpandKeys); AddHandler(KeyDownEvent, (KeyEventHandler)ExpandKeys); };
		}

		// Right expands the focused node, Left collapses it.
		void ExpandKeys(object sender, KeyEventArgs e)
		{
			if (e.Handled || e.Key != Key.Left && e.Key != Key.Right || !(FocusedRowItem is TreeListNode node)) return;
			e.Handled = true;
			if (e.Key == Key.Right && !node.IsExpanded) View?.ExpandNode(node.RowHandle);
			if (e.Key == Key.Left) node.IsExpanded = false;
		}

		// The rows are the visible nodes: the view's Nodes as the program fills them, or nodes built from ItemsSource (children from the view's ChildNodesPath).
		ObservableCollection<object> m_visible = new ObservableCollection<object>();
		INotifyCollectionChanged m_source;
		internal override IEnumerable ListRows => m_visible;
		internal override object RowOf(object rowItem) => (rowItem as TreeListNode)?.Content;
		internal override int HandleOf(object rowItem) => (rowItem as TreeListNode)?.RowHandle ?? int.MinValue;
		// Handles are the nodes' own; 0 (which no node has) is the first visible row, as callers of the original expect.
		internal override object RowItemByHandle(int rowHandle) => rowHandle == 0 ? VisibleNodes.FirstOrDefault() : View?.GetNodeByRowHandle(rowHandle);
		internal override IEnumerable<ColumnBase> AllColumns => Columns;
		internal override void RaiseSelectedItemChanged(object oldItem, object newItem) => SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(this) { OldItem = oldItem, NewItem = newItem });
		internal override void RaiseSelectionChanged() => SelectionChanged?.Invoke(this, new TreeListSelectionChangedEventArgs());
		internal override object RowItemOf(object row, bool reveal)
		{
			var node = View?.GetNodeByContent(row);
			if (node != null && reveal)
				for (var p = node.ParentNode; p != null; p = p.ParentNode)
					if (!p.IsExpanded) View.ExpandNode(p.RowHandle);
			return node;
		}

		internal override void OnViewChanged(DataViewBase oldView, DataViewBase newView)
		{
			if (oldView is TreeListView o) o.Nodes.CollectionChanged -= NodesChanged;
			if (newView is TreeListView n) n.Nodes.CollectionChanged += NodesChanged;
			OnItemsSourceChanged();
		}
		internal override void OnItemsSourceChanged()
		{
			if (m_source != null) m_source.CollectionChanged -= SourceChanged;
			m_source = ItemsSource as INotifyCollectionChanged;
			if (m_source != null) m_source.CollectionChanged += SourceChanged;
			if (ItemsSource != null && View != null) FillNodes(View.Nodes, ItemsSource as IEnumerable);
			InvalidateRows();
		}
		void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) => OnUiThread(() => { if (View != null) FillNodes(View.Nodes, ItemsSource as IEnumerable); });
		void OnUiThread(Action a) { if (Dispatcher.CheckAccess()) a(); else Dispatcher.BeginInvoke(a); }

		// Nodes of rows already shown are kept (with their children, expanded state and selection).
		void FillNodes(TreeListNodeCollection nodes, IEnumerable items)
		{
			var shown = nodes.Where(n => n.Content != null).GroupBy(n => n.Content).ToDictionary(g => g.Key, g => g.First());
			nodes.Clear();
			foreach (var item in items ?? new object[0])
			{
				if (item != null && shown.TryGetValue(item, out var kept)) { nodes.Add(kept); continue; }
				var node = new TreeListNode(item);
				nodes.Add(node);
				var path = View?.ChildNodesPath;
				var children = string.IsNullOrEmpty(path) ? null : item?.GetType().GetProperty(path)?.GetValue(item) as IEnumerable;
				FillNodes(node.Nodes, children);
				if (children is INotifyCollectionChanged c) c.CollectionChanged += (s, e) => OnUiThread(() => FillNodes(node.Nodes, children));
				var expand = string.IsNullOrEmpty(View?.ExpandStateFieldName) ? null : item?.GetType().GetProperty(View.ExpandStateFieldName);
				if (expand?.PropertyType != typeof(bool)) continue;
				node.IsExpanded = (bool)expand.GetValue(item);
				if (item is INotifyPropertyChanged npc)
					npc.PropertyChanged += (s, e) => { if (e.PropertyName == expand.Name) OnUiThread(() => node.IsExpanded = (bool)expand.GetValue(item)); };
				node.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(TreeListNode.IsExpanded) && expand.CanWrite) expand.SetValue(item, node.IsExpanded); };
			}
		}

		// New nodes are followed at once (a check state set right after adding raises NodeCheckStateChanged).
		void NodesChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			foreach (var n in TreeListNode.All(e.NewItems?.OfType<TreeListNode>() ?? Enumerable.Empty<TreeListNode>())) Follow(n);
			InvalidateRows();
		}
		void Follow(TreeListNode n)
		{
			n.PropertyChanged -= NodeChanged; n.PropertyChanged += NodeChanged;
			n.Nodes.CollectionChanged -= NodesChanged; n.Nodes.CollectionChanged += NodesChanged;
		}
		void NodeChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(TreeListNode.IsExpanded)) InvalidateRows();
			if (e.PropertyName == nameof(TreeListNode.IsChecked)) View?.RaiseNodeCheckStateChanged((TreeListNode)sender);
		}

		// Visible nodes, siblings sorted as SortInfo asks (CustomColumnSort first, then the data controller's comparer).
		IEnumerable<TreeListNode> SortedVisible(IEnumerable<TreeListNode> nodes, TreeListNode parent)
		{
			var list = nodes.ToList();
			var controller = View?.DataProviderBase.DataController;
			var sort = controller?.SortInfo.FirstOrDefault();
			if (sort != null && list.Count > 1 && controller.DoSortNodes(parent))
			{
				var column = Columns.FirstOrDefault(c => c.FieldName == sort.ColumnInfo.Name);
				SortRows(list, column, (a, b, v1, v2) =>
				{
					var e = new TreeListCustomColumnSortEventArgs { Column = column, Node1 = a, Node2 = b, Value1 = v1, Value2 = v2, SortOrder = sort.SortOrder };
					View.RaiseCustomColumnSort(e);
					return e.Handled ? (sort.SortOrder == ColumnSortOrder.Descending ? -e.Result : e.Result) : (int?)null;
				}, controller.NodesComparer.Compare);
			}
			foreach (var n in list)
			{
				yield return n;
				if (n.IsExpanded)
					foreach (var c in SortedVisible(n.Nodes, n)) yield return c;
			}
		}

		internal override void RebuildRows()
		{
			if (View != null)
				foreach (var n in TreeListNode.All(View.Nodes)) Follow(n);
			var now = VisibleNodes;
			if (m_visible.Count == 0) m_visible = new ObservableCollection<object>(now);
			else
			{
				var keep = new HashSet<object>(now);
				for (int i = m_visible.Count - 1; i >= 0; i--) if (!keep.Contains(m_visible[i])) m_visible.RemoveAt(i);
				var had = new HashSet<object>(m_visible);
				for (int i = 0; i < now.Length; i++)
				{
					if (i < m_visible.Count && ReferenceEquals(m_visible[i], now[i])) continue;
					if (had.Contains(now[i])) m_visible.Move(m_visible.IndexOf(now[i]), i);
					else m_visible.Insert(i, now[i]);
				}
			}
			base.RebuildRows();
		}
	}

	public abstract class DataViewBase : Control
	{
		public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty IsColumnMenuEnabledProperty = DependencyProperty.Register(nameof(IsColumnMenuEnabled), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty AllowMoveColumnToDropAreaProperty = DependencyProperty.Register(nameof(AllowMoveColumnToDropArea), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty FocusedRowHandleProperty = DependencyProperty.Register(nameof(FocusedRowHandle), typeof(int), typeof(DataViewBase),
			new FrameworkPropertyMetadata(int.MinValue, (d, e) => { var c = ((DataViewBase)d).DataControl; c?.FocusRowItem(c.RowItemByHandle((int)e.NewValue), null, false); }));

		public bool AllowEditing { get => (bool)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
		/// <summary>
		/// IsColumnMenuEnabled and AllowMoveColumnToDropArea are only stored, so a right click on a
		/// header still raises ShowGridMenu (OnMouseRightButtonUp). In DevExpress,
		/// IsColumnMenuEnabled set to false turns the column menu off.
		/// </summary>
		public bool IsColumnMenuEnabled { get => (bool)GetValue(IsColumnMenuEnabledProperty); set => SetValue(IsColumnMenuEnabledProperty, value); }
		public bool AllowMoveColumnToDropArea { get => (bool)GetValue(AllowMoveColumnToDropAreaProperty); set => SetValue(AllowMoveColumnToDropAreaProperty, value); }
		public int FocusedRowHandle { get => (int)GetValue(FocusedRowHandleProperty); set => SetValue(FocusedRowHandleProperty, value); }

		DataControlBase m_dataControl;
		public DataControlBase DataControl { get => m_dataControl; internal set => m_dataControl = value; }
		public FrameworkElement ActiveEditor { get; protected set; }
		public bool IsEditing => ActiveEditor != null;
		/// <summary>
		/// Stored only; no wait indicator is ever shown.
		/// </summary>
		public WaitIndicatorType WaitIndicatorType { get; set; }
		public DataControlPopupMenu DataControlMenu { get; } = new DataControlPopupMenu();

		public event GridMenuEventHandler ShowGridMenu;

		// The template shows GridPresenter: column headers over a ListBox of rows.
		GridPresenter m_presenter;
		protected DataViewBase()
		{
			Template = new ControlTemplate(typeof(DataViewBase)) { VisualTree = new FrameworkElementFactory(typeof(GridPresenter), "PART_Grid") };
		}
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			m_presenter = GetTemplateChild("PART_Grid") as GridPresenter;
			DataControl?.AttachList(RowList);
		}
		internal ListBox RowList => m_presenter?.List;
		internal void ShowHeaders(IList<ColumnBase> columns)
		{
			if (m_presenter == null) return;
			m_presenter.Header.Children.Clear();
			foreach (var c in columns)
				m_presenter.Header.Children.Add(new HeaderPresenter(c));
			(this as TreeListView)?.SetVisibleColumns(columns);
		}
		internal void SetFocused(int rowHandle, TreeListNode node)
		{
			FocusedRowHandle = rowHandle;
			if (this is TreeListView t) t.FocusedNode = node;
		}
		internal virtual bool AllowFocusChange(int oldRowHandle, int newRowHandle) => true;

		// Where a point or element lies: row, cell (column), expand button, or the empty data area.
		internal void FillHitInfo(GridViewHitInfoBase info, DependencyObject d)
		{
			for (; d != null && d != this; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
			{
				if (d is ExpandButton && info is TreeList.TreeListViewHitInfo t) t.InNodeExpandButton = true;
				if (d is CellPresenter cell && info.Column == null) { info.Column = cell.Column; info.InRowCell = true; }
				if (d is HeaderPresenter header) info.Column = header.Column;
				if (d is RowPresenter row && !info.InRow) { info.InRow = true; info.RowHandle = DataControl?.HandleOf(row.DataContext) ?? int.MinValue; }
				if (d is ScrollBar) break;
				if (d is ListBox) { info.IsDataArea = !info.InRow; break; }
			}
		}
		internal T HitInfo<T>(Point p) where T : GridViewHitInfoBase, new() => HitInfo<T>(InputHitTest(p) as DependencyObject);
		internal T HitInfo<T>(DependencyObject d) where T : GridViewHitInfoBase, new()
		{
			var info = new T();
			FillHitInfo(info, d);
			return info;
		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			var hit = HitInfo<GridViewHitInfoBase>(e.OriginalSource as DependencyObject);
			if (hit.InRowCell && DataControl != null) DataControl.CurrentColumn = hit.Column;
		}

		// Right click on a row or a column header: ShowGridMenu gets the hit and the menu to fill, then the menu shows what was put in.
		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonUp(e);
			var hit = HitInfo<GridViewHitInfoBase>(e.OriginalSource as DependencyObject);
			if (e.Handled || !hit.InRow && hit.Column == null) return;
			e.Handled = true;
			var args = new GridMenuEventArgs { RoutedEvent = e.RoutedEvent, Source = this, MenuType = hit.InRow ? GridMenuType.RowCell : GridMenuType.Column };
			args.MenuInfo.Column = hit.Column;
			args.MenuInfo.Menu = DataControlMenu;
			if (hit.InRow) args.MenuInfo.Row = DataControl?.RowDataOf(DataControl.RowItemByHandle(hit.RowHandle));
			// The menu starts empty, so handlers see none of the default items DevExpress puts in
			// a column menu (the names in DefaultColumnMenuItemNames). A RemoveAction naming one
			// of them finds nothing, and only items inserted through InsertBarItemAction appear.
			DataControlMenu.Items.Clear();
			ShowGridMenu?.Invoke(this, args);
			if (args.Handled) return;
			foreach (var action in args.Customizations)
			{
				if (action is Bars.InsertBarItemAction insert && insert.Item != null)
					DataControlMenu.Items.Insert(insert.ItemIndex < 0 || insert.ItemIndex > DataControlMenu.Items.Count ? DataControlMenu.Items.Count : insert.ItemIndex, insert.Item);
				var name = (action as Bars.RemoveAction)?.ElementName ?? (action as Bars.RemoveBarItemAndLinkAction)?.ItemName;
				foreach (var item in DataControlMenu.Items.OfType<Bars.BarItem>().Where(i => name != null && (i.Name == name || Equals(i.Content, name))).ToList())
					DataControlMenu.Items.Remove(item);
			}
			DataControlMenu.ShowPopup(this);
		}

		// In-place editor: a TextEdit over the focused row's current cell, where the column (or the view) allows editing.
		public void ShowEditor(bool selectAll = false)
		{
			var control = DataControl;
			if (control == null || IsEditing) return;
			var item = control.FocusedRowItem ?? control.RowItemOf(control.CurrentItem, true);
			var column = control.CurrentColumn ?? control.VisibleColumns.FirstOrDefault();
			if (item == null || column == null || !(column.AllowEditing == DefaultBoolean.True || AllowEditing && column.AllowEditing != DefaultBoolean.False)) return;
			control.FindCell(item, column)?.BeginEdit();
		}
		// F2 opens the in-place editor on the focused row's current cell (the last one clicked).
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled || e.Key != Key.F2 || IsEditing) return;
			ShowEditor();
			e.Handled = IsEditing;
		}
		internal void SetActiveEditor(FrameworkElement editor)
		{
			ActiveEditor = editor;
			if (editor == null) RaiseHiddenEditor();
		}
		internal virtual void RaiseHiddenEditor() { }

		public Task RefreshDataSourceAsync() { DataControl?.ReadItemsSource(); return Task.CompletedTask; }
		protected virtual void UpdateRows() => DataControl?.InvalidateRows();
		protected virtual DataViewBehavior CreateViewBehavior() => null;
		protected virtual SelectionStrategyBase CreateSelectionStrategy() => null;
		protected virtual void UpdateAfterIncrementalSearch() { }
	}

	public class TableView : DataViewBase
	{
		public TableViewHitInfo CalcHitInfo(DependencyObject d) => HitInfo<TableViewHitInfo>(d);
		public TableViewHitInfo CalcHitInfo(Point p) => HitInfo<TableViewHitInfo>(p);
		/// <summary>
		/// CustomCellAppearance and ShowFilterPopup are never raised in this stub. DevExpress
		/// raises them when a cell's appearance is computed and when a column's filter popup opens.
		/// </summary>
		public event CustomCellAppearanceEventHandler CustomCellAppearance;
		public event FilterPopupEventHandler ShowFilterPopup;
		public event RowDoubleClickEventHandler RowDoubleClick;

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			var hit = CalcHitInfo(e.OriginalSource as DependencyObject);
			if (e.ChangedButton == MouseButton.Left && hit.InRow) RowDoubleClick?.Invoke(this, new RowDoubleClickEventArgs { RowHandle = hit.RowHandle, RoutedEvent = e.RoutedEvent });
		}

		// With AllowDragDrop a row dragged with the left button is moved in the bound ObservableCollection to the row it is dropped on.
		public static readonly DependencyProperty AllowDragDropProperty = DependencyProperty.Register(nameof(AllowDragDrop), typeof(bool), typeof(TableView),
			new FrameworkPropertyMetadata(false, (d, e) => ((TableView)d).AllowDrop = (bool)e.NewValue));
		public bool AllowDragDrop { get => (bool)GetValue(AllowDragDropProperty); set => SetValue(AllowDragDropProperty, value); }
		Point m_dragStart;
		int m_dragHandle = int.MinValue;
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonDown(e);
			var hit = CalcHitInfo(e.OriginalSource as DependencyObject);
			m_dragHandle = AllowDragDrop && hit.InRow && !IsEditing ? hit.RowHandle : int.MinValue;
			m_dragStart = e.GetPosition(this);
		}
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			var moved = e.GetPosition(this) - m_dragStart;
			if (m_dragHandle == int.MinValue || e.LeftButton != MouseButtonState.Pressed
				|| Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
			try { DragDrop.DoDragDrop(this, new DataObject(typeof(TableView), this), DragDropEffects.Move); }
			finally { m_dragHandle = int.MinValue; }
		}
		protected override void OnDragOver(DragEventArgs e)
		{
			base.OnDragOver(e);
			if (e.Data.GetData(typeof(TableView)) != this) return;
			e.Effects = CalcHitInfo(e.OriginalSource as DependencyObject).InRow ? DragDropEffects.Move : DragDropEffects.None;
			e.Handled = true;
		}
		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);
			var hit = CalcHitInfo(e.OriginalSource as DependencyObject);
			var list = DataControl?.DataController.ListSource;
			if (e.Data.GetData(typeof(TableView)) != this || !hit.InRow || hit.RowHandle == m_dragHandle || list == null) return;
			list.GetType().GetMethod("Move", new[] { typeof(int), typeof(int) })?.Invoke(list, new object[] { m_dragHandle, hit.RowHandle });
			e.Handled = true;
		}
	}

	public class TreeListView : DataViewBase
	{
		/// <summary>
		/// These view options are registered without property wrappers and only stored. Rows show
		/// no indicator column, grid lines or node images, whatever the values, unlike a DevExpress
		/// tree list view.
		/// </summary>
		public static readonly DependencyProperty ShowIndicatorProperty = DependencyProperty.Register("ShowIndicator", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty ShowHorizontalLinesProperty = DependencyProperty.Register("ShowHorizontalLines", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty ShowVerticalLinesProperty = DependencyProperty.Register("ShowVerticalLines", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty AllowTreeIndentScrollingProperty = DependencyProperty.Register("AllowTreeIndentScrolling", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty ShowNodeImagesProperty = DependencyProperty.Register("ShowNodeImages", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty VerticalScrollbarVisibilityProperty = DependencyProperty.Register("VerticalScrollbarVisibility", typeof(ScrollBarVisibility), typeof(TreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));
		public static readonly DependencyProperty HorizontalScrollbarVisibilityProperty = DependencyProperty.Register("HorizontalScrollbarVisibility", typeof(ScrollBarVisibility), typeof(TreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));
		public static readonly DependencyProperty FocusedNodeProperty = DependencyProperty.Register(nameof(FocusedNode), typeof(TreeListNode), typeof(TreeListView),
			new PropertyMetadata(null, (d, e) => ((DataViewBase)d).DataControl?.FocusRowItem(e.NewValue, null, false)));
		public static readonly DependencyProperty ChildNodesPathProperty = DependencyProperty.Register(nameof(ChildNodesPath), typeof(string), typeof(TreeListView));
		public static readonly DependencyProperty ExpandStateFieldNameProperty = DependencyProperty.Register(nameof(ExpandStateFieldName), typeof(string), typeof(TreeListView));
		public static readonly DependencyProperty ShowCheckboxesProperty = DependencyProperty.Register(nameof(ShowCheckboxes), typeof(bool), typeof(TreeListView),
			new PropertyMetadata(false, (d, e) => ((TreeListView)d).DataControl?.RefreshData()));

		TreeListDataProvider m_dataProvider;
		TreeListViewBehavior m_behavior;

		public TreeListView() { Nodes = new TreeListNodeCollection(null); }

		public TreeListNodeCollection Nodes { get; }
		public TreeListNode FocusedNode { get => (TreeListNode)GetValue(FocusedNodeProperty); set => SetValue(FocusedNodeProperty, value); }
		// With ItemsSource: the row property holding a row's children, and the bool row property its expanded state follows.
		public string ChildNodesPath { get => (string)GetValue(ChildNodesPathProperty); set => SetValue(ChildNodesPathProperty, value); }
		public string ExpandStateFieldName { get => (string)GetValue(ExpandStateFieldNameProperty); set => SetValue(ExpandStateFieldNameProperty, value); }
		// A check box before each node's first cell; a check state change raises NodeCheckStateChanged.
		public bool ShowCheckboxes { get => (bool)GetValue(ShowCheckboxesProperty); set => SetValue(ShowCheckboxesProperty, value); }
		public double RowIndent { get; set; } = 16;
		/// <summary>
		/// EditorSetInactiveAfterClick and ShowSelectionRectangle are only stored and change
		/// nothing in this stub.
		/// </summary>
		public bool EditorSetInactiveAfterClick { get; set; }
		public bool ShowSelectionRectangle { get; set; }
		readonly FrameworkElement m_noRows = new ContentPresenter();
		public FrameworkElement ScrollContentPresenter => RowList ?? m_noRows;
		protected internal TreeListDataProvider DataProviderBase => m_dataProvider ??= CreateDataProvider();
		protected TreeListViewBehavior TreeListViewBehavior => m_behavior ??= CreateViewBehavior() as TreeListViewBehavior;

		public event TreeListNodeAllowEventHandler NodeExpanding;
		public event TreeListNodeEventHandler NodeExpanded;
		public event TreeListNodeEventHandler NodeCheckStateChanged;
		public event TreeListCustomColumnSortEventHandler CustomColumnSort;
		public event TreeListUnboundColumnDataEventHandler CustomUnboundColumnData;
		public event CanceledEventHandler FocusedRowChanging;
		public event TreeListEditorEventHandler HiddenEditor;

		protected virtual TreeListDataProvider CreateDataProvider() => new TreeListDataProvider(this);
		public TreeListViewHitInfo CalcHitInfo(Point p) => HitInfo<TreeListViewHitInfo>(p);
		public TreeListViewHitInfo CalcHitInfo(DependencyObject d) => HitInfo<TreeListViewHitInfo>(d);
		public void ChangeVerticalScrollOffsetBy(double delta)
		{
			var scroll = RowList == null || VisualTreeHelper.GetChildrenCount(RowList) == 0 ? null : (VisualTreeHelper.GetChild(RowList, 0) as Border)?.Child as ScrollViewer;
			scroll?.ScrollToVerticalOffset(scroll.VerticalOffset + delta);
		}
		public TreeListNode GetNodeByRowHandle(int rowHandle) => TreeListNode.All(Nodes).FirstOrDefault(n => n.RowHandle == rowHandle);
		public TreeListNode GetNodeByContent(object content) => TreeListNode.All(Nodes).FirstOrDefault(n => Equals(n.Content, content));
		public TreeListNode[] GetSelectedNodes() => DataControl == null ? new TreeListNode[0] : DataControl.GetSelectedRowHandles().Select(GetNodeByRowHandle).Where(n => n != null).ToArray();
		public bool ExpandNode(int rowHandle)
		{
			var n = GetNodeByRowHandle(rowHandle);
			if (n == null) return false;
			var e = new TreeListNodeAllowEventArgs(n);
			NodeExpanding?.Invoke(this, e);
			if (!e.Allow) return false;
			n.IsExpanded = true;
			NodeExpanded?.Invoke(this, new TreeListNodeEventArgs(n));
			return true;
		}

		internal override bool AllowFocusChange(int oldRowHandle, int newRowHandle)
		{
			var e = new CanceledEventArgs { OldRowHandle = oldRowHandle, NewRowHandle = newRowHandle };
			FocusedRowChanging?.Invoke(this, e);
			return !e.Cancel;
		}
		internal override void RaiseHiddenEditor() => HiddenEditor?.Invoke(this, new TreeListEditorEventArgs());
		internal void RaiseCustomColumnSort(TreeListCustomColumnSortEventArgs e) => CustomColumnSort?.Invoke(this, e);
		internal void RaiseNodeCheckStateChanged(TreeListNode node) => NodeCheckStateChanged?.Invoke(this, new TreeListNodeEventArgs(node));
		internal object UnboundData(TreeListNode node, ColumnBase column, object value, bool get)
		{
			var e = new TreeListUnboundColumnDataEventArgs { Column = column, Node = node, IsGetData = get, Value = value };
			CustomUnboundColumnData?.Invoke(this, e);
			return e.Value;
		}
		internal void SetVisibleColumns(IEnumerable<ColumnBase> columns)
		{
			var info = TreeListViewBehavior?.ViewInfo;
			if (info == null) return;
			info.VisibleColumns.Clear();
			info.VisibleColumns.AddRange(columns);
		}
	}

	public class TreeListNode : TreeList.TreeListNodeBase, INotifyPropertyChanged
	{
		static int s_nextHandle;
		TreeListNodeCollection m_nodes;
		bool m_expanded;
		DefaultBoolean m_expandButton = DefaultBoolean.Default;
		bool? m_checked;
		bool m_checkEnabled = true;

		public TreeListNode() { RowHandle = System.Threading.Interlocked.Increment(ref s_nextHandle); }
		public TreeListNode(object content) : this() { Content = content; }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public int RowHandle { get; }
		public TreeListNode ParentNode { get; internal set; }
		public bool IsExpanded { get => m_expanded; set { if (m_expanded == value) return; m_expanded = value; RaisePropertyChanged(nameof(IsExpanded)); } }
		public DefaultBoolean IsExpandButtonVisible { get => m_expandButton; set { if (m_expandButton == value) return; m_expandButton = value; RaisePropertyChanged(nameof(IsExpandButtonVisible)); } }
		public bool? IsChecked { get => m_checked; set { if (m_checked == value) return; m_checked = value; RaisePropertyChanged(nameof(IsChecked)); } }
		public bool IsCheckBoxEnabled { get => m_checkEnabled; set { if (m_checkEnabled == value) return; m_checkEnabled = value; RaisePropertyChanged(nameof(IsCheckBoxEnabled)); } }
		public TreeListNodeCollection Nodes => m_nodes ??= CreateNodeCollection() as TreeListNodeCollection ?? new TreeListNodeCollection(this);

		protected virtual global::DevExpress.Data.TreeList.ITreeListNodeCollection CreateNodeCollection() => new TreeListNodeCollection(this);
		public void ExpandAll() { IsExpanded = true; foreach (var n in Nodes) n.ExpandAll(); }
		public void CollapseAll() { IsExpanded = false; foreach (var n in Nodes) n.CollapseAll(); }

		internal static IEnumerable<TreeListNode> All(IEnumerable<TreeListNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
		internal static IEnumerable<TreeListNode> Visible(IEnumerable<TreeListNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(n.IsExpanded ? Visible(n.Nodes) : Enumerable.Empty<TreeListNode>()));
	}

	public class TreeListNodeCollection : ObservableCollection<TreeListNode>, global::DevExpress.Data.TreeList.ITreeListNodeCollection
	{
		readonly TreeListNode m_owner;
		public TreeListNodeCollection(TreeListNode owner) { m_owner = owner; }
		protected override void InsertItem(int index, TreeListNode item) { item.ParentNode = m_owner; base.InsertItem(index, item); }
		protected override void SetItem(int index, TreeListNode item) { item.ParentNode = m_owner; base.SetItem(index, item); }
	}

	// Template root of a data view: the column headers over a ListBox of rows, scrolled sideways together.
	internal class GridPresenter : ScrollViewer
	{
		internal readonly StackPanel Header = new StackPanel { Orientation = Orientation.Horizontal };
		internal readonly ListBox List = new RowList { SelectionMode = SelectionMode.Extended, HorizontalContentAlignment = HorizontalAlignment.Left };
		public GridPresenter()
		{
			Focusable = false;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
			SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
			List.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(RowPresenter)) };
			var panel = new DockPanel();
			DockPanel.SetDock(Header, Dock.Top);
			panel.Children.Add(Header);
			panel.Children.Add(List);
			Content = panel;
		}
	}

	// In a tree list the row list leaves Left/Right to the tree (and the views' key handlers); a row's mouse presses go on to the views after selecting it.
	internal class RowList : ListBox
	{
		internal bool PassLeftRight;
		protected override DependencyObject GetContainerForItemOverride() => new RowContainer();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RowContainer;
		protected override void OnKeyDown(KeyEventArgs e) { if (!PassLeftRight || e.Key != Key.Left && e.Key != Key.Right) base.OnKeyDown(e); }
	}
	internal class RowContainer : ListBoxItem
	{
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); e.Handled = false; }
		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) { base.OnMouseRightButtonDown(e); e.Handled = false; }
	}

	internal class HeaderPresenter : Border
	{
		internal readonly ColumnBase Column;
		/// <summary>
		/// A header only shows the caption. Clicking it does not sort, and it cannot be dragged or
		/// resized, unlike DevExpress column headers.
		/// </summary>
		public HeaderPresenter(ColumnBase column)
		{
			Column = column;
			Width = column.ShownWidth;
			Padding = new Thickness(4, 2, 4, 2);
			BorderThickness = new Thickness(0, 0, 1, 1);
			BorderBrush = SystemColors.ControlDarkBrush;
			Background = SystemColors.ControlBrush;
			Child = new ContentPresenter { Content = column.Caption };
		}
	}

	// One row: a cell per visible column; in a tree list the first cell is indented by the node's level after its expand button.
	internal class RowPresenter : StackPanel
	{
		DataControlBase m_owner;
		TreeListNode m_node;
		ExpandButton m_expander;
		CheckBox m_check;
		public RowPresenter()
		{
			Orientation = Orientation.Horizontal;
			Loaded += (s, e) => { Hook(false); m_owner = Owner(); Hook(true); Build(); };
			Unloaded += (s, e) => Hook(false);
			DataContextChanged += (s, e) => { if (IsLoaded) { Hook(false); Hook(true); Build(); } };
		}
		DataControlBase Owner()
		{
			for (DependencyObject d = this; d != null; d = VisualTreeHelper.GetParent(d))
				if (d is DataViewBase v) return v.DataControl;
			return null;
		}
		void Hook(bool on)
		{
			if (on) { m_node = DataContext as TreeListNode; if (m_owner != null) m_owner.RowsRefresh += Refresh; }
			else if (m_owner != null) m_owner.RowsRefresh -= Refresh;
			if (m_node == null) return;
			m_node.PropertyChanged -= NodeChanged;
			m_node.Nodes.CollectionChanged -= ChildrenChanged;
			if (!on) return;
			m_node.PropertyChanged += NodeChanged;
			m_node.Nodes.CollectionChanged += ChildrenChanged;
		}
		void Refresh(object item) { if (item == null || item == DataContext) Build(); }
		// A row just generated (not loaded yet) gets its cells at once for a caller that needs them; Loaded builds it again.
		internal void BuildNow(DataControlBase owner) { if (m_owner != null) return; m_owner = owner; Hook(true); Build(); }
		void NodeChanged(object sender, PropertyChangedEventArgs e) => OnUi(() =>
		{
			if (e.PropertyName == "Item") Build();
			m_expander?.Update();
			if (m_check != null) { m_check.IsChecked = m_node.IsChecked; m_check.IsEnabled = m_node.IsCheckBoxEnabled; }
		});
		void ChildrenChanged(object sender, NotifyCollectionChangedEventArgs e) => OnUi(() => m_expander?.Update());
		void OnUi(Action a) { if (Dispatcher.CheckAccess()) a(); else Dispatcher.BeginInvoke(a); }

		void Build()
		{
			if (Children.OfType<CellPresenter>().Any(c => c.IsEditing)) return;
			Children.Clear();
			m_expander = null;
			m_check = null;
			if (m_owner == null || DataContext == null) return;
			int level = 0;
			for (var p = m_node?.ParentNode; p != null; p = p.ParentNode) level++;
			foreach (var column in m_owner.VisibleColumns)
			{
				var cell = new CellPresenter(m_owner, column, DataContext) { Width = column.ShownWidth };
				if (m_node != null && m_expander == null)
				{
					var indent = (m_owner.ViewBase as TreeListView)?.RowIndent ?? 16;
					m_expander = new ExpandButton(m_owner.ViewBase as TreeListView, m_node) { Margin = new Thickness(level * indent, 0, 0, 0) };
					Children.Add(m_expander);
					cell.Width = Math.Max(20, column.ShownWidth - level * indent - m_expander.Width);
					if ((m_owner.ViewBase as TreeListView)?.ShowCheckboxes == true)
					{
						var node = m_node;
						var check = m_check = new CheckBox { IsChecked = node.IsChecked, IsEnabled = node.IsCheckBoxEnabled, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
						check.Click += (s, e) => node.IsChecked = check.IsChecked == true;
						Children.Add(check);
						cell.Width = Math.Max(20, cell.Width - 18);
					}
				}
				Children.Add(cell);
			}
		}
	}

	internal class ExpandButton : ToggleButton
	{
		readonly TreeListView m_view;
		readonly TreeListNode m_node;
		public ExpandButton(TreeListView view, TreeListNode node)
		{
			m_view = view;
			m_node = node;
			Width = 16;
			Focusable = false;
			Padding = new Thickness(0);
			Update();
		}
		internal void Update()
		{
			IsChecked = m_node.IsExpanded;
			Content = m_node.IsExpanded ? "-" : "+";
			Visibility = m_node.IsExpandButtonVisible == DefaultBoolean.True || m_node.IsExpandButtonVisible == DefaultBoolean.Default && m_node.Nodes.Count > 0 ? Visibility.Visible : Visibility.Hidden;
		}
		protected override void OnClick()
		{
			if (m_node.IsExpanded) m_node.IsExpanded = false;
			else m_view?.ExpandNode(m_node.RowHandle);
			Update();
		}
	}

	// What a column's CellTemplate binds to.
	internal sealed class CellData
	{
		public object Value { get; set; }
		public string DisplayText => Convert.ToString(Value);
		public RowData RowData { get; set; }
		public object Data => RowData?.Row;
		public ColumnBase Column { get; set; }
	}

	// One cell: the column's CellTemplate, Binding or FieldName value of the row; a TextEdit while edited in place.
	internal class CellPresenter : ContentControl
	{
		readonly DataControlBase m_owner;
		readonly object m_item;
		internal readonly ColumnBase Column;
		public CellPresenter(DataControlBase owner, ColumnBase column, object item)
		{
			m_owner = owner;
			Column = column;
			m_item = item;
			Focusable = false;
			VerticalContentAlignment = VerticalAlignment.Center;
			Show();
		}
		internal bool IsEditing => Content is Editors.TextEdit;

		void Show()
		{
			var row = m_owner.RowOf(m_item);
			var value = m_owner.GetCellValue(m_item, Column);
			ContentTemplate = Column.CellTemplate;
			if (Column.CellTemplate != null) { Content = new CellData { Value = value, RowData = m_owner.RowDataOf(m_item), Column = Column }; return; }
			if (value is ImageSource image) { Content = new Image { Source = image, Stretch = Stretch.None, Margin = new Thickness(3, 1, 3, 1) }; return; }
			var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(3, 1, 3, 1) };
			if (Column.Binding != null) { text.DataContext = row; text.SetBinding(TextBlock.TextProperty, Column.Binding); }
			else if (m_owner.IsBound(row, Column)) text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(Column.FieldName) { Source = row, Mode = BindingMode.OneWay });
			else text.Text = Convert.ToString(value);
			Content = text;
		}

		// Enter or leaving the editor keeps the text (the row's property, else the tree list's unbound data), Escape drops it.
		internal void BeginEdit()
		{
			var view = m_owner.ViewBase;
			var old = Convert.ToString(m_owner.GetCellValue(m_item, Column));
			// The editor is always a plain TextEdit holding the value as text, whatever the
			// column's type. DevExpress picks the in-place editor from the column's edit settings.
			var editor = new Editors.TextEdit { Text = old };
			bool done = false;
			void End(bool keep)
			{
				if (done) return;
				done = true;
				// Text that is no value of the field's type (a letter in a number) is dropped.
				try { if (keep && editor.Text != old) m_owner.SetCellValue(m_item, Column, editor.Text); }
				catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
				Show();
				view.SetActiveEditor(null);
			}
			editor.PreviewKeyDown += (s, e) =>
			{
				if (e.Key != Key.Enter && e.Key != Key.Escape) return;
				e.Handled = true;
				End(e.Key == Key.Enter);
				m_owner.FocusList();
			};
			editor.LostKeyboardFocus += (s, e) => End(true);
			editor.Loaded += (s, e) => { editor.Focus(); editor.SelectAll(); };
			ContentTemplate = null;
			Content = editor;
			view.SetActiveEditor(editor);
		}
	}

	public class GridViewHitInfoBase
	{
		public ColumnBase Column { get; internal set; }
		public bool InRow { get; internal set; }
		public bool InRowCell { get; internal set; }
		public int RowHandle { get; internal set; } = int.MinValue;
		public bool IsDataArea { get; internal set; }
	}

	public class TableViewHitInfo : GridViewHitInfoBase
	{
		public new GridColumn Column => base.Column as GridColumn;
	}

	public class DataControlPopupMenu : PopupMenu { }

	public class RowHandle
	{
		public RowHandle(int value) { Value = value; }
		public int Value { get; }
	}

	public class GridCellMenuInfo
	{
		public ColumnBase Column { get; internal set; }
		public RowData Row { get; internal set; }
		public PopupMenu Menu { get; internal set; }
	}

	public class BarManagerActionCollection : ObservableCollection<IBarManagerControllerAction> { }

	public class GridMenuEventArgs : RoutedEventArgs
	{
		public new DataViewBase Source { get; set; }
		public GridMenuType MenuType { get; set; }
		public GridCellMenuInfo MenuInfo { get; set; } = new GridCellMenuInfo();
		public BarManagerActionCollection Customizations { get; } = new BarManagerActionCollection();
	}
	public delegate void GridMenuEventHandler(object sender, GridMenuEventArgs e);

	public class CustomColumnSortEventArgs : EventArgs
	{
		public ColumnBase Column { get; set; }
		public object Value1 { get; set; }
		public object Value2 { get; set; }
		public int ListSourceRowIndex1 { get; set; }
		public int ListSourceRowIndex2 { get; set; }
		public ColumnSortOrder SortOrder { get; set; }
		public int Result { get; set; }
		public bool Handled { get; set; }
	}
	public delegate void CustomColumnSortEventHandler(object sender, CustomColumnSortEventArgs e);

	public class CustomColumnDisplayTextEventArgs : EventArgs
	{
		public ColumnBase Column { get; set; }
		public object Value { get; set; }
		public string DisplayText { get; set; }
		public int ListSourceIndex { get; set; }
	}
	public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

	public class RowFilterEventArgs : EventArgs
	{
		public int ListSourceRowIndex { get; set; }
		public bool Visible { get; set; }
		public bool Handled { get; set; }
	}
	public delegate void RowFilterEventHandler(object sender, RowFilterEventArgs e);

	public class SelectedItemChangedEventArgs : RoutedEventArgs
	{
		// Source is the grid; RoutedEventArgs takes a source without a routed event only in its constructor.
		public SelectedItemChangedEventArgs(object source) : base(null, source) { }
		public object OldItem { get; set; }
		public object NewItem { get; set; }
	}
	public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedEventArgs e);

	public class FilterPopupEventArgs : RoutedEventArgs
	{
		public ColumnBase Column { get; set; }
		public Editors.ComboBoxEdit ComboBoxEdit { get; set; }
		public ExcelColumnFilterSettings ExcelColumnFilterSettings { get; set; }
	}
	public class ExcelColumnFilterSettings
	{
		public ObservableCollection<object> FilterItems { get; } = new ObservableCollection<object>();
	}
	public delegate void FilterPopupEventHandler(object sender, FilterPopupEventArgs e);

	public class CustomAppearanceEventArgs : RoutedEventArgs
	{
		public DependencyProperty Property { get; set; }
		public object OriginalValue { get; set; }
		public object ConditionalValue { get; set; }
		public object Result { get; set; }
	}

	public class CustomCellAppearanceEventArgs : CustomAppearanceEventArgs
	{
		public SelectionState CellSelectionState { get; set; }
		public SelectionState RowSelectionState { get; set; }
	}
	public delegate void CustomCellAppearanceEventHandler(object sender, CustomCellAppearanceEventArgs e);

	public class CanceledEventArgs : RoutedEventArgs
	{
		public bool Cancel { get; set; }
		public int OldRowHandle { get; set; }
		public int NewRowHandle { get; set; }
	}
	public delegate void CanceledEventHandler(object sender, CanceledEventArgs e);

	public class RowDoubleClickEventArgs : RoutedEventArgs
	{
		public int RowHandle { get; set; }
	}
	public delegate void RowDoubleClickEventHandler(object sender, RowDoubleClickEventArgs e);

	public class TreeListEditorEventArgs : RoutedEventArgs { }
	public delegate void TreeListEditorEventHandler(object sender, TreeListEditorEventArgs e);

	public class TreeListNodeAllowEventArgs : RoutedEventArgs
	{
		public TreeListNodeAllowEventArgs(TreeListNode node) { Node = node; }
		public TreeListNode Node { get; }
		public bool Allow { get; set; } = true;
	}
	public delegate void TreeListNodeAllowEventHandler(object sender, TreeListNodeAllowEventArgs e);

	public class RowData : DependencyObject
	{
		public RowData(DataTreeBuilder treeBuilder) { }
		public DataViewBase View { get; internal set; }
		public object Row { get; internal set; }
		public RowHandle RowHandle { get; internal set; }
	}

	public class TreeListRowData : RowData
	{
		public TreeListRowData(DataTreeBuilder treeBuilder) : base(treeBuilder) { }
		public new TreeListView View => base.View as TreeListView;
		protected virtual double GetRowIndent(ColumnBase column) => 0;
	}

	public class RowControl : Control { }
	public class LightweightCellEditor : Control { }

	public class FixedNoneDropTarget : IDropTarget
	{
		public FixedNoneDropTarget(Panel panel) { Panel = panel; }
		protected Panel Panel { get; }
		/// <summary>
		/// These give fixed results: no drop index, and every drop allowed. Headers in this stub
		/// cannot be dragged, so nothing here calls them.
		/// </summary>
		protected int GetDropIndexFromDragSource(UIElement source, Point pt) => -1;
		protected virtual bool CanDropCore(UIElement source, Point pt, out object dragAnchor, bool isDrag) { dragAnchor = null; return true; }
		protected virtual bool CanDropCore(int dropIndex, ColumnBase sourceColumn, HeaderPresenterType headerPresenterType) => true;
	}

	public class FixedNoneColumnHeaderDropTargetFactory
	{
		protected virtual IDropTarget CreateDropTargetCore(Panel panel) => new FixedNoneDropTarget(panel);
	}

	public static class DefaultColumnMenuItemNames
	{
		public const string SortAscending = "ItemSortAscending", SortDescending = "ItemSortDescending", ClearSorting = "ItemClearSorting",
			ColumnChooser = "ItemColumnChooser", BestFit = "ItemBestFit", FilterEditor = "ItemFilterEditor", GroupBox = "ItemGroupBox";
	}
}

namespace DevExpress.Xpf.Grid.Native
{
	public class DataTreeBuilder { }
	public class DataViewBehavior
	{
		public DataViewBehavior(DataViewBase view) { View = view; }
		public DataViewBase View { get; }
	}
	public class SelectionStrategyBase
	{
		public SelectionStrategyBase(DataViewBase view) { View = view; }
		public DataViewBase View { get; }
	}
}

namespace DevExpress.Xpf.Grid.TreeList
{
	public class TreeListNodeBase
	{
		public object Content { get; set; }
	}

	public class TreeListNodeEventArgs : RoutedEventArgs
	{
		public TreeListNodeEventArgs(TreeListNode node) { Node = node; }
		public TreeListNode Node { get; }
	}
	public delegate void TreeListNodeEventHandler(object sender, TreeListNodeEventArgs e);

	public class TreeListCustomColumnSortEventArgs : EventArgs
	{
		public ColumnBase Column { get; set; }
		public TreeListNode Node1 { get; set; }
		public TreeListNode Node2 { get; set; }
		public object Value1 { get; set; }
		public object Value2 { get; set; }
		public ColumnSortOrder SortOrder { get; set; }
		public int Result { get; set; }
		public bool Handled { get; set; }
	}
	public delegate void TreeListCustomColumnSortEventHandler(object sender, TreeListCustomColumnSortEventArgs e);

	public class TreeListUnboundColumnDataEventArgs : EventArgs
	{
		public ColumnBase Column { get; set; }
		public TreeListNode Node { get; set; }
		public bool IsGetData { get; set; }
		public bool IsSetData => !IsGetData;
		public object Value { get; set; }
	}
	public delegate void TreeListUnboundColumnDataEventHandler(object sender, TreeListUnboundColumnDataEventArgs e);

	public class TreeListViewHitInfo : GridViewHitInfoBase
	{
		public new TreeListColumn Column => base.Column as TreeListColumn;
		public bool InNodeExpandButton { get; internal set; }
	}

	public class TreeListSelectionChangedEventArgs : RoutedEventArgs { }
	public delegate void TreeListSelectionChangedEventHandler(object sender, TreeListSelectionChangedEventArgs e);

	public class TreeListSortInfo
	{
		public TreeListSortInfo(string name, ColumnSortOrder order, XtraGrid.ColumnSortMode mode) { ColumnInfo = new TreeListColumnInfo(name); SortOrder = order; SortMode = mode; }
		public TreeListColumnInfo ColumnInfo { get; }
		public ColumnSortOrder SortOrder { get; }
		public XtraGrid.ColumnSortMode SortMode { get; }
	}

	public class TreeListColumnInfo
	{
		public TreeListColumnInfo(string name) { Name = name; }
		public string Name { get; }
	}

	public class TreeListDataControllerBase
	{
		public List<TreeListSortInfo> SortInfo { get; } = new List<TreeListSortInfo>();
		/// <summary>
		/// Stored only; this stub has no thread check for it to switch off.
		/// </summary>
		public static bool DisableThreadingProblemsDetection { get; set; }
	}

	public class TreeListDataController : TreeListDataControllerBase
	{
		public TreeListDataController(TreeListDataProvider dataProvider) { DataProvider = dataProvider; }
		protected TreeListDataProvider DataProvider { get; }
		public virtual bool DoSortNodes(TreeListNodeBase parentNode) => SortInfo.Count > 0;
		protected virtual TreeListNodeComparerBase CreateNodesComparer() => new SingleColumnTreeListNodeComaprer(this);
		internal TreeListNodeComparerBase NodesComparer => CreateNodesComparer();
	}

	public abstract class TreeListNodeComparerBase : IComparer<TreeListNodeBase>
	{
		protected TreeListNodeComparerBase(TreeListDataControllerBase controller) { Controller = controller; }
		protected TreeListDataControllerBase Controller { get; }
		public abstract int Compare(TreeListNodeBase node1, TreeListNodeBase node2);
	}

	public class SingleColumnTreeListNodeComaprer : TreeListNodeComparerBase
	{
		public SingleColumnTreeListNodeComaprer(TreeListDataControllerBase controller) : base(controller) { }
		/// <summary>
		/// Orders nodes by their Content's text rather than by the sorted column's cell values, as
		/// the DevExpress comparer does. The sign comes from the controller's first SortInfo, so
		/// Descending reverses the text order.
		/// </summary>
		public override int Compare(TreeListNodeBase node1, TreeListNodeBase node2) =>
			Comparer.Default.Compare(node1?.Content?.ToString(), node2?.Content?.ToString()) * (Controller.SortInfo.FirstOrDefault()?.SortOrder == ColumnSortOrder.Descending ? -1 : 1);
	}

	public class TreeListDataProvider
	{
		TreeListDataController m_controller;
		public TreeListDataProvider(TreeListView view) { View = view; }
		public TreeListView View { get; }
		/// <summary>
		/// Never set here, so it is always false.
		/// </summary>
		public bool IsUpdateLocked { get; protected set; }
		/// <summary>
		/// Stored only; every level of nodes is shown.
		/// </summary>
		public int MaxVisibleLevel { get; set; }
		public TreeListDataController DataController => m_controller ??= CreateDataController();
		protected virtual TreeListDataController CreateDataController() => new TreeListDataController(this);
		protected virtual void UpdateRows() { }
		public virtual void Synchronize(IList<GridSortInfo> sortList, int groupCount, CriteriaOperator filterCriteria, bool sortUpdate)
		{
			DataController.SortInfo.Clear();
			foreach (var s in sortList)
				DataController.SortInfo.Add(new TreeListSortInfo(s.FieldName, s.SortOrder == ListSortDirection.Descending ? ColumnSortOrder.Descending : ColumnSortOrder.Ascending, XtraGrid.ColumnSortMode.Default));
		}
	}

	public class TreeListViewInfo
	{
		public List<ColumnBase> VisibleColumns { get; } = new List<ColumnBase>();
	}

	public class TreeListViewBehavior : DataViewBehavior
	{
		public TreeListViewBehavior(TreeListView view) : base(view) { }
		public TreeListViewInfo ViewInfo { get; } = new TreeListViewInfo();
		protected virtual RowData CreateRowDataCore(DataTreeBuilder treeBuilder, bool updateDataOnly) => new TreeListRowData(treeBuilder);
	}

	public class TreeListSelectionStrategyRowEx : SelectionStrategyBase
	{
		public TreeListSelectionStrategyRowEx(TreeListView view) : base(view) { }
	}
}
