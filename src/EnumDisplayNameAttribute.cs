/*
 * Attribute that carries a display name for an enum field, which EnumDescriptionTypeConverter
 * reads; the setter allows the name to change after construction.
 */
using System;
using System.Windows;

using TorroNix.Config;

namespace TorroNix
{
    public class EnumDisplayNameAttribute : Attribute
    {
        private string m_sDisplayName;

        public EnumDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName
        {
            get { return m_sDisplayName; }
            set { m_sDisplayName = value; }
        }
    }
}
