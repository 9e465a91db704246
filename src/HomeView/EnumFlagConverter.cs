/*
 * Binding converter that reports whether the bound enum value has the flag named by the converter
 * parameter; converting back throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace TorroNix.HomeView
{
    public class EnumFlagConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Enum enumValue = value as Enum;

            // The parameter text is parsed as a member name of the bound value's own enum type, so
            // the value must be a non-null enum.
            Enum targetValue = (Enum)Enum.Parse(value.GetType(),
                        parameter==null? null:parameter.ToString());

            return enumValue.HasFlag(targetValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
