/*
 * Code-behind for the multi-folder properties view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MultiFolderPropertiesControl.xaml
    /// </summary>
    public partial class MultiFolderPropertiesControl : UserControl
    {
        public MultiFolderPropertiesControl()
        {
            InitializeComponent();
        }
    }
}
