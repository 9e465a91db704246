/*
 * Two WPF value converters turn a bool into a Visibility, one directly and one inverted, with null
 * treated as false. ConvertBack returns null in both, so they only suit one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace TorroNix.Config
{
    public class BoolToNotVisibleConverter : IValueConverter
    {
        public BoolToNotVisibleConverter() { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-null value is cast straight to bool, so it must be a boxed bool; true
            // collapses the element, and false or null shows it.
            return (value != null) && (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    public class BoolToVisibleConverter : IValueConverter
    {
        public BoolToVisibleConverter() { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Here true shows the element, and false or null collapses it.
            return (value != null) && (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
