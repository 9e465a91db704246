/*
 * Hosts the dashboard grid and keeps its column layout and filter in a static DashboardLayout,
 * which is replaced on each layout change and saved to or loaded from the UI state as JSON. On
 * load the view first snapshots the grid's own layout, then applies the global one, and then binds
 * the data source. ResetView returns to that snapshot. Row actions, menus and filter changes go to
 * the DashboardViewModel in the DataContext, and they do nothing when the DataContext is of
 * another type.
 */
using TorroNix.SystemItems;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;


using DevExpress.Data;
using DevExpress.Xpf.Grid;

using MelnoTec.Common;
using System.Windows.Controls;

namespace TorroNix.Dashboard
{
    /// <summary>
    /// Interaction logic for DaschboardView.xaml
    /// </summary>
    public partial class DaschboardView : UserControl
	{
		private DashboardLayout _defaultLayout;
		public ICommand ResetViewCommand { get; set; }
		public DaschboardView()
		{
			InitializeComponent();
			ResetViewCommand = new DelegateCommand(ResetView);
		}



		/// <summary>
		/// Matches "major.minor" version texts: "3.7" is displayed as "3.&lt;sup&gt;7&lt;/sup&gt;",
		/// and any other value keeps its default text.
		/// </summary>
		static Regex _versionTextRegex = new Regex(@"^(\d+)\.(\d+)$");

		private void ColumnFilterComboBoxEdit_OnPopupBeforePopulateItems(object sender, FilterPopupEventArgs e)
		{
			// Every null filter item is removed and one is inserted at the front, so the list ends
			// up with exactly one null entry, placed first.
			if (e.ExcelColumnFilterSettings?.FilterItems != null)
			{
				//Workaround for buggy delete-all-function in ExcelColumnFilterSettings
				while (e.ExcelColumnFilterSettings.FilterItems.Remove(null)) ;
				e.ExcelColumnFilterSettings.FilterItems.Insert(0, null);
			}
		}

		private void grid_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
		{
			if (e.Column.FieldName == "Version")
			{
				var m = _versionTextRegex.Match((e.Value)?.ToString() ?? string.Empty);
				if (m.Success)
				{
					e.DisplayText = m.Groups[1].Value + ".<sup>" + m.Groups[2].Value + "</sup>";
				}
			}
		}

		private void grid_Loaded(object sender, RoutedEventArgs e)
		{
			// The default snapshot must be taken before the global layout is restored, or
			// ResetView would return to the saved layout. The binding is queued on the dispatcher
			// and applied after this handler.
			_defaultLayout = new DashboardLayout(grid);
			DashboardLayout.GlobalLayout?.Restore(grid);
			grid.Dispatcher.BeginInvoke(SetBindings);
		}

		private void grid_LayoutChanged(object sender, GridLayoutChangedEventArgs e)
		{
			// The layout of whichever view changed last is the one new views restore and SaveState
			// writes.
			DashboardLayout.GlobalLayout = new DashboardLayout(grid);
		}

		private void GridControl_FilterChanged(object sender, RoutedEventArgs e)
		{
			(DataContext as DashboardViewModel)?.FilterChanged(grid.FilterCriteria);
		}

		private void ApplyFilter_Click(object sender, RoutedEventArgs e)
		{
			var model = DataContext as DashboardViewModel;
			grid.FilterCriteria = model?.Filter;
		}

		private void ResetView()
		{
			_defaultLayout.Restore(grid);
			// After a reset, SaveState writes no layout until the grid layout changes again.
			DashboardLayout.GlobalLayout = null;
		}

		private void SetBindings()
		{
			var binding = new Binding(nameof(DashboardViewModel.DataSource));

			grid.SetBinding(DataControlBase.ItemsSourceProperty, binding);

			(DataContext as DashboardViewModel)?.UpdateDataSource(null);
		}

