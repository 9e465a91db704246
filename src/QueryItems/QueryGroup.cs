/*
 * Turns a group of query components into one search expression by joining every child's expression
 * under a single AND or OR node; groups can nest because a group is itself a component.
 */
using System.Collections.Generic;
using System.Linq;
using TorroNix.FileView.Models;
using MelnoTec.DMS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorroNix.QueryItems
{
    class QueryGroup : QueryComponent
    {
        /// <summary>
        /// And and Or are aliases with the same values as AND and OR.
        /// </summary>
        public enum Operation { AND, OR, And = AND, Or = OR }

        private Operation m_op;
        private List<QueryComponent> m_children;

        public QueryGroup(Operation op)
        {
            m_op = op;
            m_children = new List<QueryComponent>();
        }

        public void AddComponent(QueryComponent qc)
        {
            m_children.Add(qc);
        }

        /// <summary>
        /// Builds the children's expressions recursively; every operation other than AND produces
        /// an Or node, and a group without children yields a node with an empty Inner list.
        /// </summary>
        public SearchExpression GetSearchExpression()
        {
            if (m_op == Operation.AND)
            {
                SearchExpression.And group = new SearchExpression.And();
                group.Inner.AddRange(m_children.Select(a=>a.GetSearchExpression()));
                return group;
            }
            else
            {
                SearchExpression.Or group = new SearchExpression.Or();
                group.Inner.AddRange(m_children.Select(a => a.GetSearchExpression()));
                return group;
            }
        }


    }
}
