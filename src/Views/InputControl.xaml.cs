/*
 * Code-behind of a user control that only loads the layout defined in its XAML.
 */
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaktionslogik für InputControl.xaml
    /// </summary>
    public partial class InputControl : UserControl
    {
        public InputControl()
        {
            this.InitializeComponent();
        }
    }
}
