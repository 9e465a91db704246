/*
 * A serializable list of key/value string pairs. Unlike a dictionary, it keeps insertion order and
 * allows duplicate keys.
 */
namespace TorroNix
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Stringdictionary
    /// </summary>
    [Serializable]
    public class StringDict : List<StringTuple>
    {
    }

    /// <summary>
    /// Stringtupel
    /// </summary>
    [Serializable]
    public class StringTuple
    {
        // JsonPropertyAttribute braucht es nicht, da kein Umbenennen notwendig ist
        public string Key = string.Empty;
        /// <summary>
        /// Both fields start empty rather than null, so an unset pair serializes as empty strings.
        /// </summary>
        public string Value = string.Empty;
    }
}
