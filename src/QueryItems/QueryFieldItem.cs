/*
 * Base of the field tree nodes, giving them a name, an ID and an icon, and an ordering used when
 * they are sorted.
 */
using MelnoTec.Common;
using MelnoTec.DMS;
using System;

namespace TorroNix.QueryItems
{
  public abstract  class QueryFieldItem : IComparable<QueryFieldItem>
    {
        private String m_Name;
        private String m_ID;

        /// <summary>
        /// The translated label is read once, when the type is first used, and reused for all
        /// comparisons.
        /// </summary>
        internal static String normalSearchName = tr._("QU_Normalsearch");

        public String Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public String ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        /// <summary>
        /// Order of the checks: the normal-search entry comes first, then the "-999" entry, then
        /// groups before fields, and last an ordinal-free string comparison of names.
        /// </summary>
        public int CompareTo(QueryFieldItem other)
        {

            // "Normalsuche" is always first
            if (this.Name == normalSearchName && other.Name != normalSearchName)
            {
                return -1;
            }
            if (other.Name == normalSearchName && this.Name != normalSearchName)
            {
                return 1;
            }

            // "Freie Suche" is second
            if (this.ID == "-999" && other.ID != "-999")
            {
                return -1;
            }
            if (other.ID == "-999" && this.ID != "-999")
            {
                return 1;
            }

            // Folders are always first
            if (this is QueryFieldGroup && other is QueryField)
            {
                return -1;
            } 
            if (other is QueryFieldGroup && this is QueryField)
            {
                return 1;
            }

            // Rest: compare by name
            return this.Name.CompareTo(other.Name);
        } 

        public abstract String IconName
        {
            get;
        }
    }
}
