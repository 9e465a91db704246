/*
 * Maps a bound value to Visibility: non-null shows the element and null hides it, and Inverse
 * swaps the two cases. Hiding uses Hidden, which keeps layout space, unless
 * HiddenInsteadOfCollapsed is false, in which case it uses Collapsed. ConvertBack returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix
{

    public class ObjectExistsToVisibilityConverter : IValueConverter
    {
        public bool HiddenInsteadOfCollapsed { get; set; } = true;
        public bool Inverse { get; set; }
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if( Inverse )
                return value == null ? Visibility.Visible : HiddenInsteadOfCollapsed == true ? Visibility.Hidden : Visibility.Collapsed;
            return value != null ? Visibility.Visible : HiddenInsteadOfCollapsed == true ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // We don't need this
            return null;
        }
    }
}
