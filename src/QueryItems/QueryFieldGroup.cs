/*
 * Folder node in the field tree holding child fields or subgroups; the special ID "-999" gets its
 * own icon.
 */
using System.Collections.Generic;

namespace TorroNix.QueryItems
{
    public class QueryFieldGroup : QueryFieldItem
    {

        /// <summary>
        /// Stays null until a list is assigned.
        /// </summary>
        private List<QueryFieldItem> m_Children;

        public QueryFieldGroup()
        {

        }

        public List<QueryFieldItem> Children
        {
            get { return m_Children; }
            set { m_Children = value; }
        }

        public override string IconName
        {
            get {


                return (this.ID == "-999")
                    ? "DossierFolderIcon.gif"
                    : "FolderIcon.gif";
            }
        }
    }
}
