using System.Windows;

namespace TorroNix.HomeView.Views
{
    /// <summary>
    /// Interaction logic for MenuTemplates.xaml
    /// </summary>
    public partial class MenuTemplates : ResourceDictionary
    {
        /// <summary>
        /// Loads the XAML-defined templates into this dictionary.
        /// </summary>
        public MenuTemplates()
        {
            InitializeComponent();
        }
    }
}
