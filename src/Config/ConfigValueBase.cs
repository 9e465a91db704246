using MelnoTec.Common;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace TorroNix.Config
{
    /// <summary>
    /// Base class for a config value element.
    /// </summary>
    abstract class ConfigValueBase : ViewModelBase
    {
        /// <summary>
        /// Type of the config item.
        /// </summary>
        private GlobalConfigType? m_configType;

        /// <summary>
        /// Constructor of the config value class.
        /// </summary>
        /// <param name="parent">Parent group.</param>
        /// <param name="name">Name of the value defs.</param>
        public ConfigValueBase(ConfigGroup parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
            // Registers itself in the parent's list during construction, so creating a value
            // already makes it part of the group.
            parent.Values.Add(this);
        }

        /// <summary>
        /// Parent group.
        /// </summary>
        public ConfigGroup Parent
        {
            get; 
            private set;
        }

        /// <summary>
        /// Name of the config value.
        /// </summary>
        public string Name
        {
            get; 
            private set; 
        }

        /// <summary>
        /// Type of the configuration value.
        /// </summary>
        public virtual GlobalConfigType GlobalConfigType
        {
            get
            {
                // A type read from the token takes precedence; without one the value follows its
                // group's type.
                return m_configType ?? this.Parent.GlobalConfigType;
            }
        }

        /// <summary>
        /// Can the config-type of the value changed?
        ///   NO  = Globale Konfiguration (nicht aenderbar)
        ///   YES = Globale Konfiguration (aenderbar)
        ///   YES = Server-Override (aenderbar)
        ///   Yes = Client Override ; (aenderbar)
        /// </summary>
        public virtual bool CanModify
        {
            get { return false; }
        }

        /// <summary>
        /// Load the config.
        /// </summary>
        /// <param name="token">token to load the values from.</param>
        public virtual void LoadConfig(JToken token)
        {
            // Reset first so a reload without a valid type falls back to the group instead of
            // keeping the previous type.
            m_configType = null;
            if (token != null)
            {
                try
                {
                    int? value = token.Value<int?>(AppConfig.CONFIGTYPE);
                    // Only numbers that are defined enum members are taken; for example 99 would
                    // be ignored and the group's type used.
                    if(value != null && Enumerable.Cast<int>(Enum.GetValues(typeof(GlobalConfigType))).Any(a => a == value.Value))
                        m_configType = (GlobalConfigType)value.Value;
                }
                catch(Exception ex)
                {
                    // A malformed type entry is logged and otherwise ignored, so loading continues
                    // with the group's type.
                    Logging.WriteException(ex);
                }
            }
        }
    }
}
