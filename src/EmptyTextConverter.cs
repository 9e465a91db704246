/*
 * WPF converter that yields true only when the value is a string with at least one non-whitespace
 * character, e.g. "  " gives false and the number 5 gives false. ConvertBack returns the value
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix
{
    public class EmptyTextConverter : IValueConverter
    {
        public EmptyTextConverter() : base() { }
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value as string;
            if (s != null) s = s.Trim();
            return !string.IsNullOrEmpty(s);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
