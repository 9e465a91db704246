/*
 * Describes one selectable query field with its raw configuration string, type and enabled flag;
 * an empty ID picks a different icon from a metadata field with an ID.
 */
using MelnoTec.Common;
using MelnoTec.DMS;
using System;

namespace TorroNix.QueryItems
{
    public class QueryField : QueryFieldItem
    {
        private String m_Config;
        private String m_Type;
        /// <summary>
        /// New fields start enabled.
        /// </summary>
        private bool m_IsEnabled = true;

        public QueryField()
        {


        }

        public String Config
        {
            get { return m_Config; }
            set { m_Config = value; }
        }

        public String Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set { m_IsEnabled = value; }
        }

        public override string IconName
        {
            get 
            {
                return (string.IsNullOrEmpty(this.ID)) 
                    ? "DictIcon.gif"
                    : "MetadataIcon.gif";
            }
        }
    }
}
