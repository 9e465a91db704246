/*
 * Code-behind for the meta fields view; a handler selects and focuses the first row of the grid it
 * is attached to.
 */
using DevExpress.Xpf.Grid;
using System.Windows.Controls;
using System.Windows;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MetaFieldsPropertiesControl.xaml
    /// </summary>
    public partial class MetaFieldsPropertiesControl : UserControl
    {
        public MetaFieldsPropertiesControl()
        {
            InitializeComponent();
        }

        private void FocusTableView(object sender, RoutedEventArgs e)
        {
            // Any existing selection is replaced by row 0 each time this runs.
            if (sender is GridControl gridControl)
            {
                gridControl.SelectItem(0);
                gridControl.View.FocusedRowHandle = 0;
            }
        }
    }
}