		// A double-click runs the entry's main action, the row menu offers its actions (DashboardViewModel).
		private void TableView_RowDoubleClick(object sender, RowDoubleClickEventArgs e)
		{
			(DataContext as DashboardViewModel)?.RowDoubleClick(new DevExpress.Mvvm.Xpf.RowClickArgs(grid.GetRow(e.RowHandle)));
		}

		private void TableView_ShowGridMenu(object sender, GridMenuEventArgs e)
		{
			(DataContext as DashboardViewModel)?.ShowGridMenu(e);
		}

		private void TableView_CustomCellAppearance(object sender, CustomCellAppearanceEventArgs e)
		{
			GridControlHighlightHelper.ProcessCustomAppearanceEventArgs(grid, e, e.CellSelectionState != 0 || e.RowSelectionState != 0);
		}
	}




	public class DashboardColumn : ICloneable
	{
		public DashboardColumn() { }
        public string FieldName { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; }
        public int GroupIndex { get; set; }
        public string Width { get; set; }
        public DevExpress.Data.ColumnSortOrder SortOrder { get; set; }
        public DevExpress.XtraGrid.ColumnSortMode SortMode { get; set; }
		
		#region ICloneable methods

		public object Clone()
		{
			// Makes a shallow copy; all members are strings, numbers or enums.
			return this.MemberwiseClone();
		}
		#endregion
	}



	public class DashboardLayout 
	{
		internal DashboardLayout()
		{
			Columns = new List<DashboardColumn>();
			FilterString = string.Empty;
		}
		/// <summary>
		/// Records the filter and, for each grid column, its visibility, position, grouping,
		/// sorting and width, with the width kept as its string form.
		/// </summary>
		internal DashboardLayout(GridControl control)
		{
			Columns = new List<DashboardColumn>();
			FilterString = control.FilterString;
			IsFilterEnabled = control.IsFilterEnabled;
			foreach (var c in control.Columns)
			{
				var col = new DashboardColumn();
				col.FieldName = c.FieldName;
				col.Visible = c.Visible;
				col.VisibleIndex = c.VisibleIndex;
				col.GroupIndex = c.GroupIndex;
				col.SortMode = c.SortMode;
				col.SortOrder = c.SortOrder;				
				col.Width = c.Width.ToString();
				Columns.Add(col);
			}
		}

		public string FilterString { get; set; }
		public bool IsFilterEnabled { get; set; }


		public List<DashboardColumn> Columns { get; set; }

		/// <summary>
		/// Columns are matched by FieldName, and grid columns without a saved entry keep their
		/// settings. The width text is turned back into a GridColumnWidth by its type converter,
		/// and the filter is applied last.
		/// </summary>
		public void Restore(GridControl control)
		{
			foreach (var c in control.Columns)
			{
				var col = Columns.FirstOrDefault(a => a.FieldName == c.FieldName);

				if (col != null)
				{
					c.FieldName = col.FieldName;
					c.Visible = col.Visible;
					c.VisibleIndex = col.VisibleIndex;
					c.GroupIndex = col.GroupIndex;
					c.SortMode = col.SortMode;
					c.SortOrder = col.SortOrder;

					c.Width = (GridColumnWidth)TypeDescriptor.GetConverter(typeof(GridColumnWidth)).ConvertFromString(col.Width);
					Columns.Add(col);
				}

			}

			control.FilterString = FilterString;
			control.IsFilterEnabled = IsFilterEnabled;
		}

		public static DashboardLayout GlobalLayout { get; set; }

		public static void SaveState(UIState state)
		{
			
			if (GlobalLayout != null)
			{
				state.StringParameters["dashboard.layout"] = JsonConvert.SerializeObject(GlobalLayout);
			}
		}


		public static void RestoreState(UIState state)
		{
			
			if(state.StringParameters.ContainsKey("dashboard.layout"))
			{
				try
				{
					// Unreadable JSON is logged and leaves GlobalLayout unchanged, and a missing
					// key changes nothing.
					GlobalLayout = JsonConvert.DeserializeObject<DashboardLayout>(state.StringParameters["dashboard.layout"]);
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}
			}
		}

	}

}
