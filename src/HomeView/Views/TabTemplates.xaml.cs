using System.Windows;

namespace TorroNix.HomeView.Views
{
    /// <summary>
    /// Interaction logic for TabTemplates.xaml
    /// </summary>
    public partial class TabTemplates : ResourceDictionary
    {
        /// <summary>
        /// Loads the XAML-defined tab templates into this dictionary.
        /// </summary>
        public TabTemplates()
        {
            InitializeComponent();
        }
    }
}
