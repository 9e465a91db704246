/*
 * Code-behind for the Pac configuration view; its constructor only loads the XAML layout and adds
 * no logic.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for PacConfigurationControl.xaml
    /// </summary>
    public partial class PacConfigurationControl : UserControl
    {
        public PacConfigurationControl()
        {
            InitializeComponent();
        }
    }
}
