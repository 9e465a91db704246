/*
 * Converts a DateTime to true only when it lies strictly after midnight at the start of 1970; any
 * other value, including null, passes through unchanged in both directions.
 */
namespace TorroNix
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class DateToBoolConverter : IValueConverter
    {
        private static DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (value == null || value.GetType() != typeof(DateTime))
            {
                return value;
            }

            // The epoch itself and DateTime.MinValue both yield false, while one tick after the
            // epoch yields true.
            return ((DateTime)value).CompareTo(_epoch) > 0;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
