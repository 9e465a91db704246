/*
 * WPF value converter giving the display text of auth entity models, one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.Config
{
    public class AuthEntityDisplayConverter : IValueConverter
    {
        public AuthEntityDisplayConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UserAuthEntityModel m)
            {
                // An empty display name, or one equal to the name, shows just the name; display
                // name "Admin" with name "adm" gives "Admin (adm)".
                if (String.IsNullOrEmpty(m.DisplayName) || String.Equals(m.DisplayName, m.Name)) return m.Name;
                return m.DisplayName + " (" + m.Name + ")";
            }
            // Any other AuthEntityModelBase shows its Name; null or other values give an empty
            // string.
            if (value is AuthEntityModelBase m_) return m_.Name;
            return String.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion back is not supported and always yields null.
            return null;
        }
    }
}
