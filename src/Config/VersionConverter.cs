using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TorroNix.Config
{
    /// <summary>
    /// Provide conversion from version numbers to <see cref="Visibility"/> values, where all levels
    /// starting from a certain version are visible and everything else is hidden.
    /// </summary>
    public class VersionConverter : IValueConverter
    {
        public VersionConverter() { }

        /// <summary>
        /// The minimum level that must be available for the control to be visible.
        /// </summary>
        public int MinVersion { get; set; }

        /// <summary>
        /// Only a boxed int counts as a version; null or any other type becomes -1, so the element
        /// is collapsed unless MinVersion is negative.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int v = -1;
            if (value != null && value.GetType() == typeof(int))
                v = (int)value;

            return v >= MinVersion ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The binding is one-way, so the returned 0 is never used as a visibility.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
