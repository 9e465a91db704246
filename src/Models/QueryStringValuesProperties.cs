using System.Collections.Generic;

namespace TorroNix.Models
{
    /// <summary>
    /// Properties für die Query-String-Values Eigenschaften
    /// </summary>
    public class QueryStringValuesProperties
    {
        public QueryStringValuesProperties()
        {
        }

        /// <summary>
        /// Returns true when valueToCheck is acceptable given the values already in use.
        /// </summary>
        public delegate bool CheckDelegate(string valueToCheck, IEnumerable<string> existingValues);

        /// <summary>
        /// Name des Werte
        /// </summary>
        public string ValueName
        {
            get;
            set;
        }

        /// <summary>
        /// Kriterien welche Werte gültig sind,<br />
        /// gibt true zurück wenn der Wert gültig ist ansosnten false
        /// </summary>
        public CheckDelegate Criteria
        {
            get;
            set;
        }

        /// <summary>
        /// Bereits bestehende Werte
        /// </summary>
        public string[] ExistingValues
        {
            get;
            set;
        }

        /// <summary>
        /// Der neue Wert
        /// </summary>
        public string NewValue
        {
            get;
            set;
        }

        /// <summary>
        /// Start der Auswahl des Wertes
        /// </summary>
        public int SelectionStart
        {
            get;
            set;
        }

        /// <summary>
        /// Anzahl des ausgewählten Wertes
        /// </summary>
        public int SelectionLength
        {
            get;
            set;
        }

        /// <summary>
        /// Prüft ob die Angabe der neuen Abfrage-/String-Werten gültig ist
        /// </summary>
        public static bool IsAllowedDisplayName(string newValue, IEnumerable<string> existingValues)
        {
            // Null, empty and whitespace-only names are refused.
            if (string.IsNullOrEmpty(newValue))
            {
                return false;
            }

            // The checks below run on the trimmed text, so leading and trailing spaces never
            // count.
            newValue = newValue.Trim();
            if (newValue.Length == 0)
            {
                return false;
            }

            foreach (var ch in newValue)
            {
                // Only letters, digits and inner spaces are allowed. Any punctuation makes the
                // name invalid.
                if (!char.IsLetterOrDigit(ch) && (ch != ' '))
                {
                    return false;
                }
            }

            // Duplicates are compared case-insensitively against the trimmed value, so " Abc "
            // clashes with "abc". A null list skips this check.
            if (existingValues != null)
            {
                foreach (var strName in existingValues)
                {
                    if (string.Compare(strName, newValue, true) == 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
