/*
 * Keeps a pushed configuration as a JSON object together with its global config type. Load parses
 * the JSON into a nested dictionary and binds it to the PushGroup tree under RootGroup.
 * GetJsonString writes the current config type into that same dictionary and serializes all of it,
 * so keys that no group or value uses are kept. Load must run before GetJsonString, because the
 * root dictionary is only set during loading.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace TorroNix.Config
{
    internal class PushConfigManager
    {
        /// <summary>
        /// JSON key holding the config type as an integer at the root of the object.
        /// </summary>
        internal const string ConfigTypeName = "config_type";

        internal const string ValueName = "value";

        private PushGroup rootGroup;

        private GlobalConfigType configType;

        protected PushGroup RootGroup
        {
            get
            {
                return rootGroup;
            }
            private set
            {
                rootGroup = value;
            }
        }

        public GlobalConfigType ConfigType
        {
            get
            {
                return configType;
            }
            set
            {
                configType = value;
            }
        }

        internal PushConfigManager()
        {
            RootGroup = new PushGroup(string.Empty);
            // ClientOverwrite applies until a loaded JSON supplies another type.
            ConfigType = GlobalConfigType.ClientOverwrite;
        }

        internal void Load(string configString)
        {
            if (configString == null)
            {
                configString = string.Empty;
            }
            // Deserializing into ExpandoObject gives nested objects that can also be read as
            // string-keyed dictionaries, which is what PushGroup.LoadConfig expects.
            IDictionary<string, object> values = JsonConvert.DeserializeObject<ExpandoObject>(configString);
            if (values == null)
            {
                values = new Dictionary<string, object>();
            }
            if (values.ContainsKey("config_type"))
            {
                // A config_type that cannot be converted to an integer is ignored, so the previous
                // ConfigType is kept.
                try
                {
                    ConfigType = (GlobalConfigType)Convert.ToInt32(values["config_type"]);
                }
                catch
                {
                }
            }
            RootGroup.LoadConfig(values);
        }

        internal string GetJsonString()
        {
            if (RootGroup.Dictionary.ContainsKey("config_type"))
            {
                // The root dictionary is the one bound by Load, so this also updates the shared
                // data that the groups see.
                RootGroup.Dictionary["config_type"] = (int)ConfigType;
            }
            else
            {
                RootGroup.Dictionary.Add("config_type", (int)ConfigType);
            }
            return JsonConvert.SerializeObject(RootGroup.Dictionary);
        }
    }
}
