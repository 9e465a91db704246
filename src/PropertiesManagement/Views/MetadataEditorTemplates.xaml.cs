using System.Windows;
using System.Windows.Controls;
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Xpf.Core;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MetadataEditorTemplates.xaml
    /// </summary>
    public partial class MetadataEditorTemplates : ResourceDictionary
    {
        /// <summary>
        /// Holds the data templates looked up by key in the metadata selectors.
        /// </summary>
        public MetadataEditorTemplates()
        {
            this.InitializeComponent();
        }
    }
}
