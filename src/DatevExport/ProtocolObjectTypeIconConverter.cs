/*
 * Turns a protocol entry Type into the file name of a 16x16 icon for WPF bindings, with one image
 * each for errors, warnings, success and information. Any other Type value gives an empty string
 * and a value that is not a Type gives null. ConvertBack returns null, so the conversion works in
 * one direction only.
 */
using MelnoTec.DATEVconnect.TypeWrapper;

namespace TorroNix.DatevExport
{
    public class ProtocolObjectTypeIconConverter : System.Windows.Data.IValueConverter
    {
        public ProtocolObjectTypeIconConverter() : base()
        {}
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Type)
            {
                Type type = (Type)value;
                switch (type)
                {
                    case Type.Error:
                        return "unloadall_16x16.png";
                    case Type.Warning:
                        return "warning_16x16.png";
                    case Type.Success:
                        return "close_16x16.png";
                    case Type.Information:
                        return "info_16x16.png";
                    default:
                        return string.Empty;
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
