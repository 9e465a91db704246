/*
 * Rewrites a string against the mask CKMask, swapping separator and currency characters between
 * their database form and a culture's form. Convert and ConvertToDb produce the database
 * characters, while ConvertBack and ConvertFromDb produce the culture's characters, all through
 * the private Convert. The static helpers create a new converter for each call. The culture is
 * Localization or, when that is null, TranslationManager.CurrentCulture, and a culture for which
 * MaskConstants.ConformsToDb returns true leaves the string unchanged.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Windows;
using System.Globalization;
using MelnoTec.Common;

namespace TorroNix
{
    public class LocalizedMaskedStringConverter : IValueConverter
    {
        public string CKMask
        {
            get;
            set;
        }

        public CultureInfo Localization
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            return Convert(str, true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            return Convert(str, false);
        }

        /// <summary>
        /// Walks the mask and the string in step. Each visible mask character consumes one input
        /// character: separator and currency positions replace it with the target form, and all
        /// others copy it. The escape character consumes nothing itself and makes the next mask
        /// position copy one input character as is. Invisible mask characters consume nothing, and
        /// input left over when the mask ends is appended unchanged.
        /// </summary>
        private string Convert(string str, bool toDb)
        {
            // Null, empty or whitespace input gives null, not an empty string.
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(CKMask))
            {
                return str;
            }

            CultureInfo currentCult = Localization ?? TranslationManager.CurrentCulture;

            if (MaskConstants.ConformsToDb(currentCult))
            {
                return str;
            }

            var tmp = new StringBuilder();

            var inEsc = false;
            char maskChar = '\0';
            int ixString = 0;

            for (int ixMask = 0; ixMask < CKMask.Length; ixMask++)
            {
                // Stops when the input runs out, so a longer mask never pads the output.
                if (ixString >= str.Length)
                {
                    break;
                }
                maskChar = CKMask[ixMask];
                if (inEsc)
                {
                    inEsc = false;
                    tmp.Append(str[ixString]);
                    ixString++;
                }
                else if (maskChar == MaskConstants.Escape)
                {
                    inEsc = true;
                }
                else if (MaskConstants.IsVisible(maskChar))
                {
                    if (maskChar == MaskConstants.MaskDecimalSeparator)
                    {
                        // The input character at this position is dropped and replaced without
                        // being checked.
                        tmp.Append(toDb ? MaskConstants.DbDecimalSeparator.ToString() : MaskConstants.LocalizedDecimalSeparator(currentCult));
                    }
                    else if (maskChar == MaskConstants.MaskDigitGroupSeparator)
                    {
                        tmp.Append(toDb ? MaskConstants.DbDigitGroupSeparator.ToString() : MaskConstants.LocalizedDigitGroupSeparator(currentCult));
                    }
                    else if (maskChar == MaskConstants.MaskTimeSeparator)
                    {
                        tmp.Append(toDb ? MaskConstants.DbTimeSeparator.ToString() : MaskConstants.LocalizedTimeSeparator(currentCult));
                    }
                    else if (maskChar == MaskConstants.MaskDateSeparator)
                    {
                        tmp.Append(toDb ? MaskConstants.DbDateSeparator.ToString() : MaskConstants.LocalizedDateSeparator(currentCult));
                    }
                    else if (maskChar == MaskConstants.MaskCurrencySign)
                    {
                        tmp.Append(toDb ? MaskConstants.DbCurrencySign.ToString() : MaskConstants.LocalizedCurrencySign(currentCult));
                    }
                    else
                    {
                        tmp.Append(str[ixString]);
                    }
                    ixString++;
                }
            }
            if (ixString < str.Length)
            {
                tmp.Append(str.Substring(ixString));
            }
            return tmp.ToString();
        }

        public static string ConvertToDb(string str, string ckMask, CultureInfo currentCulture)
        {
            return ConvertInt(true, str, ckMask, currentCulture);
        }

        public static string ConvertFromDb(string str, string ckMask, CultureInfo currentCulture)
        {
            return ConvertInt(false, str, ckMask, currentCulture);
        }

        private static string ConvertInt(bool toDb, string str, string ckMask, CultureInfo currentCulture = null)
        {
            var con = new LocalizedMaskedStringConverter()
            {
                CKMask = ckMask,
                Localization = currentCulture,
            };
            try
            {
                // Any exception is logged and gives an empty string, unlike the null that blank
                // input gives.
                return toDb ? con.Convert(str, null, null, null) as string : con.ConvertBack(str, null, null, null) as string;
            } catch (Exception e)
            {
                Logging.WriteException(e);
                return string.Empty;
            }
        }
    }
}
