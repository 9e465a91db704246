/*
 * A WPF value converter that shows the policy name Default as Defaultregel and turns it back into
 * Default when the value returns from the view.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.Config
{
    /// <summary>
    /// changes system pwd names to a local naming convention
    /// </summary>
    public class PwdPolicyNameConverter : IValueConverter
    {
        public PwdPolicyNameConverter()
        {
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // string.Equals compares ordinally and case-sensitively, so only the exact text
            // Default is replaced; other names, null and non-string values pass through unchanged.
            if (value is string pwdPolicyName)
            {
                // Im SME ist das Default-Policy auf Deutsch benannt (im Gegensatz zu normalen DMS-Servern)
                if (string.Equals(pwdPolicyName, "Default"))
                {
                    return "Defaultregel";
                }
                else
                {
                    return pwdPolicyName;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string pwdPolicyName)
            {
                // Reverses Convert, so a Default shown as Defaultregel comes back as Default.
                if (string.Equals(pwdPolicyName, "Defaultregel"))
                {
                    return "Default";
                }
                else
                {
                    return pwdPolicyName;
                }
            }
            return value;
        }

        #endregion IValueConverter Members
    }
}
