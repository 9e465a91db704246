/*
 * Binds one setting of type T to a property of a JsonConfig's object, found by reflection. It
 * reads the property through the value converter when constructed and writes every real change
 * straight back into that object. A string-array property named UserConfiguredOptions on the same
 * object lists which value properties the user has set. The UserConfigured property adds this
 * property's name to that list or removes it. The class only changes the in-memory object and
 * never calls the config's Save itself.
 */
using MelnoTec.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TorroNix.Config
{
    internal class JsonConfigFileValue<T> : FileConfigValue<T>
    {
        private JsonConfig m_config;
        private PropertyInfo m_ValuePropertyInfo;
        private PropertyInfo m_UserConfiguredOptionsProperty;

        public JsonConfigFileValue(ConfigGroup parent, string propertyName, JsonConfig config, T defaultValue = default(T), IConfigValueConverter<T> valConv = null) : base(parent, propertyName, defaultValue, valConv)
        {
            m_config = config;
            // Both lookups are by name on the runtime type (the value property's without regard to
            // case), so a missing property gives null. A missing value property only skips
            // loading, while a missing options array makes every option read as not user-configured.
            var type = config.ObjInstance.GetType();
            m_ValuePropertyInfo = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            m_UserConfiguredOptionsProperty = type.GetProperty("UserConfiguredOptions");
            LoadValue();
        }

        protected override void InternalSetValue(T newValue)
        {
            // Only a real change writes to the config object and raises ConfigValue. During
            // LoadValue, a stored value equal to the default therefore neither touches the object
            // nor raises the event.
            if (!Equal(m_value, newValue))
            {
                m_value = newValue;
                m_ValuePropertyInfo.SetValue(m_config.ObjInstance, newValue);
                RaisePropertyChanged("ConfigValue");
            }
        }

        protected override bool UserConfigured
        {
            // Matching uses the property's declared name from reflection, not the constructor
            // argument, so the case of propertyName does not matter here.
            get => GetConfiguredValues().Contains(m_ValuePropertyInfo.Name);
            set
            {
                // GetConfiguredValues returns a fresh copy, so an add or remove takes effect only
                // when SetConfiguredValues writes a new array back. The Contains checks keep each
                // name in the list once and skip writes that change nothing.
                var currentValues = GetConfiguredValues();
                if (value)
                {
                    if (!currentValues.Contains(m_ValuePropertyInfo.Name))
                    {
                        currentValues.Add(m_ValuePropertyInfo.Name);
                        SetConfiguredValues(currentValues);
                    }
                }
                else if (currentValues.Contains(m_ValuePropertyInfo.Name))
                {
                    currentValues.Remove(m_ValuePropertyInfo.Name);
                    SetConfiguredValues(currentValues);
                }
            }
        }

        protected override void LoadValue()
        {
            // Starting from a copy of the default means a missing property, a null stored value or
            // a failed conversion all leave the default in place.
            m_value = m_valConv.Clone(m_defValue);
            if (m_ValuePropertyInfo != null)
            {
                try
                {
                    if (m_ValuePropertyInfo.GetValue(m_config.ObjInstance) is object data && data != null)
                    {
                        // The stored object is converted through its string form. For example, an
                        // int property holding 5 is passed to the converter as "5".
                        var val = m_valConv.FromString(data.ToString(), m_value);
                        InternalSetValue(val);
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        protected override void ForceDefaultValue()
        {
            // Unlike InternalSetValue, this raises no ConfigValue event. The field and the config
            // object each get their own clone, so they never share one mutable default.
            if (!m_valConv.Equal(m_value, DefaultValue))
            {
                m_value = m_valConv.Clone(DefaultValue);
                m_ValuePropertyInfo.SetValue(m_config.ObjInstance, m_valConv.Clone(DefaultValue));
            }
        }

        private IList<string> GetConfiguredValues()
        {
            try
            {
                if (m_UserConfiguredOptionsProperty != null)
                {
                    // A null value, a value that is not a string[], or any exception all give an
                    // empty list.
                    if (m_UserConfiguredOptionsProperty.GetValue(m_config.ObjInstance) as string[] is string[] data && data != null)
                    {
                        return new List<string>(data);
                    }
                }
            }
            catch { }
            return new List<string>();
        }

        private void SetConfiguredValues(IList<string> userConfiguredValues)
        {
            try
            {
                if (m_UserConfiguredOptionsProperty != null)
                {
                    string[] newValues;
                    // A null list is written as an empty array, not as null.
                    if (userConfiguredValues != null)
                    {
                        newValues = userConfiguredValues.ToArray();
                    }
                    else
                    {
                        newValues = new string[0];
                    }
                    m_UserConfiguredOptionsProperty.SetValue(m_config.ObjInstance, newValues);
                }
            }
            catch { }
        }
    }
}
