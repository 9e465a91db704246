/*
 * Keeps the words to highlight in a preview, each with a colour function that receives the word
 * itself. Every HighlightWord is immutable and case-insensitive. Highlighting keeps them in a
 * list, skips empty words and matches words for removal by their text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Preview
{
    class HighlightWord: IHighlightWord
    {
        private readonly string m_content;

        /// <summary>
        /// Called with the word, so its colour can be computed from the word's own properties.
        /// </summary>
        private readonly Func<IHighlightWord, Color> m_color;
        private readonly bool m_exactMatch;
        private readonly bool m_infixes;

        public HighlightWord(string content, Func<IHighlightWord, Color> color, bool exactMatch = false, bool infixes = true)
        {
            m_content = content;
            m_color = color;
            m_exactMatch = exactMatch;
            m_infixes = infixes;
        }

        
        // A word drawn in one fixed colour.
        public HighlightWord(string content, Color color, bool exactMatch = false, bool infixes = true)
            : this(content, w => color, exactMatch, infixes)
        {
        }

        public String Content => m_content;        


        public Boolean ExactMatch => m_exactMatch;
        public Boolean MatchInfixes => m_infixes;
        public Boolean CaseSensitive => false;
        public Func<IHighlightWord, Color> Color => m_color;
    }

    class Highlighting : IHighlighting
    {
        bool m_jump;
        List<IHighlightWord> m_list = new List<IHighlightWord>();

        public Boolean JumpToFirst { get => m_jump; set => m_jump = value; }


        /// <summary>
        /// The getter returns the live list. The setter copies the given words, and null becomes an
        /// empty list.
        /// </summary>
        public IEnumerable<IHighlightWord> Words { get => m_list; set => m_list = value?.ToList() ?? new List<IHighlightWord>(); }

        public void Add(HighlightWord w)
        {
            if (string.IsNullOrEmpty(w?.Content))
                return;

            m_list.Add(w);
        }

        public void AddOrReplace(HighlightWord w)
        {
            // Removal ignores case, so adding "Foo" replaces an existing "foo". A null word passes
            // through both calls unchanged.
            Remove(w?.Content, false);
            Add(w);
        }

        public void Remove(string w, bool matchCase = false)
        {
            if (string.IsNullOrEmpty(w))
                return;

            m_list.RemoveAll(a => string.Equals(w, a.Content, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        }
    }
}
