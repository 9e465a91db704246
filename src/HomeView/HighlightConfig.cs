/*
 * Serializable highlight settings: a list type whose entries each pair an integer color with a URI
 * string.
 */
using System;
using System.Collections.Generic;

namespace TorroNix.HomeView
{
    [Serializable]
    public class HighlightConfigList : List<HighlightConfig>
    {
    }

    [Serializable]
    public class HighlightConfig
    {
        public HighlightConfig()
        {
        }

        public int Color { get; set; }

        public string Uri { get; set; }
    }
}
