using System.Windows;

namespace TorroNix.Views
{
    /// <summary>
    /// About-Box.
    /// </summary>
    public partial class AboutBox
    {
        public AboutBox()
        {
            this.InitializeComponent();
        }

        private void HtmlPanel_BaseStylesheetLoad(object sender, TheArtOfDev.HtmlRenderer.WPF.RoutedEvenArgs<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlStylesheetLoadEventArgs> e)
        {
            if (e.Data?.Src?.Equals("res://base.css") ?? false)
            {
                e.Data.SetStyleSheet = DefaultStyle.Css;
                e.Handled = true;
                return;
            }
        }
    }
}
