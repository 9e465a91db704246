/*
 * Code-behind for the server properties view; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for ServerPropertiesControl.xaml
    /// </summary>
    public partial class ServerPropertiesControl : UserControl
    {
        public ServerPropertiesControl()
        {
            InitializeComponent();
        }
    }
}
