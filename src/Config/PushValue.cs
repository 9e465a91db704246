/*
 * Abstract base for one named setting in the pushed-config tree. The constructor adds the value to
 * its parent group, and the parent later calls LoadConfig with the dictionary stored under the
 * value's name.
 */
using System.Collections.Generic;
using DevExpress.Mvvm;

namespace TorroNix.Config
{
    internal abstract class PushValue : ViewModelBase
    {
        private PushGroup m_parent;

        private string m_name;

        public PushGroup Parent
        {
            get
            {
                return m_parent;
            }
            private set
            {
                m_parent = value;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            private set
            {
                m_name = value;
            }
        }

        /// <summary>
        /// The parent must not be null, because the value adds itself to parent.Values.
        /// </summary>
        public PushValue(PushGroup parent, string name)
        {
            Parent = parent;
            Name = name;
            parent.Values.Add(this);
        }

        /// <summary>
        /// Receives the live sub-dictionary, which PushGroup creates empty when the key is missing.
        /// Subclasses read and write their data through it.
        /// </summary>
        internal abstract void LoadConfig(IDictionary<string, object> dictionary);
    }
}
