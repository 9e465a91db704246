// One condition row of the query generator: field, operator and value, with the input control built for the field's type.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.DMS;

namespace TorroNix.QueryItems
{
    /// <summary>
    /// One row of a query group. Setting Field determines the type, the operators offered and the
    /// input control. Dependent properties are announced through PropertyChanged, so bindings
    /// follow changes.
    /// </summary>
    class QueryStatementModel : QuerySon, INotifyPropertyChanged
    {
        public enum Operator
        {
            CONTAINS,
            CONTAINS_NOT,
            EQUALS,
            IS,
            IS_NOT,
            NOT,
            GREATER,
            GREATER_EQUAL,
            LESS,
            LESS_EQUAL
        }

        /// <summary>
        /// The version decides whether datetime fields keep their time part.
        /// </summary>
        private readonly SearchExpressionVersion m_version;
        /// <summary>
        /// The factory may be null, in which case InputControl stays null.
        /// </summary>
        private readonly InputControlFactory m_factory;
        private QueryGroupModel m_parent;
        private QueryField m_field;
        private Operator m_op;
        private string m_text = string.Empty;
        private DateTime? m_date;
        /// <summary>
        /// The control built for the current field; it is removed from the factory before a new one
        /// replaces it.
        /// </summary>
        private FrameworkElement m_inputControl;

