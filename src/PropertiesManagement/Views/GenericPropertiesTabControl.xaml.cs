/*
 * Code-behind for the generic properties tab view; the constructor only builds the layout declared
 * in its XAML, and nothing else runs here.
 */
using System.Windows;
using System.Windows.Controls;
using TorroNix.PropertiesManagement.Models.Editors;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for GenericPropertiesTabControl.xaml
    /// </summary>
    public partial class GenericPropertiesTabControl : UserControl
    {
        public GenericPropertiesTabControl()
        {
            this.InitializeComponent();
        }
    }
}
