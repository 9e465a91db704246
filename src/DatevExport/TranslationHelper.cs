using MelnoTec.DATEVconnect;

namespace TorroNix.DatevExport
{
    /// <summary>
    /// Hilfklasse für die DATEV-API
    /// </summary>
    internal class TranslationHelper : ITranslationHelper
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public TranslationHelper()
        {

        }

        /// <summary>
        /// Passes the key and arguments through to the shared translation function unchanged.
        /// </summary>
        public string _(string key, params object[] args)
        {
            return MelnoTec.Common.tr._(key, args);
        }
    }
}
