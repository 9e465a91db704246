/*
 * Forms a tree of named config groups and values that is filled from a JSON token. Each group adds
 * itself to its parent's Groups when constructed. LoadConfig walks the tree and hands each child
 * group and value the sub-token whose key is its Name. GlobalConfigType is resolved per group,
 * falling back along the parent chain when a group's token gives no valid value.
 */
using MelnoTec.Common;
using DevExpress.Mvvm;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Config
{
    internal abstract class ConfigGroup
    {
        private List<ConfigGroup> _Groups = new List<ConfigGroup>();
        private List<ConfigValueBase> _Values = new List<ConfigValueBase>();

        private GlobalConfigType? _GlobalConfigType;

        public ConfigGroup(IGroupParent parent, String name)
        {
            this.Name = name;
            this.Parent = parent;

            parent.Groups.Add(this);
        }

        public List<ConfigGroup> Groups => _Groups;

        public List<ConfigValueBase> Values => _Values;

        public GlobalConfigType GlobalConfigType
        {
            get
            {
                if (_GlobalConfigType != null)
                    return _GlobalConfigType.Value;

                return Parent.GlobalConfigType;
            }
        }

        private String _Name;
        public String Name
        {
            get => _Name;
            private set => _Name = value;
        }

        private IGroupParent _Parent;
        public IGroupParent Parent
        {
            get => _Parent;
            private set => _Parent = value;
        }

        public virtual void LoadConfig(JToken token)
        {
            _GlobalConfigType = null;

            try
            {
                int? configType = token?.Value<int?>(@"GlobalConfigType");

                // Only numbers matching a defined GlobalConfigType member are kept; for example,
                // 99 with no such member leaves the field null, so the getter inherits from
                // Parent. A value that can't be read as an int throws, is logged, and also falls
                // back.
                if (configType != null && Enum.GetValues(typeof(GlobalConfigType)).Cast<int>().Any(a => a == configType.Value))
                    _GlobalConfigType = (GlobalConfigType)configType.Value;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }

            foreach (var group in Groups)
                group.LoadConfig(token?[group.Name]);

            foreach (var config in Values)
                config.LoadConfig(token?[config.Name]);
        }
    }
}
