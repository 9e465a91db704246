/*
 * Converts the ConfigPreviewType enum to and from its name for the config store.
 */
using System;
using Newtonsoft.Json;

namespace TorroNix.Config
{
    internal class PreviewTypeValueConverter : IConfigValueConverter<ConfigPreviewType>
    {
        public PreviewTypeValueConverter()
        {
        }

        public ConfigPreviewType Clone(ConfigPreviewType value)
        {
            // Copies the value by serializing it to JSON and deserializing it again.
            return JsonConvert.DeserializeObject<ConfigPreviewType>(JsonConvert.SerializeObject(value));
        }

        public bool Equal(ConfigPreviewType a, ConfigPreviewType b)
        {
            return a == b;
        }

        public ConfigPreviewType FromString(string value, ConfigPreviewType defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            // Unknown or unparsable text falls back to the supplied default, the same as null.
            if (Enum.TryParse<ConfigPreviewType>(value, out var result))
            {
                return result;
            }
            return defaultValue;
        }

        public string ToString(ConfigPreviewType value)
        {
            // The "G" format writes the member name, for example, so that Enum.TryParse above can
            // read it back.
            return value.ToString("G");
        }
    }
}
