/*
 * User control code-behind that only loads its XAML-defined content; all other behaviour comes
 * from the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for ManageConfigurationParts.xaml
    /// </summary>
    public partial class ManageConfigurationParts : UserControl
    {
        public ManageConfigurationParts()
        {
            InitializeComponent();
        }
    }
}
