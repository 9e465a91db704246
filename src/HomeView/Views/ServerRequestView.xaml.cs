using System.Windows.Controls;

namespace TorroNix.HomeView.Views
{
    /// <summary>
    /// Interaction logic for ServerRequestView.xaml
    /// </summary>
    public partial class ServerRequestView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout of the request view.
        /// </summary>
        public ServerRequestView()
        {
            InitializeComponent();
        }
    }
}
