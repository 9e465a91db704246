namespace TorroNix
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class DateConverter : IValueConverter
    {
        /// <summary>A clever replacement of DateTime.Today.
        /// Do not clutter the WPF GUI with useless unclear dates.
        /// If the day has expired, then do not display the expired date in the user interface,
        /// but _nothing_.
        /// </summary>
        /// <param name="value">the day which may be in the past</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns>nothing or today or a day in the future. Never a day in the past.</returns>
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null and non-DateTime values pass through; a boxed nullable DateTime with a value
            // arrives as DateTime.
            if (value == null || value.GetType() != typeof(DateTime))
            {
                return value;
            }

            DateTime d = (DateTime)value;
            // Compared against midnight today, so any time today stays visible; yesterday 23:59
            // becomes null.
            if (d < DateTime.Now.Date)
            {
                return null;
            }

            return d;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // No reverse mapping: the value is returned as is.
            return value;
        }
    }
}
