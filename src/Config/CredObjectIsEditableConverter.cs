/*
 * Converts a credential object into a flag for the view: true only for an API-key credential with
 * no source name, false for any other value including null; converting back returns null.
 */
using System;
using System.Windows.Data;
using MelnoTec.DMS.ClientPlugin.API.Credentials;

namespace TorroNix.Config
{
    internal class CredObjectIsEditableConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ICredentialObject credObject)
            {
                return credObject.Type == CredentialObjectType.ApiKey && string.IsNullOrEmpty(credObject.SourceName);
            }

            return false;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
