using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for FileTypesConfig.xaml
    /// </summary>
    public partial class FileTypesConfig : UserControl
    {
        /// <summary>
        /// The view holds no code of its own; its file type editing is set up entirely in XAML.
        /// </summary>
        public FileTypesConfig()
        {
            InitializeComponent();
        }
    }
}
