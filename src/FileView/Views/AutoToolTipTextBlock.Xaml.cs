/*
 * Hides the tooltip unless trimming has actually cut the text off: when the tooltip is about to
 * open, the block measures the text's full formatted width and compares it with the width it has
 * on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorroNix.FileView.Views
{
    /// <summary>
	/// Shows a truncated <see cref="TextBlock.Text" /> as tooltip
	/// </summary>
	public class AutoToolTipTextBlock : TextBlock
    {
        /// <summary>
		/// Initializes a new <see cref="AutoToolTipTextBlock" /> instance.
		/// </summary>
		public AutoToolTipTextBlock()
        {
        }

        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            // With no trimming set, the tooltip opens as usual.
            if (TextTrimming != TextTrimming.None)
            {
                // Marking the event handled cancels the tooltip, so it shows only for trimmed
                // text.
                e.Handled = !IsTextTrimmed();
            }
        }

        private bool IsTextTrimmed()
        {
            Typeface ThisTypeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            var ft = new FormattedText(Text,
                                       System.Globalization.CultureInfo.CurrentCulture,
                                       FlowDirection,
                                       ThisTypeface,
                                       FontSize,
                                       Foreground,
                                       VisualTreeHelper.GetDpi(this).PixelsPerDip                                       
                                       );

            // Measuring against the full text width gives a desired width; a desired 180 against
            // an actual 120, for example, counts as trimmed.
            Measure(new Size(ft.Width, 0));
            return DesiredSize.Width > ActualWidth;
        }
    }
}
