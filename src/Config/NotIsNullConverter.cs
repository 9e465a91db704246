/*
 * WPF value converter that yields true for any non-null bound value and false for null; it works
 * one way only, and ConvertBack always returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorroNix.Config
{
    public class NotIsNullConverter : IValueConverter
    {
        public NotIsNullConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
