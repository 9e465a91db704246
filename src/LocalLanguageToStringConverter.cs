/*
 * Turns a language code into a display name for WPF bindings. The auto-select and debug entries
 * get fixed labels, and any other value gets the DisplayName of the CultureInfo it names. Null, or
 * a name CultureInfo rejects, gives null, and ConvertBack passes the value through unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;
using MelnoTec.Common;
using System.Globalization;

namespace TorroNix
{
    public class LocalLanguageToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    var str = value.ToString();
                    if (str == TranslationManager.AutoSelectLanguage) {
                        return MelnoTec.Common.tr._("Auto Detect");
                    }
                    if (str == TranslationManager.DebugLanguage) {
                        return "Debug";
                    }

                    var cultureInfo = new CultureInfo(str);
                    return cultureInfo?.DisplayName;
                }
                catch { }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
