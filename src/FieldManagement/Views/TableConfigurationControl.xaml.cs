/*
 * Code-behind for a table configuration control whose constructor only loads the layout defined in
 * its XAML.
 */
using System.Windows.Controls;

namespace TorroNix.FieldManagement.Views
{
    /// <summary>
    /// Interaction logic for TableConfigurationControl.xaml
    /// </summary>
    public partial class TableConfigurationControl : UserControl
    {
        public TableConfigurationControl()
        {
            this.InitializeComponent();
        }
    }
}
