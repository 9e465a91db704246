/*
 * Shows a long byte count as whole kilobytes for display, rounding up. Non-long or negative values
 * give an empty string, and ConvertBack always returns null.
 */
using System;
using System.Windows.Data;

namespace TorroNix
{
    public class DisplaySizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is long)
            {
                long inputValue = (long)value;
                if (inputValue < 0L)
                {
                    return String.Empty;
                }
                // Two digit placeholders force at least two digits: 1500 bytes gives 2 and shows
                // "02 kByte", while 2,048,000 bytes shows "2,000 kByte".
                return string.Format("{0:0,0} kByte", Math.Ceiling((double)inputValue / 1024));
            }
            return String.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
