/*
 * Binding converter that gives true for any non-null value and false for null. Converting back is
 * not supported and throws.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix
{
    class NullToBoolConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return value != null;
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}
