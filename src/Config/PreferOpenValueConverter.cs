/*
 * Converts a list of strings to and from one semicolon-separated string, and copies and compares
 * such lists for the config system. A null list maps to a null string and back to the caller's
 * default.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorroNix.Config
{
    internal class PreferOpenValueConverter : IConfigValueConverter<ObservableCollection<string>>
    {
        public PreferOpenValueConverter()
        {
        }

        public ObservableCollection<string> Clone(ObservableCollection<string> value)
        {
            if (value == null)
            {
                return null;
            }
            return new ObservableCollection<string>(value);
        }

        /// <summary>
        /// Compares the two lists without regard to order: equal counts and every element of a
        /// found in b. For example, [x, y] equals [y, x].
        /// </summary>
        public virtual bool Equal(ObservableCollection<string> a, ObservableCollection<string> b)
        {
            if ((object)a == (object)b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            return a.All(x => b.Contains(x));
        }

        public ObservableCollection<string> FromString(string value, ObservableCollection<string> defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            // Splitting on ';' means an entry that itself contains a semicolon comes back as two
            // entries.
            return new ObservableCollection<string>(value.Split(';'));
        }

        public string ToString(ObservableCollection<string> value)
        {
            if (value == null)
            {
                return null;
            }
            return string.Join(";", value);
        }
    }
}
