/*
 * Code-behind for the about window that supplies the base stylesheet to its HTML panels from a
 * constant.
 */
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
            // The comparison is ordinal and case-sensitive, and a null Data or Src yields false.
            // Other stylesheet requests are left unhandled, so the panel's default loading applies
            // to them.
            if (e.Data?.Src?.Equals("res://base.css") ?? false)
            {
                e.Data.SetStyleSheet = DefaultStyle.Css;
                e.Handled = true;
                return;
            }
        }

        /// <summary>Base style sheet (res://base.css) of the about box HTML panels.</summary>
        private static class DefaultStyle
        {
            public const string Css = "body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 9pt; margin: 0; } a { color: #0063B1; } table { border-collapse: collapse; }";
        }
    }
}
