using DevExpress.Mvvm.UI;

namespace TorroNix.FileView
{
    /// <summary>
    /// Provides additional methods and properties for <see cref="SearchViewModel"/>.
    /// </summary>
    /// <seealso cref="DevExpress.Mvvm.UI.ServiceBase" />
    /// <seealso cref="TorroNix.FileView.ISearchViewService" />
    internal class SearchViewService : ServiceBase, ISearchViewService
    {
        /// <summary>
        /// Initializes a new <see cref="SearchViewService"/> instance.
        /// </summary>
        public SearchViewService()
        {
        }

        private Views.SearchView View
        {
            // This is null when the service is not attached, or is attached to something other
            // than a SearchView, so callers must check it.
            get { return AssociatedObject as Views.SearchView; }
        }
    }
}
