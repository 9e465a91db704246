/*
 * Toolbar entry whose icon and label come from the parent ConfigModel's lock icon name and lock
 * text, re-raising the parent's change notifications under its own IconName and Name.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace TorroNix.Config
{
    class AcquireLockControlToolbarItem : ConfigControlToolbarItem
    {
        ConfigModel m_parent;

        public AcquireLockControlToolbarItem(ConfigModel parent)
        {
            m_parent = parent;
            // A weak subscription, so the parent's event does not keep this item alive.
            WeakEventManager<ConfigModel, PropertyChangedEventArgs>.AddHandler(m_parent, nameof(ConfigModel.PropertyChanged), M_parent_PropertyChanged);
        }

        void M_parent_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(m_parent.AcquireLockIconName))
            {
                RaisePropertyChanged(nameof(IconName));
            }
            if (e.PropertyName == nameof(m_parent.AcquireLockText))
            {
                RaisePropertyChanged(nameof(Name));
            }
        }

        public override String IconName
        {
            get { return m_parent.AcquireLockIconName; }
            // Writes are ignored; the value always comes from the parent.
            set {}
        }

        public override String Name
        {
            get { return m_parent.AcquireLockText; }
            set {}
        }
    }
}
