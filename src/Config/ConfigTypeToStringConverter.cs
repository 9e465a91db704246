/*
 * Turns a GlobalConfigType value into a translated label for WPF bindings; it only converts one
 * way.
 */
using MelnoTec.Common;
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.Config
{
    /// <summary>
    /// GlobalConfigType -> String converter
    /// </summary>
    public class ConfigTypeToStringConverter : IValueConverter
    {
        public ConfigTypeToStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The value must be a boxed GlobalConfigType.
                switch ((GlobalConfigType)value)
                {
                    case GlobalConfigType.ClientOverwrite:
                        return tr._("Client");
                    case GlobalConfigType.Server:
                        return tr._("Server");
                    // ServerOverwrite and any value not listed, including undefined numbers, show
                    // as "Global".
                    case GlobalConfigType.ServerOverwrite:
                    default:
                        return tr._("Global");
                }
            }

            // A null value gives null, so the bound text stays empty.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always gives null.
            return null;
        }
    }
}
