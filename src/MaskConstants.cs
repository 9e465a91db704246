// Characters of the program's input masks (MaskConstants, Access-style: 0 9 # L ? & C A a, separators . , : / $, case < > |, escape \) and their DevExpress "Simple" mask equivalents (DxMaskConstants).
using System.Globalization;

namespace TorroNix
{
    public static class MaskConstants
    {
        public const char Escape = '\\';
        public const char Placeholder = '_';
        public const char MaskDecimalSeparator = '.';
        public const char MaskDigitGroupSeparator = ',';
        public const char MaskTimeSeparator = ':';
        public const char MaskDateSeparator = '/';
        public const char MaskCurrencySign = '$';

        // Stored values keep the mask's own separator characters.
        public const char DbDecimalSeparator = MaskDecimalSeparator;
        public const char DbDigitGroupSeparator = MaskDigitGroupSeparator;
        public const char DbTimeSeparator = MaskTimeSeparator;
        public const char DbDateSeparator = MaskDateSeparator;
        public const char DbCurrencySign = MaskCurrencySign;

        private const string InputChars = "09#L?&CAa";

        /// <summary>
        /// Characters with a meaning in a program mask (all others are literals).
        /// </summary>
        public const string CKSpecialChars = InputChars + ".,:/$<>|\\";

        /// <summary>
        /// Characters a literal must be escaped for in a DevExpress mask.
        /// </summary>
        public const string DxSpecialChars = InputChars + ".,:/$<>|\\";

        /// <summary>
        /// True for the positions the user types into.
        /// </summary>
        public static bool AcceptsInput(char c) => InputChars.IndexOf(c) >= 0;

        /// <summary>
        /// True for mask characters that take a position in the value (all but the case switches).
        /// </summary>
        public static bool IsVisible(char c) => c != '<' && c != '>' && c != '|';

        public static string LocalizedDecimalSeparator(CultureInfo culture) => (culture ?? CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator;
        public static string LocalizedDigitGroupSeparator(CultureInfo culture) => (culture ?? CultureInfo.CurrentCulture).NumberFormat.NumberGroupSeparator;
        public static string LocalizedTimeSeparator(CultureInfo culture) => (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.TimeSeparator;
        public static string LocalizedDateSeparator(CultureInfo culture) => (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.DateSeparator;
        public static string LocalizedCurrencySign(CultureInfo culture) => (culture ?? CultureInfo.CurrentCulture).NumberFormat.CurrencySymbol;

        /// <summary>
        /// True when the culture writes all separators as they are stored, so values need no conversion.
        /// </summary>
        public static bool ConformsToDb(CultureInfo culture) =>
            LocalizedDecimalSeparator(culture) == DbDecimalSeparator.ToString() && LocalizedDigitGroupSeparator(culture) == DbDigitGroupSeparator.ToString()
            && LocalizedTimeSeparator(culture) == DbTimeSeparator.ToString() && LocalizedDateSeparator(culture) == DbDateSeparator.ToString()
            && LocalizedCurrencySign(culture) == DbCurrencySign.ToString();
    }

    public static class DxMaskConstants
    {
        public const string Escape = "\\";
        public const string MaskDigit = "0";
        public const string MaskDigitOrSpace = "9";
        public const string MaskDigitOrSign = "#";
        public const string MaskLetter = "L";
        public const string MaskLetterUpperCase = ">L|";
        public const string MaskLetterLowerCase = "<L|";
        public const string MaskOptionalLetter = "?";
        public const string MaskOptionalLetterUpperCase = ">?|";
        public const string MaskOptionalLetterLowerCase = "<?|";
        public const string MaskCharacter = "&";
        public const string MaskCharacterUpperCase = ">&|";
        public const string MaskCharacterLowerCase = "<&|";
        public const string MaskOptionalCharacter = "C";
        public const string MaskOptionalCharacterUpperCase = ">C|";
        public const string MaskOptionalCharacterLowerCase = "<C|";
        public const string MaskLetterOrDigit = "A";
        public const string MaskLetterOrDigitUpperCase = ">A|";
        public const string MaskLetterOrDigitLowerCase = "<A|";
        public const string MaskOptionalLetterOrDigit = "a";
        public const string MaskOptionalLetterOrDigitUpperCase = ">a|";
        public const string MaskOptionalLetterOrDigitLowerCase = "<a|";
    }
}
