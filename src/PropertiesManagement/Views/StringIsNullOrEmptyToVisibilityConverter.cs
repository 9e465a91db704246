/*
 * Value converter that shows an element only when the bound value is a non-empty string.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix.PropertiesManagement.Views
{
    class StringIsNullOrEmptyToVisibilityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = value as string;
            // Non-strings and empty strings collapse; a string of spaces counts as text and stays
            // visible.
            if( text != null && !string.IsNullOrEmpty(text) ) return Visibility.Visible;
            else return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Writing back yields null.
            return null;
        }

    }
}
