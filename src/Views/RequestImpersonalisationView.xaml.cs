/*
 * Code-behind of a WPF user control; its constructor only loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for RequestImpersonalisationView.xaml
    /// </summary>
    public partial class RequestImpersonalisationView : UserControl
    {
        public RequestImpersonalisationView()
        {
            InitializeComponent();
        }
    }
}
