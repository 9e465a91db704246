/*
 * Formats a bound value as a short date string for display; null stays null. A DateTime is used
 * directly; any other value's text is parsed with the binding culture, allowing surrounding white
 * space. If parsing fails or throws, today's date is shown instead. ConvertBack always returns
 * null.
 */
using System;
using System.Windows.Data;

namespace TorroNix
{
    class DisplayDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                DateTime dateTime;
                if (value.GetType() == typeof(DateTime))
                {
                    dateTime = (DateTime)value;
                }
                else
                {
                    try
                    {
                        if (!DateTime.TryParse((string)value.ToString(), culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dateTime))
                        {
                            dateTime = DateTime.Now.Date;
                        }
                    }
                    catch
                    {
                        dateTime = DateTime.Now.Date;
                    }
                }
                // "d" is the short date pattern, taken from the current culture rather than the
                // binding culture passed in.
                return dateTime.ToString("d");
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
