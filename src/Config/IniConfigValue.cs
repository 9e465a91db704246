/*
 * Binds one typed configuration value to a key in a section of an INI configuration. A converter
 * turns the value to and from its string form. The value is read when the object is built, and
 * each effective change is written straight back to the INI value. Whether the user set the key
 * explicitly is kept in a JSON string list under a UserConfigured key in the same section. Missing
 * sections and keys are created on demand when written.
 */
using MelnoTec.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Config
{
    internal class IniConfigValue<T> : FileConfigValue<T>
    {
        // Ini key (per section) listing the keys the user has set explicitly, as a JSON array.
        private const string CONF_USER_CONFIGURED = "UserConfigured";
        private IniConfig m_config;
        private string m_iniSection;
        private string m_iniKey;

        public IniConfigValue(ConfigGroup parent, string name, IniConfig conf, string iniSection, string iniKey, T defaultValue = default, IConfigValueConverter<T> valConv = null) : base(parent, name, defaultValue, valConv)
        {
            m_config = conf;
            m_iniSection = iniSection;
            m_iniKey = iniKey;
            LoadValue();
        }

        protected override void InternalSetValue(T newValue)
        {
            // Writes and notifies only when the value actually changes, so setting the same value
            // again causes no INI write and no PropertyChanged event.
            if (!Equal(m_value, newValue))
            {
                m_value = newValue;
                GetIniValue(m_iniSection, m_iniKey).Value = m_valConv.ToString(newValue);
                RaisePropertyChanged(nameof(Value));
            }
        }

        protected override bool UserConfigured
        {
            get
            {
                // Each access re-reads and parses the JSON list, for example ["Port","Host"], so
                // the flag always reflects the current INI content.
                IList<string> configuredValues = GetConfiguredValues();
                return configuredValues.Contains(m_iniKey);
            }
            set
            {
                IList<string> configuredValues = GetConfiguredValues();
                if (value)
                {
                    // The list is written back only when membership changes, which avoids creating
                    // the UserConfigured key without need.
                    if (!configuredValues.Contains(m_iniKey))
                    {
                        configuredValues.Add(m_iniKey);
                        SetConfiguredValues(configuredValues);
                    }
                }
                else
                {
                    if (configuredValues.Contains(m_iniKey))
                    {
                        configuredValues.Remove(m_iniKey);
                        SetConfiguredValues(configuredValues);
                    }
                }
            }
        }

        protected override void LoadValue()
        {
            // Starts from a copy of the default, so a missing section or key, a null string or a
            // parse exception all leave the default in place.
            m_value = m_valConv.Clone(m_defValue);
            if (m_config.Sections.HasSection(m_iniSection) && m_config.Sections[m_iniSection].HasValue(m_iniKey))
            {
                try
                {
                    string newVal = m_config.Sections[m_iniSection][m_iniKey].Value;
                    if (newVal != null)
                    {
                        // The current value is passed to the converter as its fallback for strings
                        // it cannot convert.
                        T newVal2 = m_valConv.FromString(newVal, m_value);
                        if (!Equal(m_value, newVal2))
                        {
                            m_value = newVal2;
                            // A parsed value that differs from the default is written back in the
                            // converter's own string form, which normalizes the stored text.
                            m_config.Sections[m_iniSection][m_iniKey].Value = m_valConv.ToString(newVal2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Conversion errors are logged, not thrown, so one bad entry does not stop the
                    // configuration from loading.
                    Logging.WriteException(ex);
                }
            }
        }

        protected override void ForceDefaultValue()
        {
            // Resets the value and its INI string only if they differ from the default; this path
            // raises no change notification.
            if (!m_valConv.Equal(m_value, DefaultValue))
            {
                m_value = m_valConv.Clone(DefaultValue);
                GetIniValue(m_iniSection, m_iniKey).Value = m_valConv.ToString(DefaultValue);
            }
        }

        private IList<string> GetConfiguredValues()
        {
            try
            {
                var val = GetIniValue(m_iniSection, CONF_USER_CONFIGURED);
                if (!string.IsNullOrEmpty(val.Value))
                {
                    // JSON that deserializes to null gives an empty list; any parse failure is
                    // swallowed and also ends with an empty list.
                    return JsonConvert.DeserializeObject<List<string>>(val.Value) ?? new();
                }
            }
            catch
            {
            }
            return new List<string>();
        }

        private void SetConfiguredValues(IList<string> userConfiguredValues)
        {
            try
            {
                var val = GetIniValue(m_iniSection, CONF_USER_CONFIGURED);
                // Serialization or write failures are ignored, so the flag may not be persisted.
                val.Value = JsonConvert.SerializeObject(userConfiguredValues);
            }
            catch
            {
            }
        }

        private IniConfig.ConfigValue GetIniValue(string sectionName, string valueName)
        {
            IniConfig.ConfigSection section;
            // Creates the section and then the key if they are missing, so callers always get a
            // writable value, at the cost of adding empty entries to the INI.
            if (m_config.Sections.HasSection(sectionName))
            {
                section = m_config.Sections[sectionName];
            }
            else
            {
                section = new IniConfig.ConfigSection(sectionName);
                m_config.Sections.Add(sectionName, section);
            }
            IniConfig.ConfigValue val;
            if (section.HasValue(valueName))
            {
                val = section[valueName];
            }
            else
            {
                val = new IniConfig.ConfigValue(valueName);
                section.Add(valueName, val);
            }
            return val;
        }
    }
}
