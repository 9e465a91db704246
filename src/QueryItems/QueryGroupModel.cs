/*
 * View model for a group header in the query editor: holds the AND/OR operator, the translated
 * operator labels and the parent group, and works out indentation from the nesting depth.
 */
using MelnoTec.Common;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TorroNix.QueryItems
{
    class QueryGroupModel : QuerySon, INotifyPropertyChanged
    {

        private QueryGroupModel m_Parent;
        private QueryGroup.Operation m_op;
        private Dictionary<QueryGroup.Operation, String> m_operators;

        public QueryGroupModel(QueryGroupModel parent)
        {
            // Goes through the property setter, but no handler can be attached yet, so the events
            // raised here reach nobody.
            this.Parent = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            var eh = PropertyChanged;
            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(name));
            }
        }

        public QueryGroupModel Parent 
        {
            get { return m_Parent; }
            set { 
                m_Parent = value;
                this.OnPropertyChanged("Parent");
                // Both offsets depend on Parent, so their bindings are told to refresh as well.
                this.OnPropertyChanged("ChildOffset");
                this.OnPropertyChanged("OwnOffset");
            }
        }

        public String Type
        {
            get
            {
                return "QueryGroupModel";
            }
        }

        public QueryGroup.Operation Op
        {
            get { return m_op; }
            set 
            { 
                m_op = value;
                this.OnPropertyChanged("Op");
            }
        }

        /// <summary>
        /// Built on first access and reused; it maps each operation to its translated label.
        /// </summary>
        public Dictionary<QueryGroup.Operation, String> Operators
        {
            get
            {
                if (m_operators == null)
                {
                    m_operators = new Dictionary<QueryGroup.Operation, string>();
                    m_operators.Add(QueryGroup.Operation.AND, tr._("QU_Query_And"));
                    m_operators.Add(QueryGroup.Operation.OR, tr._("QU_Query_Or"));
                }
                return this.m_operators;
            }
        }

        /// <summary>
        /// Static, so one indentation step is shared by every group model.
        /// </summary>
        static public int AddtitionalOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Adds one step per ancestor: with a step of 20, a root group is at 0, its child at 20 and
        /// a grandchild at 40.
        /// </summary>
        public int OwnOffset
        {
            get
            {
                if (Parent != null)
                {
                    int summand = Parent.OwnOffset + AddtitionalOffset;
                    return summand;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Children sit one step deeper than their group, so a root group with a step of 20 places
        /// its children at 20.
        /// </summary>
        public int ChildOffset
        {
            get 
            {
                return OwnOffset + AddtitionalOffset;
            }
        }



        public QueryGroupModel GetParent()
        {
            return this.Parent;
        }

        public void SetParent(QueryGroupModel qgm)
        {
            this.Parent = qgm;
            
        }
    }
}
