namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Contains all serializable view-state properties of <see cref="SearchViewModel"/>.
    /// </summary>
    internal class SearchViewState
    {
        /// <summary>
        /// Initializes a new <see cref="SearchViewState"/> instance.
        /// </summary>
        public SearchViewState()
        {
        }

        /// <summary>
        /// Gets or sets the <b>info</b> widget's width.
        /// </summary>
        public int Splitter_InfoWidth { get; set; }

        /// <summary>
        /// Gets or sets whether the preview pane is visible.
        /// </summary>
        public bool IsPreviewVisible { get; set; }

        /// <summary>
        /// Gets or sets whether to search for the latest document version only.
        /// </summary>
        public bool SearchLatest { get; set; }

        /// <summary>
        /// Gets or sets whether to search file <b>and</b> email contents.
        /// </summary>
        public bool SearchFullText { get; set; }

        /// <summary>
        /// Gets or sets whether to search directory names.
        /// </summary>
        public bool SearchDirectory { get; set; }

        /// <summary>
        /// Gets or sets whether email columns are visible.
        /// </summary>
        public bool ShowEmailColumns { get; set; }

        /// <summary>
        /// Gets or sets the index of the view state's synchronisation slot.
        /// </summary>
        public int StateSynchronizationIndex { get; set; }
    }
}
