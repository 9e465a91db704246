/*
 * Code-behind for the multi-file properties view; the constructor only builds the layout declared
 * in XAML, and this class adds no handlers or state.
 */
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors.Internal;
using DevExpress.Xpf.Editors.Settings;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MultiFilePropertiesControl.xaml
    /// </summary>
    public partial class MultiFilePropertiesControl : UserControl
    {
        public MultiFilePropertiesControl()
        {
            this.InitializeComponent();
        }
    }
}
