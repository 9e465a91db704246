/*
 * Maps a credential type to a pack URI of a 16x16 icon for WPF bindings; input that is not a
 * credential type yields null, and converting back always returns null.
 */
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using System;
using System.Windows.Data;

namespace TorroNix.Config
{
    public class CredentialObjectTypeIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is CredentialObjectType t)
            {
                switch (t)
                {
                    case CredentialObjectType.Basic:
                        return "pack://application:,,,/TorroNix;component/Resources/Icons/login_16x16.png";
                    case CredentialObjectType.Bearer:
                        return "pack://application:,,,/TorroNix;component/Resources/Icons/clienthoneycombtoken_16x16.png";
                    case CredentialObjectType.ApiKey:
                        return "pack://application:,,,/TorroNix;component/Resources/Icons/token_16x16.png";
                    case CredentialObjectType.ClientCertificate:
                        return "pack://application:,,,/TorroNix;component/Resources/Icons/key_16x16.png";
                    // Undefined and any value outside the listed cases share the basic login icon,
                    // so every credential type value gets an image.
                    case CredentialObjectType.Undefined:
                    default:
                        return "pack://application:,,,/TorroNix;component/Resources/Icons/login_16x16.png";
                }
            }

            // Null lets the binding show no image when the bound value is not a credential type,
            // for example when it is null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
