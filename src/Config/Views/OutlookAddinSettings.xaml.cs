/*
 * Code-behind for a user control that stretches the first grid column of a list view, whenever the
 * list view resizes, to fill the width the other columns leave.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for OutlookAddinSettings.xaml
    /// </summary>
    public partial class OutlookAddinSettings : UserControl
    {

        public OutlookAddinSettings
        ()
        {
            InitializeComponent();
        }

        private void ListView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            var node = sender as ListView;
            var gridView = node.View as GridView;
            double colsWidth = node.ActualWidth - SystemParameters.VerticalScrollBarWidth;
            // Example: width 500, scroll bar 17, other columns 100 and 80 leave 303 for column 0.
            for (int i = 1; i < gridView.Columns.Count; i++)
            {
                colsWidth -= gridView.Columns[i].ActualWidth;
            }
            gridView.Columns[0].Width = colsWidth;
        }
    }
}
