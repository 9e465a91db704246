// Stand-in for the grid service of MelnoTec.Common.WPF (maker's library): a view behaviour on a grid or list that lets the view model refresh it and edit its selected row.
using System.Windows.Controls;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;

namespace MelnoTec.Common.WPF
{
	/// <summary>Registered in the Interaction.Behaviors of the grid (or list) it works on, like <see cref="HelperService"/>.</summary>
	public class GridExtensionService : ServiceBase, IGridExtensionService
	{
		/// <summary>Shows the rows again after the view model changed their content.</summary>
		public void Refresh()
		{
			if (AssociatedObject is DataControlBase grid)
				grid.RefreshData();
			else if (AssociatedObject is ItemsControl list)
				list.Items.Refresh();
		}

		/// <summary>Focuses the selected row and opens its in-place editor.</summary>
		public void EditSelectedRow()
		{
			if (AssociatedObject is GridControl grid && grid.View != null && grid.SelectedItem != null)
			{
				grid.View.FocusedRowHandle = grid.FindRow(grid.SelectedItem);
				grid.View.ShowEditor();
			}
		}
	}
}
