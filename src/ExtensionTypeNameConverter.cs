/*
 * WPF converter that maps a file-extension string to the type name from
 * FileTypeNames.GetNameForExtension. Any non-string value gives null, and ConvertBack always
 * returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using MelnoTec.Common;

namespace TorroNix
{
    public class ExtensionTypeNameConverter : IValueConverter
    {
        public ExtensionTypeNameConverter() : base() { }
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is an exact type check; a null value has no type, so null is returned without
            // calling the lookup.
            if (value?.GetType() != typeof(string))
            {
                return null;
            }

            return FileTypeNames.GetNameForExtension(value.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
