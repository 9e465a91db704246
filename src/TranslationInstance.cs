/*
 * Selects a UI language for the program and translates strings through gettext catalogs loaded
 * from embedded resources. TranslationManager works out the wanted language: the server-pushed
 * setting comes first, then the local setting, then the OS UI culture. It maps that language onto
 * a supported culture and hands it to the translation instance held in tr.Instance, creating and
 * publishing a TranslationInstance when none is usable. TranslationInstance caches one catalog per
 * culture and tracks the current one. When a new culture is set, it also switches the thread
 * cultures and raises LanguageChanged. Its Translate methods work only after a SetCulture call has
 * succeeded, and the default language uses a pass-through catalog instead of a resource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TorroNix.Config;
using MelnoTec.Common;
using NGettext;

namespace TorroNix
{
    /// <summary>
    /// SetCulture and the Translate methods share _lock. LoadCulture and TranslationsAvailable take
    /// no lock of their own; they run either inside SetCulture or on a new instance before
    /// SelectLanguage publishes it.
    /// </summary>
    internal class TranslationInstance : ITranslation
    {
        private readonly object _lock = new object();

        /// <summary>
        /// Created lazily by LoadCulture and keyed by CultureInfo equality. Only successful loads
        /// are stored, so a culture that failed is tried again on every later request.
        /// </summary>
        private Dictionary<CultureInfo, ICatalog> _catalogs;
        /// <summary>
        /// Stays null until the first successful SetCulture, and every Translate overload throws
        /// while it is null.
        /// </summary>
        private ICatalog _currentCatalog;
        internal CultureInfo CurrentCulture { get; private set; }
        private EventHandler _languageChanged;

        internal string SelectedLanguage => CurrentCulture?.Name;

        public event EventHandler LanguageChanged
        {
            // Lock-free subscribe: it reads the delegate, builds the combined one and swaps it in
            // only if no other thread changed the field in between; otherwise it retries with the
            // newer value.
            add
            {
                EventHandler handler2;
                EventHandler langauge = _languageChanged;
                do
                {
                    handler2 = langauge;
                    EventHandler value2 = (EventHandler)Delegate.Combine(handler2, value);
                    langauge = System.Threading.Interlocked.CompareExchange(ref _languageChanged, value2, handler2);
                } while (langauge != handler2);
            }
            // Same retry loop as add, using Delegate.Remove so that concurrent unsubscribes are
            // not lost.
            remove
            {
                EventHandler handler2;
                EventHandler langauge = _languageChanged;
                do
                {
                    handler2 = langauge;
                    EventHandler value2 = (EventHandler)Delegate.Remove(handler2, value);
                    langauge = System.Threading.Interlocked.CompareExchange(ref _languageChanged, value2, handler2);
                } while (langauge != handler2);
            }
        }

        /// <summary>
        /// Load attempts happen under _lock, so two callers cannot race on the catalog cache or the
        /// current culture.
        /// </summary>
        public void SetCulture(CultureInfo cultureInfo)
        {
            lock (_lock)
            {
                CultureInfo culture = cultureInfo;

                // A null argument means "keep what is set": with a culture already active nothing
                // happens, and only the very first call falls back to the default language.
                if (culture == null )
                {
                    if(CurrentCulture != null)
                        return;

                    culture = new CultureInfo(TranslationManager.DefaultLanguage);
                }

                // Setting the same culture again neither reloads the catalog nor raises
                // LanguageChanged.
                if (culture.Equals(CurrentCulture))
                    return;

                cultureInfo = culture;

                bool result = LoadCulture(cultureInfo);

                // Parent fallback: for "fr-CA" with no resource, "fr-CA" is in the
                // specific-culture list, so "fr" is tried and becomes the current culture if it
                // loads. A neutral culture such as "fr" is not in that list, so no parent is tried
                // for it.
                if (!result)
                {
                    var availableCultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
                    if (availableCultures.Contains(cultureInfo))
                    {
                        if (LoadCulture(cultureInfo.Parent))
                        {
                            cultureInfo = cultureInfo.Parent;
                            result = true;
                        }
                    }
                }

                if(result)
                {
                    CurrentCulture = cultureInfo;
                    // The lookup cannot miss, because LoadCulture added this key when it returned
                    // true.
                    _currentCatalog = _catalogs[CurrentCulture];

                    // The calling thread's formatting and resource culture follow the selection as
                    // well.
                    CultureInfo.CurrentCulture = cultureInfo;
                    CultureInfo.CurrentUICulture = cultureInfo;

                    // Raised with null event args while _lock is still held; handlers run on this
                    // thread and may call Translate, because the monitor is reentrant.
                    _languageChanged?.Invoke(this, null);
                }
                else
                {
                    // After a failure the previous culture and catalog remain in effect.
                    Logging.WriteError("Culturetranslation for " + cultureInfo.EnglishName + " is missing or broken!");
                }
            }
        }

        /// <summary>
        /// Looks up a message in the current catalog. It throws InvalidOperationException if no
        /// culture has been set successfully.
        /// </summary>
        public string Translate(string text)
        {
            lock(_lock)
            {
                if (_currentCatalog == null)
                    throw new InvalidOperationException();

                return _currentCatalog.GetString(text);
            }
        }

        /// <summary>
        /// Same as Translate(text), but the lookup is restricted to the given message context.
        /// </summary>
        public string Translate(string context, string text)
        {
            lock (_lock)
            {
                if (_currentCatalog == null)
                    throw new InvalidOperationException();

                return _currentCatalog.GetParticularString(context, text);
            }
        }

        /// <summary>
        /// Lets the catalog choose between singular and plural for the count n; the pass-through
        /// catalog uses n == 1 as the only singular case.
        /// </summary>
        public string TranslatePluralString(string text, string pluralText, long n)
        {
            lock (_lock)
            {
                if (_currentCatalog == null)
                    throw new InvalidOperationException();

                return _currentCatalog.GetPluralString(text, pluralText, n);
            }
        }

        public string TranslatePluralString(string context, string text, string pluralText, long n)
        {
            lock (_lock)
            {
                if (_currentCatalog == null)
                    throw new InvalidOperationException();

                return _currentCatalog.GetParticularPluralString(context, text, pluralText, n);
            }
        }

        /// <summary>
        /// Check, if any translation is available. If <paramref name="lang"></paramref> is set, check, if a translation is available for the given language.
        /// </summary>
        internal bool TranslationsAvailable(CultureInfo lang = null)
        {
            // A null or empty cache means nothing has loaded yet, even when a specific culture is
            // asked about.
            if (_catalogs == null || _catalogs.Any() == false)
                return false;
            return (lang == null) || _catalogs.ContainsKey(lang);
        }

        /// <summary>
        /// Returns true when a catalog for the culture is cached or was just loaded; null input and
        /// missing resources give false.
        /// </summary>
        internal bool LoadCulture(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                return false;

            if (_catalogs == null)
                _catalogs = new Dictionary<CultureInfo, ICatalog>();

            // A cached catalog is reused without reading the resource again.
            if (_catalogs.ContainsKey(cultureInfo))
                return true;

            ICatalog catalog = LoadResource(cultureInfo);
            if (catalog != null)
            {
                _catalogs.Add(cultureInfo, catalog);
            }
            else
            {
                Logging.WriteWarn("Localization for " + cultureInfo.EnglishName + " not found.");
            }

            return catalog != null;
        }

        private ICatalog LoadResource(CultureInfo ci)
        {
            // Matching is by two-letter language name, so "de-AT" or "de-CH" also get the
            // pass-through catalog and need no resource.
            if (TranslationManager.IsDefaultCulture(ci))
            {
                return new NoOpCatalog();
            }

            string fileName = GetTranslationFile(ci);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            // The resource is looked up by the culture's full name, for example "fr-FR". A missing
            // or zero-length stream gives null, and LoadCulture then logs a warning.
            using(Stream stream = Helper.GetResourceFileAsStream("TorroNix.Translation", ci.Name))
            {
                if (stream == null || stream.Length == 0)
                    return null;

                return new Catalog(stream, ci);
            }
        }

        private string GetTranslationFile(CultureInfo ci)
        {
            if(ci == null)
            {
                return null;
            }

            // Only the language part is used: "fr-CA" gives "messages.fr".
            var parts = ci.TwoLetterISOLanguageName;

            return "messages." + parts;
        }

        /// <summary>
        /// Catalog for the default language: returns the source text unchanged, choosing the plural
        /// form for every n other than 1 (n = 1 gives text; 0, 2 and negatives give pluralText).
        /// </summary>
        private sealed class NoOpCatalog : ICatalog
        {
            public string GetParticularPluralString(string context, string text, string pluralText, long n)
            {
                return GetPluralString(text, pluralText, n);
            }

            public string GetParticularPluralString(string context, string text, string pluralText, long n, params object[] args)
            {
                return GetPluralString(text, pluralText, n, args);
            }

            public string GetParticularString(string context, string text)
            {
                return GetString(text);
            }

            public string GetParticularString(string context, string text, params object[] args)
            {
                return GetString(text, args);
            }

            /// <summary>
            /// Singular only when n is exactly 1: n = 1 returns text, while n = 0, 2 or -1 return
            /// pluralText.
            /// </summary>
            public string GetPluralString(string text, string pluralText, long n)
            {
                if (n != 1)
                    return pluralText;

                return text;
            }

            public string GetPluralString(string text, string pluralText, long n, params object[] args)
            {
                // Same singular rule, but the chosen string goes through string.Format, so
                // unescaped braces in it throw FormatException.
                return string.Format(n == 1 ? text : pluralText, args);
            }

            public string GetString(string text)
            {
                return text;
            }

            public string GetString(string text, params object[] args)
            {
                // Format placeholders in the untranslated text are filled from args exactly as for
                // a real catalog.
                return string.Format(text, args);
            }
        }
    }




    /// <summary>
    /// The static members hold the language table and report the active language. The instance
    /// methods read language settings from configuration and apply them.
    /// </summary>
    public class TranslationManager : Singleton<TranslationManager>
    {
        /// <summary>
        /// The empty entry stands for automatic selection and turns into InvariantCulture in
        /// _availableCultures.
        /// </summary>
        public static readonly string[] SupportedLanguages = new string[] { String.Empty, "de", "fr" };

        public static readonly string DebugLanguage = "debug";

        public static readonly string AutoSelectLanguage = String.Empty;

        public static readonly string DefaultLanguage = "de";

        public static readonly string FallbackLanguage = "fr";

        private static readonly CultureInfo _defaultCultureInfo = new CultureInfo(DefaultLanguage);

        private static readonly CultureInfo _fallbackCultureInfo = new CultureInfo(FallbackLanguage);

        /// <summary>
        /// Built from SupportedLanguages without the debug name, giving invariant, de and fr;
        /// SelectLanguage accepts a culture when it or its parent matches one of these.
        /// </summary>
        private static readonly CultureInfo[] _availableCultures = SupportedLanguages.Where(a => !a.Equals(DebugLanguage)).Select(a => new CultureInfo(a)).ToArray();

        /// <summary>
        /// True only when the server pushed a non-blank, non-automatic language whose string
        /// differs from CurrentLanguage. A blank push or missing settings give false.
        /// </summary>
        public static bool LanguageChangedByServer
        {
            get
            {
                string pushLanguage = ConfigManager.Instance.General.Languages?.Value?.PushedClientLanguage;
                if (String.IsNullOrWhiteSpace((pushLanguage)))
                {
                    return false;
                }
                else
                {
                    return
                        pushLanguage != TranslationManager.AutoSelectLanguage &&
                        pushLanguage != TranslationManager.CurrentLanguage;
                }
            }
        }

        /// <summary>
        /// Cases: no instance gives the default language, a TranslationInstance gives its culture
        /// name (null before any culture is set), the debug instance gives "debug", and any other
        /// implementation gives an empty string.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                if (tr.Instance == null)
                    return TranslationManager.DefaultLanguage;

                if (tr.Instance is TranslationInstance ti)
                    return ti.SelectedLanguage;
                else if (tr.Instance is DebugTranslationInstance)
                    return TranslationManager.DebugLanguage;
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// No instance gives the default culture, and a TranslationInstance gives its own culture.
        /// For any other instance, such as the debug one, the current thread's culture is returned.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get
            {
                if (tr.Instance == null)
                    return _defaultCultureInfo;

                if (tr.Instance is TranslationInstance ti)
                    return ti.CurrentCulture;
                else
                    return System.Threading.Thread.CurrentThread.CurrentCulture;
            }
        }

        /// <summary>
        /// Compares only the two-letter language name, so every regional variant of the default
        /// language counts as default.
        /// </summary>
        public static bool IsDefaultCulture(CultureInfo ci)
        {
            return ci.TwoLetterISOLanguageName.Equals(DefaultLanguage);
        }

        public static bool IsFallbackCulture(CultureInfo ci)
        {
            return ci.TwoLetterISOLanguageName.Equals(FallbackLanguage);
        }

        /// <summary>
        /// Starts true and can only be switched off; nothing in this class turns it back on.
        /// </summary>
        private Boolean _languageChangedWarningActive = true;

        public void DisableLanguageChangedWarning()
        {
            this._languageChangedWarningActive = false;
        }

        public Boolean LanguageChangedWarningActive
        {
            get => this._languageChangedWarningActive;
        }

        /// <summary>
        /// While false, RefreshLanguage applies the language. The first RefreshLanguage call and
        /// DisableLanguageChange both set it to true, so later refreshes only store settings.
        /// </summary>
        private Boolean _languageChangeActive = false;

        public void DisableLanguageChange()
        {
            this._languageChangeActive = true;
        }

        /// <summary>
        /// Reads settings from the last received configuration and then applies the language,
        /// without checking _languageChangeActive.
        /// </summary>
        public void Initialize()
        {
            ReadLanguageSettingsFromSettingsFile(ConfigManager.Instance.LastReceivedConfiguration);

            UpdateLanguage();
        }

        /// <summary>
        /// A blank config keeps the stored settings; only the language application depends on the
        /// flag.
        /// </summary>
        public void RefreshLanguage(string config)
        {
            if (!string.IsNullOrWhiteSpace(config))
            {
                ReadLanguageSettingsFromSettingsFile(config);
            }

            if (!this._languageChangeActive)
            {
                UpdateLanguage();
            }
            this._languageChangeActive = true;
        }

        /// <summary>
        /// Always overwrites and saves the stored language settings. A blank, unparsable or
        /// incomplete config therefore resets them to a new LanguageSettings.
        /// </summary>
        private void ReadLanguageSettingsFromSettingsFile(string jsonConfig)
        {
            LanguageSettings languageSettings = new LanguageSettings();

            if (!string.IsNullOrWhiteSpace(jsonConfig))
            {
                try
                {
                    // Path through the JSON: the general section name, then the languages entry
                    // name, then the "LanguageSettings" string, which the converter parses. Parse
                    // errors are logged and the defaults are kept.
                    var jLanguageSettings = Newtonsoft.Json.Linq.JToken.Parse(jsonConfig)
                    ?[ConfigManager.Instance.General.Name]
                    ?[ConfigManager.Instance.General.Languages.Name];

                    if (jLanguageSettings?["LanguageSettings"] != null)
                    {
                        var sourceValueConverter = new LanguageSettingsValueConverter();

                        var tempLanguageSettings = sourceValueConverter.FromString((string)jLanguageSettings.Value<string>("LanguageSettings"), null);

                        if (tempLanguageSettings != null)
                        {
                            languageSettings = tempLanguageSettings;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }

            ConfigManager.Instance.General.Languages.Value = languageSettings;

            ConfigManager.Instance.Save();
        }

        /// <summary>
        /// Priority order: a pushed server language, then the local setting, then the OS UI
        /// culture. Blank values and the automatic marker are skipped at each step.
        /// </summary>
        private void UpdateLanguage()
        {
            string language = ConfigManager.Instance.General.Languages?.Value?.PushedClientLanguage;

            if (String.IsNullOrWhiteSpace(language) || language.Equals(TranslationManager.AutoSelectLanguage))
            {
                language = ConfigManager.Instance.General.LocalLanguage?.Value;
                if (String.IsNullOrWhiteSpace(language) || language.Equals(TranslationManager.AutoSelectLanguage))
                { // no selection or default ⇒ use OS language
                    language = Thread.CurrentThread.CurrentUICulture.Name;
                }
                SelectLanguage(language);
            }
            else
            { // use server language as client language
                SelectLanguage(language);
            }
        }

        /// <summary>
        /// Turns a language name into a supported culture, applies it to the active or a new
        /// translation instance, and saves the language choice.
        /// </summary>
        private void SelectLanguage(string language)
        {
            if (String.IsNullOrWhiteSpace(language))
            {
                throw new InvalidOperationException();
            }

            // The debug language bypasses culture handling and returns before SaveLanguage runs.
            if (language.Equals(DebugLanguage))
            {
                EnableDebugLanguage();
                return;
            }
            
            CultureInfo culture = new CultureInfo(language);

            // An empty name yields InvariantCulture, which is replaced by the default language.
            if (culture.Equals(CultureInfo.InvariantCulture)) // always use default language as invariant language
                culture = _defaultCultureInfo;

            // Example: "de-DE" has parent "de", which is listed, so it is kept. "es-ES" matches
            // neither directly nor through a parent, so it becomes the fallback language "fr".
            if (_availableCultures.Any(a => a.Equals(culture) || a.Parent.Equals(culture) || a.Equals(culture.Parent))) // check besonders auf de-DE & de parent und umgekehrt
            {
                // do nothing.
            }
            else
            {
                culture = _fallbackCultureInfo;
            }

            // An existing non-debug instance switches culture in place. A debug instance or a
            // missing one is replaced by a new TranslationInstance.
            if (tr.Instance != null && !(tr.Instance is DebugTranslationInstance))
            {
                tr.Instance.SetCulture(culture);
            }
            else
            {
                var tmpInstance = new TranslationInstance();
                tmpInstance.LoadCulture(culture);

                // The new instance is published only if its catalog loaded; otherwise tr.Instance
                // keeps its previous value.
                if (tmpInstance.TranslationsAvailable(culture))
                {
                    tr.Instance = tmpInstance;

                    tmpInstance.SetCulture(culture);
                }
            }

            ConfigManager.Instance.SaveLanguage();
        }

        /// <summary>
        /// Holds the instance that the debug instance replaced, so that DisableDebugLanguage can
        /// put it back.
        /// </summary>
        private ITranslation _nuttyTranslation;

        private void EnableDebugLanguage()
        {
            // With no previous instance, nothing is stored, and disabling the debug language later
            // clears tr.Instance.
            if (tr.Instance != null)
                _nuttyTranslation = tr.Instance;

            tr.Instance = new DebugTranslationInstance();
            tr.Instance.SetCulture(null);
        }

        /// <summary>
        /// Restores the saved instance and sets its culture to the client language from the
        /// language settings.
        /// </summary>
        private void DisableDebugLanguage()
        {
            if (_nuttyTranslation != null)
            {
                tr.Instance = _nuttyTranslation;

                tr.Instance.SetCulture(new CultureInfo(Helper.GetLanguageSettings().ClientLanguage));
            }
            else
            {
                tr.Instance = null;
            }
        }
    }
}
