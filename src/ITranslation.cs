// Translation catalog used by MelnoTec.Common.tr (tr.Instance); implemented by TranslationInstance and DebugTranslationInstance.
using System;
using System.Globalization;

namespace TorroNix
{
    public interface ITranslation
    {
        event EventHandler LanguageChanged;
        void SetCulture(CultureInfo cultureInfo);
        string Translate(string text);
        string Translate(string context, string text);
        string TranslatePluralString(string text, string pluralText, long n);
        string TranslatePluralString(string context, string text, string pluralText, long n);
    }
}
