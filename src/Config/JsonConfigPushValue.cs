/*
 * Holds one pushed setting of type T and mirrors it as a string in a client configuration
 * dictionary under ClientConfig.Key. LoadConfig keeps a reference to that dictionary and either
 * reads the value from it or seeds the key with the current value. The Value setter then writes
 * each change into the same dictionary and raises ConfigValue. The setter relies on LoadConfig
 * having stored a non-null dictionary first.
 */
using MelnoTec.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TorroNix.Config
{
    internal class JsonConfigPushValue<T> : PushValue, IModelSource<T>
    {
        private T m_value;
        private T m_DefaultValue;
        IConfigValueConverter<T> m_ValueConverter;
        IDictionary<String, Object> m_clientConfig;

        public JsonConfigPushValue(PushGroup parent, String name, T defaultValue = default(T), IConfigValueConverter<T> valConv = null) : base(parent, name)
        {
            m_DefaultValue = defaultValue;
            // Without a converter, the shared default converter for T is used.
            m_ValueConverter = valConv ?? Singleton<DefaultConfigValueConverter<T>, DefaultConfigValueConverter<T>>.Instance;
            m_value = m_ValueConverter.Clone(m_DefaultValue);
        }

        internal override void LoadConfig(IDictionary<String, Object> dictionary)
        {
            m_clientConfig = dictionary;
            try
            {
                if (dictionary != null)
                {
                    if (dictionary.ContainsKey(ClientConfig.Key))
                    {
                        if (dictionary[ClientConfig.Key] is Object data && data != null)
                        {
                            // Parsing falls back to the default, not to the current value. If
                            // parsing throws, the exception is swallowed and m_value stays as it
                            // was.
                            m_value = m_ValueConverter.FromString(data.ToString(), m_DefaultValue);
                        }
                    }
                    else
                    {
                        // A missing key is seeded with the current value, so after loading the
                        // dictionary holds an entry for this setting.
                        dictionary.Add(ClientConfig.Key, m_ValueConverter.ToString(m_value));
                    }
                }
            }
            catch 
            { 
            }
        }

        public T Value 
        {
            get => m_value;
            set
            {
                if (!Equal(m_value, value))
                {
                    // The value is stored as a clone, so later changes to the caller's object do
                    // not silently alter the stored setting.
                    m_value = Clone(value);
                    String strVal = m_ValueConverter.ToString(m_value);
                    if (m_clientConfig.ContainsKey(ClientConfig.Key))
                    {
                        m_clientConfig[ClientConfig.Key] = strVal;
                    }
                    else
                    {
                        m_clientConfig.Add(ClientConfig.Key, strVal);
                    }
                    RaisePropertyChanged("ConfigValue");
                }
            }
        }

        public T DefaultValue { get => m_DefaultValue; }

        public bool CanModify => true;

        public bool Equal(T a, T b) => m_ValueConverter.Equal(a, b);

        /// <summary>
        /// Value types and strings are returned as they are, because copying them already gives
        /// independence. An ICloneable value uses its own Clone. Anything else is copied by a JSON
        /// round trip.
        /// </summary>
        public T Clone(T value)
        {
            if(typeof(T).IsValueType || typeof(T) == typeof(String) || value == null)
            {
                return value;
            }
            else if (value is ICloneable c)
            {
                return (T)c.Clone();
            }
            //This is very expensive
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
