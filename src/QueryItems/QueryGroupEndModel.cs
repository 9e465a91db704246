/*
 * Marks the end of a query group in the editor's list, taking its indentation from the owning
 * group and raising change notifications so bound views re-indent when the owner changes.
 */
using MelnoTec.Common;
using System;
using System.ComponentModel;

namespace TorroNix.QueryItems
{
    class QueryGroupEndModel : QuerySon, INotifyPropertyChanged
    {
        private QueryGroupModel m_parent;

        /// <summary>
        /// The constructor sets the field directly, so no change events fire during construction.
        /// </summary>
        public QueryGroupEndModel(QueryGroupModel parent)
        {
            this.m_parent = parent;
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

        public String Type
        {
            get { return "QueryGroupEndModel"; }
        }

        // Calculate offset due to nesting for cosmetics
        public int Offset
        {
            get
            {
                return Parent.ChildOffset;
            }
        }

        public int LineOffset
        {
            get
            {
                return Parent.ChildOffset;
            }
        }

        public QueryGroupModel Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                // Offset and LineOffset derive from Parent, so all three names are raised together
                // after a change.
                m_parent = value;
                this.OnPropertyChanged("Offset");
                this.OnPropertyChanged("Parent");
                this.OnPropertyChanged("LineOffset");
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
