using System.Windows.Controls;

namespace TorroNix.HomeView.Views
{
    /// <summary>
    /// Form to register new server
    /// </summary>
    public partial class NewServerView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout of the form.
        /// </summary>
        public NewServerView()
        {
            InitializeComponent();
        }
    }
}
