using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for MenuBackground.xaml
    /// </summary>
    public partial class MenuBackground : UserControl
    {
        /// <summary>
        /// The view holds no code of its own; it is set up entirely in XAML.
        /// </summary>
        public MenuBackground()
        {
            InitializeComponent();
        }
    }
}
