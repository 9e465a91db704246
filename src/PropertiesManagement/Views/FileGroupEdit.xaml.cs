/*
 * Code-behind for a file group editor; when the file grid gets focus with rows shown and nothing
 * selected, it selects and focuses the first row.
 */
using DevExpress.Xpf.Grid;
using System.Windows.Controls;
using System.Windows;
using DevExpress.Xpf.Core;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for FileGroupEdit.xaml
    /// </summary>
    public partial class FileGroupEdit : UserControl
    {
        public FileGroupEdit()
        {
            InitializeComponent();
        }

        private void fileList_GotFocus(object sender, RoutedEventArgs args)
        {
            // Row 0 exists only when VisibleRowCount is positive, so an empty grid is left
            // unchanged.
            if (sender is GridControl gridControl && gridControl.View != null && gridControl.VisibleRowCount > 0)
            {
                // An existing selection is kept when the grid is focused again.
                if (gridControl.SelectedItem == null)
                {
                    gridControl.SelectItem(0);
                    gridControl.View.FocusedRowHandle = 0;
                }
            }
        }
    }
}
