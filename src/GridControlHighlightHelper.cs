/*
 * Adjusts conditional-format brushes on selected grid rows so that a formatted colour stays
 * readable there. The event handler is complete for selected rows only; other rows keep the
 * default handling.
 */
namespace TorroNix
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using DevExpress.Xpf;
	using DevExpress.Xpf.Core.ConditionalFormatting;
	using DevExpress.Xpf.Grid;
	class GridControlHighlightHelper
	{
		public static void ProcessCustomAppearanceEventArgs(UIElement grid, CustomAppearanceEventArgs e, bool isSelected)
		{
			//Implements conditional formatting correction for a selected row with a black yellow-orange background
			if (isSelected)
			{
				object conditionalValue = e.ConditionalValue;
				if (e.Property == TextBlock.ForegroundProperty || e.Property == TextBlock.BackgroundProperty)
				{
					var originalBrush = e.OriginalValue as SolidColorBrush;
					var conditionalBrush = e.ConditionalValue as SolidColorBrush;

					//Color changed by condtional format
					if (conditionalBrush != null)
					{
						// Only a colour the conditional format actually changed is darkened; a
						// brush that matches the original is passed through unchanged.
						if (originalBrush == null || originalBrush.Color != conditionalBrush.Color)
						{
							//Calculation of the color change
							conditionalValue = GetSelectedBrush(conditionalBrush, grid);
						}
					}
				}
				// For selected rows the result is always set and handled, even for properties
				// other than foreground or background.
				e.Result = conditionalValue;
				e.Handled = true;
			}
		}

		private static SolidColorBrush GetSelectedBrush(SolidColorBrush conditionalBrush, UIElement grid)
		{
			// Each channel is scaled by 0.75, and alpha is halved when the grid lacks keyboard
			// focus: (255,200,100,40) unfocused gives (127,150,75,30).
			Color c = conditionalBrush.Color;
			float darkness = 0.75f;
			byte A = c.A;
			if(!grid.IsKeyboardFocusWithin){
				A = (byte)(c.A/2);
			}
			byte r = (byte)(c.R * darkness);
			byte g = (byte)(c.G * darkness);
			byte b = (byte)(c.B * darkness);
			return new SolidColorBrush(Color.FromArgb(A, r, g, b));
		}
	}
}
