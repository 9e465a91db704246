using System.Linq;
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

        /// <summary>
        /// Keeps the item's SelectedItems, which its Edit and Remove commands read, equal to the list's selection.
        /// </summary>
        private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = (DataContext as LocalConfigFiletypesItem)?.SelectedItems ?? (DataContext as PushedLocalConfigFileTypesItem)?.SelectedItems;
            if (selected == null)
                return;
            selected.Clear();
            selected.AddRange(list.SelectedItems.Cast<string>());
        }
    }
}
