/*
 * Code-behind for a preview container user control; it only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Preview.Views
{
    /// <summary>
    /// Interaktionslogik für PreviewContainer.xaml
    /// </summary>
    public partial class PreviewContainer : UserControl
    {
        public PreviewContainer()
        {
            InitializeComponent();
        }
    }
}
