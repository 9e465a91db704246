// Stand-in for DevExpress.Xpf.Grid (+ .TreeList, .Native): plain WPF controls with the properties, events and virtual members the program uses; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
		public static readonly DependencyProperty FilterPopupModeProperty = DependencyProperty.Register(nameof(FilterPopupMode), typeof(FilterPopupMode), typeof(ColumnBase));
		public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(nameof(AllowEditing), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));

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
	}

	public class GridColumnBase : ColumnBase { }
	public class GridColumn : GridColumnBase
	{
		public static readonly DependencyProperty GroupIndexProperty = DependencyProperty.Register(nameof(GroupIndex), typeof(int), typeof(GridColumn), new PropertyMetadata(-1));
		public int GroupIndex { get => (int)GetValue(GroupIndexProperty); set => SetValue(GroupIndexProperty, value); }
	}
	public class TreeListColumn : GridColumnBase { }

	public class ColumnCollection<T> : ObservableCollection<T>
	{
		int m_updates;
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
		public void BeginSelection() { }
		public void EndSelection() { }
		public void RaiseChanged() { }
	}

	public class GridDataController
	{
		int m_updates;
		public object ListSource { get; set; }
		public DataControllerSelection Selection { get; } = new DataControllerSelection();
		public void BeginUpdate() => m_updates++;
		public void EndUpdate() { if (m_updates > 0) m_updates--; }
		public void WaitForAsyncEnd() { }
	}

	public abstract class DataControlBase : Control, IDataControllerVisualClient
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(DataControlBase),
			new PropertyMetadata(null, (d, e) => ((DataControlBase)d).DataController.ListSource = e.NewValue is IListSource s ? s.GetList() : e.NewValue));
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataControlBase));
		public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(DataControlBase));
		public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register(nameof(FilterString), typeof(string), typeof(DataControlBase));
		public static readonly DependencyProperty FilterCriteriaProperty = DependencyProperty.Register(nameof(FilterCriteria), typeof(CriteriaOperator), typeof(DataControlBase));
		public static readonly DependencyProperty IsFilterEnabledProperty = DependencyProperty.Register(nameof(IsFilterEnabled), typeof(bool), typeof(DataControlBase), new PropertyMetadata(true));

		readonly HashSet<int> m_selected = new HashSet<int>();

		public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public object CurrentItem { get => GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
		public string FilterString { get => (string)GetValue(FilterStringProperty); set => SetValue(FilterStringProperty, value); }
		public CriteriaOperator FilterCriteria { get => (CriteriaOperator)GetValue(FilterCriteriaProperty); set => SetValue(FilterCriteriaProperty, value); }
		public bool IsFilterEnabled { get => (bool)GetValue(IsFilterEnabledProperty); set => SetValue(IsFilterEnabledProperty, value); }
		public GridDataController DataController { get; } = new GridDataController();
		public GridSortInfoCollection SortInfo { get; } = new GridSortInfoCollection();
		public ColumnBase CurrentColumn { get; set; }

		IList Rows => DataController.ListSource as IList;
		public virtual int VisibleRowCount => Rows?.Count ?? 0;
		public virtual int GetRowHandleByVisibleIndex(int visibleIndex) => visibleIndex;
		public virtual object GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < VisibleRowCount ? Rows[rowHandle] : null;
		public object GetRowByListIndex(int listSourceRowIndex) => GetRow(listSourceRowIndex);
		public int FindRow(object row) => Rows?.IndexOf(row) ?? -1;
		int FindRowByValue(string fieldName, object value)
		{
			for (int i = 0; i < VisibleRowCount; i++)
			{
				var p = Rows[i]?.GetType().GetProperty(fieldName);
				if (p != null && Equals(p.GetValue(Rows[i]), value)) return i;
			}
			return int.MinValue;
		}
		public Task<int> FindRowByValueAsync(string fieldName, object value) => Task.FromResult(FindRowByValue(fieldName, value));

		public void SelectItem(int rowHandle) { m_selected.Add(rowHandle); SelectedItem = GetRow(rowHandle); }
		public void UnselectAll() { m_selected.Clear(); SelectedItem = null; }
		public int[] GetSelectedRowHandles() => m_selected.OrderBy(h => h).ToArray();
		public IList SelectedItems => m_selected.OrderBy(h => h).Select(GetRow).ToList();
		public IList VisibleItems => Rows;
		public string GetCellDisplayText(int rowHandle, string fieldName)
		{
			var row = GetRow(rowHandle);
			return Convert.ToString(row?.GetType().GetProperty(fieldName ?? "")?.GetValue(row));
		}
		public string GetCellDisplayText(int rowHandle, ColumnBase column) => GetCellDisplayText(rowHandle, column?.FieldName);
		public void RefreshRow(int rowHandle) { }
		public void RefreshData() { }
		public void BeginDataUpdate() => DataController.BeginUpdate();
		public void EndDataUpdate() => DataController.EndUpdate();
		void IDataControllerVisualClient.UpdateLayout() => UpdateLayout();
	}

	public class GridControl : DataControlBase
	{
		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(nameof(View), typeof(DataViewBase), typeof(GridControl),
			new PropertyMetadata(null, (d, e) => { if (e.NewValue is DataViewBase v) v.DataControl = (DataControlBase)d; }));
		public static readonly DependencyProperty ColumnsSourceProperty = DependencyProperty.Register(nameof(ColumnsSource), typeof(IEnumerable), typeof(GridControl),
			new PropertyMetadata(null, (d, e) => ((GridControl)d).OnColumnsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));
		public static readonly DependencyProperty ColumnGeneratorTemplateProperty = DependencyProperty.Register(nameof(ColumnGeneratorTemplate), typeof(DataTemplate), typeof(GridControl));
		public static readonly DependencyProperty ColumnGeneratorTemplateSelectorProperty = DependencyProperty.Register(nameof(ColumnGeneratorTemplateSelector), typeof(DataTemplateSelector), typeof(GridControl));
		public DataViewBase View { get => (DataViewBase)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
		public IEnumerable ColumnsSource { get => (IEnumerable)GetValue(ColumnsSourceProperty); set => SetValue(ColumnsSourceProperty, value); }
		public DataTemplate ColumnGeneratorTemplate { get => (DataTemplate)GetValue(ColumnGeneratorTemplateProperty); set => SetValue(ColumnGeneratorTemplateProperty, value); }
		public DataTemplateSelector ColumnGeneratorTemplateSelector { get => (DataTemplateSelector)GetValue(ColumnGeneratorTemplateSelectorProperty); set => SetValue(ColumnGeneratorTemplateSelectorProperty, value); }
		public GridColumnCollection Columns { get; } = new GridColumnCollection();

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
		public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;
		public event RoutedEventHandler FilterChanged;
		public event SelectedItemChangedEventHandler SelectedItemChanged;
	}

	public class TreeListControl : DataControlBase
	{
		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(nameof(View), typeof(TreeListView), typeof(TreeListControl),
			new PropertyMetadata(null, (d, e) => { if (e.NewValue is DataViewBase v) v.DataControl = (DataControlBase)d; }));
		public TreeListView View { get => (TreeListView)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
		public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
		public event SelectedItemChangedEventHandler SelectedItemChanged;
		public event TreeListSelectionChangedEventHandler SelectionChanged;
		public void SelectItem(TreeListNode node) { if (node != null) SelectItem(node.RowHandle); }
		public TreeListNode[] GetSelectedNodes() => View?.GetSelectedNodes() ?? new TreeListNode[0];
		TreeListNode[] VisibleNodes => View == null ? new TreeListNode[0] : TreeListNode.Visible(View.Nodes).ToArray();
		public override int VisibleRowCount => VisibleNodes.Length;
		public override int GetRowHandleByVisibleIndex(int visibleIndex) => visibleIndex >= 0 && visibleIndex < VisibleNodes.Length ? VisibleNodes[visibleIndex].RowHandle : int.MinValue;
		public override object GetRow(int rowHandle) => View?.GetNodeByRowHandle(rowHandle)?.Content;
		public TreeListControl() { SortInfo.CollectionChanged += (s, e) => View?.DataProviderBase.Synchronize(SortInfo, 0, FilterCriteria, true); }
	}

	public abstract class DataViewBase : Control
	{
		public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty IsColumnMenuEnabledProperty = DependencyProperty.Register(nameof(IsColumnMenuEnabled), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty AllowMoveColumnToDropAreaProperty = DependencyProperty.Register(nameof(AllowMoveColumnToDropArea), typeof(bool), typeof(DataViewBase), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty FocusedRowHandleProperty = DependencyProperty.Register(nameof(FocusedRowHandle), typeof(int), typeof(DataViewBase), new FrameworkPropertyMetadata(int.MinValue));

		public bool AllowEditing { get => (bool)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
		public bool IsColumnMenuEnabled { get => (bool)GetValue(IsColumnMenuEnabledProperty); set => SetValue(IsColumnMenuEnabledProperty, value); }
		public bool AllowMoveColumnToDropArea { get => (bool)GetValue(AllowMoveColumnToDropAreaProperty); set => SetValue(AllowMoveColumnToDropAreaProperty, value); }
		public int FocusedRowHandle { get => (int)GetValue(FocusedRowHandleProperty); set => SetValue(FocusedRowHandleProperty, value); }

		DataControlBase m_dataControl;
		public DataControlBase DataControl { get => m_dataControl; internal set => m_dataControl = value; }
		public FrameworkElement ActiveEditor { get; protected set; }
		public bool IsEditing => ActiveEditor != null;
		public WaitIndicatorType WaitIndicatorType { get; set; }
		public DataControlPopupMenu DataControlMenu { get; } = new DataControlPopupMenu();

		public event GridMenuEventHandler ShowGridMenu;

		public void ShowEditor(bool selectAll = false) { }
		public Task RefreshDataSourceAsync() => Task.CompletedTask;
		protected virtual void UpdateRows() { }
		protected virtual DataViewBehavior CreateViewBehavior() => null;
		protected virtual SelectionStrategyBase CreateSelectionStrategy() => null;
		protected virtual void UpdateAfterIncrementalSearch() { }
	}

	public class TableView : DataViewBase
	{
		public TableViewHitInfo CalcHitInfo(DependencyObject d) => new TableViewHitInfo();
		public TableViewHitInfo CalcHitInfo(Point p) => new TableViewHitInfo();
		public event CustomCellAppearanceEventHandler CustomCellAppearance;
		public event FilterPopupEventHandler ShowFilterPopup;
		public event RowDoubleClickEventHandler RowDoubleClick;
	}

	public class TreeListView : DataViewBase
	{
		public static readonly DependencyProperty ShowIndicatorProperty = DependencyProperty.Register("ShowIndicator", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty ShowHorizontalLinesProperty = DependencyProperty.Register("ShowHorizontalLines", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty ShowVerticalLinesProperty = DependencyProperty.Register("ShowVerticalLines", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty AllowTreeIndentScrollingProperty = DependencyProperty.Register("AllowTreeIndentScrolling", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty ShowNodeImagesProperty = DependencyProperty.Register("ShowNodeImages", typeof(bool), typeof(TreeListView), new FrameworkPropertyMetadata(false));
		public static readonly DependencyProperty VerticalScrollbarVisibilityProperty = DependencyProperty.Register("VerticalScrollbarVisibility", typeof(ScrollBarVisibility), typeof(TreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));
		public static readonly DependencyProperty HorizontalScrollbarVisibilityProperty = DependencyProperty.Register("HorizontalScrollbarVisibility", typeof(ScrollBarVisibility), typeof(TreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));
		public static readonly DependencyProperty FocusedNodeProperty = DependencyProperty.Register(nameof(FocusedNode), typeof(TreeListNode), typeof(TreeListView));

		TreeListDataProvider m_dataProvider;
		TreeListViewBehavior m_behavior;

		public TreeListView() { Nodes = new TreeListNodeCollection(null); }

		public TreeListNodeCollection Nodes { get; }
		public TreeListNode FocusedNode { get => (TreeListNode)GetValue(FocusedNodeProperty); set => SetValue(FocusedNodeProperty, value); }
		public double RowIndent { get; set; } = 16;
		public bool EditorSetInactiveAfterClick { get; set; }
		public bool ShowSelectionRectangle { get; set; }
		public FrameworkElement ScrollContentPresenter { get; } = new ContentPresenter();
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
		public TreeListViewHitInfo CalcHitInfo(Point p) => new TreeListViewHitInfo();
		public TreeListViewHitInfo CalcHitInfo(DependencyObject d) => new TreeListViewHitInfo();
		public void ChangeVerticalScrollOffsetBy(double delta) { }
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
	}

	public class TreeListNode : TreeList.TreeListNodeBase, INotifyPropertyChanged
	{
		static int s_nextHandle;
		TreeListNodeCollection m_nodes;
		bool m_expanded;

		public TreeListNode() { RowHandle = System.Threading.Interlocked.Increment(ref s_nextHandle); }
		public TreeListNode(object content) : this() { Content = content; }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public int RowHandle { get; }
		public TreeListNode ParentNode { get; internal set; }
		public bool IsExpanded { get => m_expanded; set { if (m_expanded == value) return; m_expanded = value; RaisePropertyChanged(nameof(IsExpanded)); } }
		public DefaultBoolean IsExpandButtonVisible { get; set; } = DefaultBoolean.Default;
		public bool? IsChecked { get; set; }
		public bool IsCheckBoxEnabled { get; set; } = true;
		public TreeListNodeCollection Nodes => m_nodes ??= CreateNodeCollection() as TreeListNodeCollection ?? new TreeListNodeCollection(this);

		protected virtual global::DevExpress.Data.TreeList.ITreeListNodeCollection CreateNodeCollection() => new TreeListNodeCollection(this);
		public void ExpandAll() { IsExpanded = true; foreach (var n in Nodes) n.ExpandAll(); }
		public void CollapseAll() { IsExpanded = false; foreach (var n in Nodes) n.CollapseAll(); }

		internal static IEnumerable<TreeListNode> All(IEnumerable<TreeListNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
		internal static IEnumerable<TreeListNode> Visible(IEnumerable<TreeListNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(n.IsExpanded ? Visible(n.Nodes) : Enumerable.Empty<TreeListNode>()));
	}

	public class TreeListNodeCollection : Collection<TreeListNode>, global::DevExpress.Data.TreeList.ITreeListNodeCollection
	{
		readonly TreeListNode m_owner;
		public TreeListNodeCollection(TreeListNode owner) { m_owner = owner; }
		protected override void InsertItem(int index, TreeListNode item) { item.ParentNode = m_owner; base.InsertItem(index, item); }
		protected override void SetItem(int index, TreeListNode item) { item.ParentNode = m_owner; base.SetItem(index, item); }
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
		public static bool DisableThreadingProblemsDetection { get; set; }
	}

	public class TreeListDataController : TreeListDataControllerBase
	{
		public TreeListDataController(TreeListDataProvider dataProvider) { DataProvider = dataProvider; }
		protected TreeListDataProvider DataProvider { get; }
		public virtual bool DoSortNodes(TreeListNodeBase parentNode) => SortInfo.Count > 0;
		protected virtual TreeListNodeComparerBase CreateNodesComparer() => new SingleColumnTreeListNodeComaprer(this);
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
		public override int Compare(TreeListNodeBase node1, TreeListNodeBase node2) =>
			Comparer.Default.Compare(node1?.Content?.ToString(), node2?.Content?.ToString()) * (Controller.SortInfo.FirstOrDefault()?.SortOrder == ColumnSortOrder.Descending ? -1 : 1);
	}

	public class TreeListDataProvider
	{
		TreeListDataController m_controller;
		public TreeListDataProvider(TreeListView view) { View = view; }
		public TreeListView View { get; }
		public bool IsUpdateLocked { get; protected set; }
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