        public QueryStatementModel(SearchExpressionVersion version, QueryGroupModel parent, QueryField field, InputControlFactory factory)
        {
            m_version = version;
            m_factory = factory;
            m_parent = parent;
            // Going through the setter builds the control and picks an operator. A null field
            // leaves m_field null, the type Default, the operator at its default value CONTAINS,
            // and no control.
            Field = field;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One event is raised per name, in the order given.
        /// </summary>
        private void OnPropertyChanged(params string[] names)
        {
            foreach (string name in names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Type => "QueryStatementModel";

        public QueryGroupModel Parent
        {
            get { return m_parent; }
            set
            {
                m_parent = value;
                // Offset comes from the parent's ChildOffset, so it changes together with Parent.
                OnPropertyChanged(nameof(Parent), nameof(Offset));
            }
        }

        /// <summary>
        /// A row without a parent has offset 0.
        /// </summary>
        public int Offset => Parent?.ChildOffset ?? 0;

        public QueryGroupModel GetParent() => Parent;

        public void SetParent(QueryGroupModel qgm) => Parent = qgm;

        /// <summary>
        /// Choosing another field rebuilds the input control; a field of another type clears the value.
        /// </summary>
        public QueryField Field
        {
            get { return m_field; }
            set
            {
                // A null field or the same field is ignored: nothing is rebuilt and no events are
                // raised.
                if (value == null || value == m_field)
                    return;
                // The old type has to be read before m_field changes, because QueryType is derived
                // from it.
                QueryStatementQueryType oldType = QueryType;
                m_field = value;
                // A change of type clears the value; for example, moving from a date field to a
                // text field empties Text and Date. Moving between two text fields keeps the
                // value.
                if (QueryType != oldType)
                {
                    m_text = string.Empty;
                    m_date = null;
                    IsInitialTime = false;
                }
                // The operator is kept if the new type still offers it. Otherwise the first
                // offered key replaces it; for example, a text row with CONTAINS changed to a date
                // field gets an operator from the date list.
                if (!Operators.ContainsKey(m_op))
                    m_op = Operators.Keys.First();
                if (m_inputControl != null)
                    m_factory?.RemoveEntry(m_inputControl);
                m_inputControl = m_factory?.GetControl(this);
                // m_text, m_date and m_op may have changed without their setters, so Text, Date
                // and Op are announced here as well.
                OnPropertyChanged(nameof(Field), nameof(QueryType), nameof(Operators), nameof(Op), nameof(Text), nameof(Date), nameof(InputControl), nameof(Width));
            }
        }

        public QueryStatementQueryType QueryType
        {
            get
            {
                if (m_field == null)
                    return QueryStatementQueryType.Default;
                // The "%STATE" ID is tested first, so that field is State whatever its Type says.
                if (m_field.ID == "%STATE")
                    return QueryStatementQueryType.State;
                // Type is compared without regard to case, and a null Type counts as empty, which
                // gives Default.
                switch ((m_field.Type ?? string.Empty).ToLowerInvariant())
                {
                    case "date":
                    case "calendardate":
                        return QueryStatementQueryType.Date;
                    case "datetime":
                        // Before WithDateTimeComparison, datetime fields are treated as plain
                        // dates without a time.
                        return m_version >= SearchExpressionVersion.WithDateTimeComparison ? QueryStatementQueryType.DateTime : QueryStatementQueryType.Date;
                    case "selection":
                    case "relationselection":
                        return QueryStatementQueryType.Selection;
                    case "bool":
                    case "yesno":
                        return QueryStatementQueryType.YesNo;
                    default:
                        return QueryStatementQueryType.Default;
                }
            }
        }

        /// <summary>
        /// The operators offered for the field's type, with their labels.
        /// </summary>
        public Dictionary<Operator, string> Operators
        {
            get
            {
                // Each call builds a new dictionary with fresh labels.
                var ops = new Dictionary<Operator, string>();
                switch (QueryType)
                {
                    case QueryStatementQueryType.Date:
                    case QueryStatementQueryType.DateTime:
                        ops.Add(Operator.EQUALS, tr._("equals"));
                        ops.Add(Operator.NOT, tr._("not"));
                        ops.Add(Operator.GREATER, tr._("after"));
                        ops.Add(Operator.GREATER_EQUAL, tr._("on or after"));
                        ops.Add(Operator.LESS, tr._("before"));
                        ops.Add(Operator.LESS_EQUAL, tr._("on or before"));
                        break;
                    case QueryStatementQueryType.Default:
                        ops.Add(Operator.CONTAINS, tr._("contains"));
                        ops.Add(Operator.CONTAINS_NOT, tr._("contains not"));
                        ops.Add(Operator.IS, tr._("is"));
                        ops.Add(Operator.IS_NOT, tr._("is not"));
                        break;
                    // State, Selection and YesNo fields only offer IS and IS_NOT.
                    default:
                        ops.Add(Operator.IS, tr._("is"));
                        ops.Add(Operator.IS_NOT, tr._("is not"));
                        break;
                }
                return ops;
            }
        }

        public Operator Op
        {
            get { return m_op; }
            set
            {
                // The setter does not check the value against Operators.
                m_op = value;
                OnPropertyChanged(nameof(Op));
            }
        }

        /// <summary>
        /// The value as entered; date values in the display format (dd.MM.yyyy[ HH:mm:ss]).
        /// </summary>
        public string Text
        {
            get { return m_text; }
            set
            {
                // Null is stored as empty. Value mirrors Text, so it is announced too.
                m_text = value ?? string.Empty;
                OnPropertyChanged(nameof(Text), nameof(Value));
            }
        }

        public DateTime? Date
        {
            get { return m_date; }
            set
            {
                m_date = value;
                // The text follows the row's DatePattern and uses the invariant culture, so dots
                // and colons are fixed and the hours run 00–23. Clearing Date also empties Text.
                m_text = value?.ToString(DatePattern, CultureInfo.InvariantCulture) ?? string.Empty;
                OnPropertyChanged(nameof(Date), nameof(Text), nameof(Value));
            }
        }

        /// <summary>
        /// The pattern is read at the time of the call, so it follows the current field type.
        /// </summary>
        private string DatePattern => QueryType == QueryStatementQueryType.DateTime ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy";

        /// <summary>
        /// The value handed to the search expression.
        /// </summary>
        public string Value => Text;

        /// <summary>
        /// True while Text holds a date taken from an existing query, which the date control parses.
        /// </summary>
        public bool IsInitialTime { get; set; }

        /// <summary>
        /// The system dates (creation, modification, ...) lie in the past; user date fields may lie in the future.
        /// </summary>
        public bool CanDateBeInFuture => !(m_field?.ID?.StartsWith("%") ?? false);

        /// <summary>
        /// This is null when there is no factory or no field.
        /// </summary>
        public FrameworkElement InputControl => m_inputControl;

        /// <summary>
        /// Width the value column needs for this row's input control.
        /// </summary>
        public int Width
        {
            get
            {
                // Each type has a fixed width; State, Selection and YesNo share 160.
                switch (QueryType)
                {
                    case QueryStatementQueryType.Date: return 110;
                    case QueryStatementQueryType.DateTime: return 150;
                    case QueryStatementQueryType.Default: return 200;
                    default: return 160;
                }
            }
        }

        /// <summary>
        /// Builds the row for a field condition or a plain search term of a parsed query; isNot negates it.
        /// </summary>
        public static QueryStatementModel Convert(SearchExpressionVersion version, QueryGroupModel parent, IDictionary<string, QueryField> fields,
            SearchExpression expression, bool isNot, Dictionary<string, string> fieldNames, InputControlFactory factory)
        {
            // A Metadata expression supplies the key, the operator and the value. A bare Var has
            // no metadata, so its key is null and its operator EQU.
            var meta = expression as SearchExpression.Metadata;
            var value = (meta != null ? meta.Value : expression) as SearchExpression.Var;
            QueryField field = null;
            if (meta?.Key != null)
                fields.TryGetValue(meta.Key, out field);
            if (field == null)
                fields.TryGetValue(string.Empty, out field);

            var model = new QueryStatementModel(version, parent, field, factory);
            SearchExpression.Operator op = meta?.Op ?? SearchExpression.Operator.EQU;
            if (model.QueryType == QueryStatementQueryType.Date || model.QueryType == QueryStatementQueryType.DateTime)
            {
                // A negated date condition becomes the opposite comparison instead of a flag. For
                // example, NOT applied to GTR gives LEQ, shown as "on or before".
                if (isNot)
                    op = Negate(op);
                // EQU and any operator not listed here become EQUALS.
                model.Op = op == SearchExpression.Operator.NOT ? Operator.NOT : op == SearchExpression.Operator.GTR ? Operator.GREATER
                    : op == SearchExpression.Operator.GEQ ? Operator.GREATER_EQUAL : op == SearchExpression.Operator.LSS ? Operator.LESS
                    : op == SearchExpression.Operator.LEQ ? Operator.LESS_EQUAL : Operator.EQUALS;
                model.IsInitialTime = true;
            }
            else
            {
                // The XOR makes two negations cancel: a NOT operator inside a negated context
                // yields IS or CONTAINS.
                bool not = isNot ^ (op == SearchExpression.Operator.NOT);
                // Whole-word values and all non-Default types use IS or IS_NOT; other text values
                // use CONTAINS or CONTAINS_NOT.
                bool word = value?.WordSearch == true || model.QueryType != QueryStatementQueryType.Default;
                model.Op = word ? (not ? Operator.IS_NOT : Operator.IS) : (not ? Operator.CONTAINS_NOT : Operator.CONTAINS);
            }
            // Whitespace is trimmed first, then trailing '*' and '$', then quotes. For example,
            // "abc$*" becomes "abc", while a quoted "\"abc*\"" becomes "abc*", because the closing
            // quote shields the star.
            model.Text = (value?.Text ?? string.Empty).Trim().TrimEnd('*', '$').Trim('"');
            // Both patterns are tried. On success, the Date setter rewrites Text in the row's
            // pattern, so a date-only text in a DateTime row gets a midnight time. On failure,
            // Text keeps the raw string and Date stays null.
            if (model.IsInitialTime && DateTime.TryParseExact(model.Text, new[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                model.Date = date;
            return model;
        }

        private static SearchExpression.Operator Negate(SearchExpression.Operator op)
        {
            // Each comparison maps to its complement: GTR and LEQ swap, GEQ and LSS swap, NOT
            // becomes EQU, and everything else (EQU) becomes NOT.
            switch (op)
            {
                case SearchExpression.Operator.GTR: return SearchExpression.Operator.LEQ;
                case SearchExpression.Operator.GEQ: return SearchExpression.Operator.LSS;
                case SearchExpression.Operator.LSS: return SearchExpression.Operator.GEQ;
                case SearchExpression.Operator.LEQ: return SearchExpression.Operator.GTR;
                case SearchExpression.Operator.NOT: return SearchExpression.Operator.EQU;
                default: return SearchExpression.Operator.NOT;
            }
        }
    }
}
