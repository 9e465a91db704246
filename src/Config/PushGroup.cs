/*
 * Maps one level of the pushed-config JSON onto a tree of named subgroups and values. The tree is
 * built by construction: child groups and values register themselves with their parent. LoadConfig
 * then walks the tree and hands each node the sub-dictionary stored under its name.
 */
using System.Collections.Generic;

namespace TorroNix.Config
{
    internal class PushGroup
    {
        /// <summary>
        /// The live dictionary from the parsed JSON, not a copy; changes made through it appear in
        /// the serialized output.
        /// </summary>
        private IDictionary<string, object> m_dict;

        private readonly List<PushGroup> m_groups = new List<PushGroup>();

        private readonly List<PushValue> m_values = new List<PushValue>();

        private string m_name;

        public IDictionary<string, object> Dictionary
        {
            get
            {
                return m_dict;
            }
            private set
            {
                m_dict = value;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public List<PushGroup> Groups => m_groups;

        public List<PushValue> Values => m_values;

        public PushGroup(string name)
        {
            Name = name;
        }

        public PushGroup(PushGroup parent, string name)
            : this(name)
        {
            // Registers the new group with its parent. A group must exist before LoadConfig runs,
            // or it is not bound.
            parent.Groups.Add(this);
        }

        internal void LoadConfig(IDictionary<string, object> values)
        {
            // Children get the entry stored under their name in this dictionary.
            Dictionary = values;
            foreach (PushGroup group in Groups)
            {
                IDictionary<string, object> grp;
                if (values.ContainsKey(group.Name))
                {
                    grp = values[group.Name] as IDictionary<string, object>;
                    group.LoadConfig(grp);
                }
                else
                {
                    // A missing key gets a new empty dictionary that is also inserted into values.
                    // The child then edits data that will be serialized, instead of a detached
                    // object.
                    Dictionary<string, object> empty = new Dictionary<string, object>();
                    values.Add(group.Name, empty);
                    group.LoadConfig(empty);
                }
            }
            foreach (PushValue value in Values)
            {
                if (values.ContainsKey(value.Name))
                {
                    value.LoadConfig(values[value.Name] as IDictionary<string, object>);
                }
                else
                {
                    // Values receive their own sub-dictionary in the same way as groups, creating
                    // it if it is missing.
                    Dictionary<string, object> empty2 = new Dictionary<string, object>();
                    values.Add(value.Name, empty2);
                    value.LoadConfig(empty2);
                }
            }
        }
    }
}
