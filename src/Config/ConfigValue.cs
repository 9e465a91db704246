using MelnoTec.Common;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml.Serialization;

namespace TorroNix.Config
{
    /// <summary>
    /// Base class for config value.
    /// </summary>
    abstract class ConfigValue<T> : ConfigValueBase, IModelSource<T>
    {
        /// <summary>
        /// The config's default value.
        /// </summary>
        private T m_defValue;

        /// <summary>
        /// The config's value.
        /// </summary>
        private T m_value;

        /// <summary>
        /// Constructor of the object.
        /// </summary>
        /// <param name="parent">Parent group.</param>
        /// <param name="name">Name of the value.</param>
        /// <param name="defValue">Default value</param>
        public ConfigValue(ConfigGroup parent, string name, T defValue) : base(parent, name)
        {
            m_defValue = defValue;
            // Until LoadConfig runs, the value equals the default passed to the constructor.
            m_value = m_defValue;
        }

        /// <summary>
        /// The config value.
        /// </summary>
        public virtual T Value
        {
            get { return m_value; }
            set 
            {
                // Default empty setter
                // Override if needed
            }
        }

        /// <summary>
        /// The config default value.
        /// </summary>
        public virtual T DefaultValue
        {
            get { return m_value; }
        }

        /// <summary>
        /// Read the value from a token object.
        /// </summary>
        /// <param name="token">token</param>
        /// <returns>value to use in the config.</returns>
        protected virtual T ParseValue(JToken token)
        {
            T value = m_defValue;
            // A missing token or missing value key yields the constructor default rather than
            // default(T).
            if (token != null && token[AppConfig.VALUE] != null)
            {
                try
                {
                    value = token.Value<T>(AppConfig.VALUE);
                }
                catch(Exception ex)
                {
                    // If conversion fails, the value is logged and falls back to the constructor
                    // default.
                    Logging.WriteException(ex);
                }
            }
            return value;
        }

        /// <summary>
        /// Load the configuration value.
        /// </summary>
        /// <param name="token">token to load the values from.</param>
        public sealed override void LoadConfig(JToken token)
        {
            // Old values are captured before loading so change notifications fire only for values
            // that actually differ.
            T oldDef = this.DefaultValue;
            T oldValue = this.Value;
            // The base type is loaded before parsing so that overrides of ParseValue and
            // LoadConfigValue see the current type.
            base.LoadConfig(token);
            m_value = ParseValue(token);

            // Runs after m_value is set, so extensions can adjust it or read further fields from
            // the same token.
            LoadConfigValue(token);

            if (false == this.Equal(oldDef, this.DefaultValue))
                this.RaisePropertyChanged("DefaultValue");

            if (false == this.Equal(oldValue, this.Value))
                this.RaisePropertyChanged("Value");
        }

        /// <summary>
        /// A implementation can load more stuff from the token.
        /// </summary>
        /// <param name="token">The token.</param>
        protected virtual void LoadConfigValue(JToken token)
        {

        }

        /// <summary>
        /// Compare A and B.
        /// </summary>
        /// <param name="a">Object A</param>
        /// <param name="b">Object B</param>
        /// <returns>If both object are equal returns true.</returns>
        public virtual bool Equal(T a, T b)
        {
            // All comparisons go through one shared converter instance per T.
            return Singleton<DefaultConfigValueConverter<T>, DefaultConfigValueConverter<T>>.Instance.Equal(a, b);
        }

        /// <summary>
        /// Create a copy of the value.
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>Copy of the value</returns>
        public virtual T Clone(T value)
        {
            // Value types and String values can simply be returned
            if (typeof(T).IsValueType || typeof(T) == typeof(string))
                return value;

            // If T implements ICloneable, use it
            if (value is ICloneable)
                return (T)((ICloneable)value).Clone();

            // Is the value null? If yes, we cannot find a type to use for cloning, simply return it (= null)...
            if (value == null)
                return value;

            // Use (de)serialization to create a clone
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
