/*
 * Turns a TimeSpan into one translated, pluralised amount in its largest non-zero unit, for
 * display bindings. Any other value, and every conversion back, gives null.
 */
using MelnoTec.Common;
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix
{
    public class TimeSpanToStringConverter : IValueConverter
    {
        public TimeSpanToStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value?.GetType() != typeof(TimeSpan))
            {
                return null;
            }
            TimeSpan ts = (TimeSpan)value;
            string val;
            // Whole days are shown as weeks when divisible by seven: 14 days gives 2 weeks, 10
            // days gives 10 days, and 1 day 5 hours gives 1 day. Smaller units are dropped, and a
            // span under one minute falls through to seconds, so zero gives 0 seconds.
            if (ts.Days > 0)
            {
                if (ts.Days % 7 == 0)
                {
                    val = tr.P_(@"Time_Weeks", @"Time_WeekSingular", ts.Days / 7, ts.Days / 7);
                }
                else
                {
                    val = tr.P_(@"Time_Days", @"Time_DaySingular", ts.Days, ts.Days);
                }
            }
            else if (ts.Hours > 0)
            {
                val = tr.P_(@"Time_Hours", @"Time_HourSingular", ts.Hours, ts.Hours);
            }
            else if (ts.Minutes > 0)
            {
                val = tr.P_(@"Time_Minutes", @"Time_MinuteSingular", ts.Minutes, ts.Minutes);
            }
            else
            {
                val = tr.P_(@"Time_Seconds", @"Time_SecondSingular", ts.Seconds, ts.Seconds);
            }
            return val;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
