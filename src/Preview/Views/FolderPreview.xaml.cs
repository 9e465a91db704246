/*
 * Code-behind for a folder preview user control; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace TorroNix.Preview.Views
{
    /// <summary>
    /// Interaktionslogik für FolderPreview.xaml
    /// </summary>
    internal partial class FolderPreview : UserControl
    {
        public FolderPreview()
        {
            this.InitializeComponent();
        }
    }
}
