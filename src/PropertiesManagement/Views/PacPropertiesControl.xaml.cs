/*
 * Code-behind for the Pac properties view; its constructor only builds the XAML-declared layout,
 * with no handlers or state here.
 */
using System.Windows;
using System.Windows.Controls;
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Xpf.Grid;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for PacPropertiesControl.xaml
    /// </summary>
    public partial class PacPropertiesControl : UserControl
    {
        public PacPropertiesControl()
        {
            InitializeComponent();
        }
    }
}
