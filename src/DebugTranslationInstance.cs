using MelnoTec.Common;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorroNix
{
    /// <summary>
    /// Debug localization instance. Builds ROT13-scrambled output. Only for testing/development/debugging purposes.
    /// </summary>
    class DebugTranslationInstance : ITranslation
    {
        internal DebugTranslationInstance()
        {
        }

        public event EventHandler LanguageChanged;

        public void SetCulture(CultureInfo cultureInfo)
        {
            // Ignores the requested culture and only notifies listeners so they re-read their
            // texts.
            if (LanguageChanged != null) 
                LanguageChanged(this, null);
        }

        /// <summary>
        /// Transforms languages 
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string Translate(string text)
        {
            // Null, empty and whitespace-only input is returned as is.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var sb = new StringBuilder();
            var IsBetweenTags = false;

            // Characters inside angle brackets, including the brackets, are copied unchanged so
            // markup keeps working.
            foreach (var c in text)
            {
                char correctedChar = c;
                int k = 13;
                if (c == '<')
                {
                    IsBetweenTags = true;
                }
                else
                {
                    if (c == '>')
                    {
                        IsBetweenTags = false;
                    }
                    else
                    {
                        // char.IsLetter is also true for non-ASCII letters such as umlauts; they
                        // pass through unchanged because they match neither branch.
                        if (!IsBetweenTags && char.IsLetter(c))
                        {
                            var asciiValue = Convert.ToInt32(c);

                            if (char.IsLower(c))
                            {
                                // character is a-z
                                asciiValue = (c > (char)('m')) ? asciiValue - k : asciiValue + k;
                            }
                            else
                            {
                                if (char.IsUpper(c))
                                {
                                    // A-Z
                                    asciiValue = c > (char)('M') ? asciiValue - k : asciiValue + k;
                                }
                            }

                            correctedChar = Convert.ToChar(asciiValue);
                        }
                    }
                }
                
                sb.Append(char.ToString(correctedChar));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The context contains additional information that is used to translate the string
        /// </summary>
        /// <param name="context"></param>
        /// <param name="text"></param>
        /// <returns>Translation of the string</returns>
        public string Translate(string context, string text)
        {
            // Context and plural form are ignored; only the singular text is scrambled.
            return this.Translate(text);
        }

        /// <summary>
        /// The plural translation depends on the value of n
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pluralText">The translation in plural form</param>
        /// <param name="n">The value for n defines the form that is used for the translation</param>
        /// <returns></returns>
        public string TranslatePluralString(string text, string pluralText, long n)
        {
            return this.Translate(text);
        }

        /// <summary>
        /// The plural translation depends on the value of n
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pluralText">The translation in plural form</param>
        /// <param name="n">The value for n defines the form that is used for the translation</param>
        /// <returns></returns>
        public string TranslatePluralString(string context, string text, string pluralText, long n)
        {
            return this.Translate(text);
        }
    }
}
