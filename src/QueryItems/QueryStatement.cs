/*
 * Turns one field, operator and value row into a search expression. The value is parsed with
 * SearchExpression.Var.Process. Fields with an ID wrap the parsed value in a Metadata node that
 * carries the converted operator. Fields without an ID return the parsed value itself, negated
 * only for the NOT family. An empty value yields the parser's result for an empty string whatever
 * the field or operator.
 */
using System;
using System.Collections.Generic;
using MelnoTec.DMS;

namespace TorroNix.QueryItems
{
    class QueryStatement : QueryComponent
    {
        private QueryField m_field;
        private String m_value;
        private QueryStatementModel.Operator m_op;
        private Dictionary<string, string> m_fieldNames;

        public QueryStatement(QueryField field, String value, QueryStatementModel.Operator op, Dictionary<string, string> names)
        {
            this.m_field = field;
            this.m_value = value;
            this.m_op = op;
            this.m_fieldNames = names;
        }

        /// <summary>
        /// Three model operators share each of EQU and NOT, and anything not listed falls back to
        /// EQU.
        /// </summary>
        private SearchExpression.Operator Convert(QueryStatementModel.Operator op)
        {
            switch (op)
            {
                case QueryStatementModel.Operator.CONTAINS:
                case QueryStatementModel.Operator.EQUALS:
                case QueryStatementModel.Operator.IS:
                    return SearchExpression.Operator.EQU;
                                
                case QueryStatementModel.Operator.CONTAINS_NOT:
                case QueryStatementModel.Operator.IS_NOT:
                case QueryStatementModel.Operator.NOT:
                    return SearchExpression.Operator.NOT;
                case QueryStatementModel.Operator.GREATER:
                    return SearchExpression.Operator.GTR;
                case QueryStatementModel.Operator.GREATER_EQUAL:
                    return SearchExpression.Operator.GEQ;
                case QueryStatementModel.Operator.LESS:
                    return SearchExpression.Operator.LSS;
                case QueryStatementModel.Operator.LESS_EQUAL:
                    return SearchExpression.Operator.LEQ;
                default:
                    return SearchExpression.Operator.EQU;
            }
        }

        /// <summary>
        /// Parses an empty string with a null third argument, giving the expression used for rows
        /// with no value.
        /// </summary>
        private SearchExpression HasEmptyValue()
        {
            var debug = new Dictionary<String, SearchExpression>();
            return SearchExpression.Var.Process(String.Empty, ref debug, null, false, false);

        }

        public SearchExpression GetSearchExpression()
        {

            var debug = new Dictionary<String, SearchExpression>();

            if (String.IsNullOrEmpty(this.m_value))
            {
                return HasEmptyValue();
            }

            // Tab characters are removed and the cleaned text is stored back into the field, so
            // later calls see the cleaned value.
            this.m_value = this.m_value.Replace("\u0009", String.Empty);
            // The third argument is true only for IS and IS_NOT.
            SearchExpression expr = SearchExpression.Var.Process(this.m_value, ref debug, this.m_op == QueryStatementModel.Operator.IS || this.m_op == QueryStatementModel.Operator.IS_NOT, true, false);
            if (!String.IsNullOrEmpty(this.m_field.ID))
            {
                return new SearchExpression.Metadata()
                {
                    Key = this.m_field.ID,
                    KeyName = this.m_field.Name,
                    Value = expr,
                    Op = Convert(this.m_op)
                };
            }
            else
            {
                // Without a field ID only negation is applied; comparison operators such as GTR or
                // LSS have no effect here.
                if (Convert(this.m_op) == SearchExpression.Operator.NOT)
                {
                    return new SearchExpression.Not(expr);
                }

                return expr;
            }            
        }
    }
}
