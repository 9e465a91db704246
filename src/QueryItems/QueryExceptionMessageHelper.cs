// User text for the error codes of the query parser (SearchException) and of the server's query check.
using MelnoTec.Common;

namespace TorroNix.QueryItems
{
    /// <summary>
    /// This maps the numeric codes to user texts. The message given with the code is used in only
    /// two ways: inside the text, or as the whole text for an unknown code.
    /// </summary>
    internal static class QueryExceptionMessageHelper
    {
        /// <summary>
        /// The message, when given, names the offending part (a character or a field).
        /// </summary>
        public static string GetMessage(int code, string message)
        {
            // The codes are matched exactly. Only -205, -208, -209 and -213 put the message into
            // their {0} placeholder; the other known codes ignore it.
            switch (code)
            {
                case -55: return tr._("An AND operator is missing a search term on both sides.");
                case -56: return tr._("An OR operator is missing a search term on both sides.");
                case -201: return tr._("A field name is invalid.");
                case -203: return tr._("The value of a field condition is invalid.");
                case -204: return tr._("A quoted phrase is placed inside a word.");
                case -205: return tr._("The character '{0}' is not allowed in a search term.", message);
                case -207: return tr._("A quoted phrase must not contain wildcards or word markers.");
                case -208: return tr._("The character '{0}' is not allowed before a quotation mark.", message);
                case -209: return tr._("The character '{0}' is not allowed after a quotation mark.", message);
                case -213: return tr._("The field '{0}' is unknown.", message);
                case -217: return tr._("A query must not consist of negated terms only.");
                case -221: return tr._("A field name is missing before ':'.");
                case -222: return tr._("A value is missing after ':'.");
                case -223: return tr._("A search term is invalid.");
                case -224: return tr._("A search term starts or ends with a character that is not allowed there.");
                default:
                    // An unknown code shows the given message unchanged, or the generic text with
                    // the number when there is no message. For example, -300 with no message names
                    // -300, while -300 with "Timeout" gives "Timeout".
                    return string.IsNullOrEmpty(message) ? tr._("The query is invalid (error {0}).", code) : message;
            }
        }
    }
}
