using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorroNix.Preview.Views
{
    /// <summary>
    /// Interaktionslogik für PreviewControl.xaml
    /// </summary>
    public partial class PreviewControl : UserControl
    {
        public PreviewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Font used in pdf.js preview html text
        /// </summary>
        public FontFamily TextFont { get => new FontFamily(Helper.HtmlFont); }
        /// <summary>
        /// Font size used for pdf.js preview html text
        /// </summary>
        public double TextFontSize { get => (Helper.HtmlFontSize + 1) * 96.0 / 72.0; }
    }
}
