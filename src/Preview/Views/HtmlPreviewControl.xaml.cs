/*
 * Code-behind for an HTML preview control. The image and stylesheet load events of its panel are
 * handed to HtmlHelper.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Preview.Views
{
    /// <summary>
    /// Interaction logic for HtmlPreviewControl.xaml
    /// </summary>
    public partial class HtmlPreviewControl : UserControl
    {
        public HtmlPreviewControl()
        {
            InitializeComponent();
        }

        private void HtmlPanel_ImageLoad(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEvenArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlImageLoadEventArgs> e)
        {
            HtmlHelper.HtmlImageLoad(sender, e);
        }

        private void HtmlPanel_StylesheetLoad(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEvenArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlStylesheetLoadEventArgs> e)
        {
            // The image handler passes the full event args, while this handler passes only e.Data.
            HtmlHelper.HtmlStylesheetLoad(sender, e.Data);
        }
    }
}
