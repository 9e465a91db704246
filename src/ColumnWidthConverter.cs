/*
 * Converts between an int width and a DevExpress GridColumnWidth for bindings, and passes null
 * through in both directions.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix
{
    internal class ColumnWidthConverter : IValueConverter
    {
        public ColumnWidthConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // The value must be a boxed int; any other type throws InvalidCastException.
            return new GridColumnWidth((double)((int)value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // The double width is truncated toward zero, so 120.7 becomes 120.
            return (int)((GridColumnWidth)value).Value;
        }
    }
}
