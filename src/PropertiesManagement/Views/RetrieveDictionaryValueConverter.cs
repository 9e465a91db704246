/*
 * Multi-binding converter that looks a string key up in a string-to-string dictionary; any missing
 * or unusable input yields null instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// MultiValueConverter that takes a key and a string dictionary and returns the value stored under that key.
    /// </summary>
    internal class RetrieveDictionaryValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Exactly two values are expected, key first and dictionary second; any other count
            // returns null.
            if (values == null || values.Length != 2)
            {
                return null;
            }

            string key = values[0] as string;
            IDictionary<string, string> container = values[1] as IDictionary<string, string>;
            // A blank key, a second value that is not a dictionary, or an absent key all give
            // null; for example, key "a" against {"b":"x"} returns null.
            if (string.IsNullOrWhiteSpace(key) || container == null || !container.ContainsKey(key))
            {
                return null;
            }

            return container[key];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The converter is one-way only: a binding that writes back throws.
            throw new NotImplementedException();
        }
    }
}
