/*
 * Code-behind for a selection configuration user control; the constructor only loads the layout
 * defined in XAML.
 */
using System.Windows.Controls;

namespace TorroNix.FieldManagement.Views
{
    /// <summary>
    /// Interaction logic for SelectionConfigurationControl.xaml
    /// </summary>
    public partial class SelectionConfigurationControl : UserControl
    {
        public SelectionConfigurationControl()
        {
            this.InitializeComponent();
        }
    }
}
