/*
 * Code-behind for the file metadata properties view; the constructor only builds its XAML layout,
 * and the class adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for FileMetadataPropertiesControl.xaml
    /// </summary>
    public partial class FileMetadataPropertiesControl : UserControl
    {
        public FileMetadataPropertiesControl()
        {
            InitializeComponent();
        }
    }
}
