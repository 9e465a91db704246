// Converts a parsed query in place between the form the user sees and the form the server's query version expects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelnoTec.DMS;

namespace TorroNix.QueryItems
{
    internal static class SearchExpressionHelper
    {
        /// <summary>
        /// toDisplay true turns a stored (server) query into the visible form, false the visible
        /// form into the server form: status values are exchanged between label and state key
        /// (states: label to key), and servers without date-time comparison get date values only.
        /// </summary>
        public static void ConvertExpression(SearchExpression expr, SearchExpressionVersion version, IDictionary<string, QueryField> fields, IDictionary<string, string> states, bool toDisplay)
        {
            switch (expr)
            {
                case SearchExpression.And and:
                    and.Inner.ForEach(a => ConvertExpression(a, version, fields, states, toDisplay));
                    break;
                case SearchExpression.Or or:
                    or.Inner.ForEach(a => ConvertExpression(a, version, fields, states, toDisplay));
                    break;
                case SearchExpression.Not not:
                    ConvertExpression(not.Inner, version, fields, states, toDisplay);
                    break;
                case SearchExpression.Metadata meta when meta.Value is SearchExpression.Var value:
                    string text = value.Text?.Trim().Trim('"');
                    string converted = null;
                    if (meta.Key == "%STATE" && states != null && text != null)
                    {
                        converted = toDisplay
                            ? states.FirstOrDefault(a => string.Equals(a.Value, text, StringComparison.OrdinalIgnoreCase) && a.Value.Length > 0).Key
                            : states.TryGetValue(text, out string key) && key.Length > 0 ? key : null;
                    }
                    else if (!toDisplay && version < SearchExpressionVersion.WithDateTimeComparison && fields != null
                        && fields.TryGetValue(meta.Key ?? string.Empty, out QueryField field) && string.Equals(field.Type, "datetime", StringComparison.OrdinalIgnoreCase)
                        && DateTime.TryParseExact(text, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        converted = date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    }
                    if (converted != null && converted != text)
                    {
                        var parts = new Dictionary<string, SearchExpression>();
                        meta.Value = SearchExpression.Var.Process(converted, ref parts, value.WordSearch, true, false);
                    }
                    break;
            }
        }
    }
}
