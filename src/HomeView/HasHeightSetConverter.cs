/*
 * Binding converter that yields true when the bound element has an explicit height or a bounded
 * maximum height; anything else gives false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix.HomeView
{
    public class HasHeightSetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unset Height is NaN and unset MaxHeight is infinity, and both fail these tests. For
            // example, Height NaN with MaxHeight 200 gives true, and Height NaN with MaxHeight
            // infinity gives false.
            if (value is FrameworkElement ctrl)
            {
                // define a min sensible height
                if (ctrl.Height > 1.0 || (ctrl.MaxHeight > 1.0 && ctrl.MaxHeight < 10000))
                    return true;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
