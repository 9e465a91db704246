/*
 * Converts LanguageSettings to and from JSON text. Cloning is a serialize and deserialize round
 * trip, and equality compares only the two language strings, ignoring AdditionalData.
 */
using MelnoTec.Common;
using Newtonsoft.Json;
using System.Data.Common;

namespace TorroNix.Config
{
    internal class LanguageSettingsValueConverter : IConfigValueConverter<LanguageSettings>
    {
        public LanguageSettingsValueConverter() 
        {
        }

        public LanguageSettings Clone(LanguageSettings value) => JsonConvert.DeserializeObject<LanguageSettings>(JsonConvert.SerializeObject(value));
        
        public bool Equal(LanguageSettings a, LanguageSettings b)
        {
            if (object.ReferenceEquals(a, b))
                return true;

            if (a == null || b == null)
                return false;

            return a.PushedClientLanguage == b.PushedClientLanguage && a.ApplicationLanguage == b.ApplicationLanguage;
        }

        public LanguageSettings FromString(string value, LanguageSettings defaultValue)
        {
            // Only a null string yields the default. Any other text, including an empty one, goes
            // straight to the JSON parser.
            if (value == null)
                return defaultValue;

            return JsonConvert.DeserializeObject<LanguageSettings>(value);
        }

        public string ToString(LanguageSettings value) => JsonConvert.SerializeObject(value);
    }
}
