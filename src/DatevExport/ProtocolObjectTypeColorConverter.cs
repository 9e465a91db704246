/*
 * Turns a protocol entry Type into a color name for WPF bindings: errors and warnings become red,
 * information becomes blue, success becomes green and any other value becomes black. Values that
 * are not a Type give null, and ConvertBack returns null, so the conversion works in one direction
 * only.
 */
using MelnoTec.DATEVconnect.TypeWrapper;

namespace TorroNix.DatevExport
{
    public class ProtocolObjectTypeColorConverter : System.Windows.Data.IValueConverter
    {
        public ProtocolObjectTypeColorConverter() : base()
        {}
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Type)
            {
                Type type = (Type)value;
                switch (type)
                {
                    case Type.Error:
                    case Type.Warning:
                        return "red";
                    case Type.Information:
                        return "blue";
                    case Type.Success:
                        return "green";
                    default:
                        return "black";
                }
            }
            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
