using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView
{
    using FileView.Models;

    /// <summary>
    /// Selects a toolbar's <see cref="DataTemplate"/> instance.
    /// </summary>
    internal class ToolbarTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Initializes a new <see cref="ToolbarTemplateSelector"/> instance.
        /// </summary>
        public ToolbarTemplateSelector()
        {
        }

        /// <summary>
        /// Gets or sets the data template used to display the action toolbar.
        /// </summary>
        public DataTemplate ActionToolbarTemplate { get; set; }

        /// <summary>
        /// Gets or sets the data template used to display navigation directories.
        /// </summary>
        public DataTemplate SimpleNavigationToolbarTemplate { get; set; }

        /// <summary>
        /// Selects an item's template.
        /// </summary>
        /// <param name="item">The item, whose template to select.</param>
        /// <param name="container">The item's container.</param>
        /// <returns>A <see cref="DataTemplate" /> instance or <c>null.</c></returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The action toolbar check must stay first. If an FSActionToolbarModel also implements
            // IFSModel, it then still gets the action template.
            if (item is FSActionToolbarModel)
            {
                return ActionToolbarTemplate;
            }
            else if (item is IFSModel || item is FileSystemViewModel)
            {
                return SimpleNavigationToolbarTemplate;
            }

            // Null also results when the matching template property was never set; WPF then falls
            // back to the item's default presentation.
            return null;
        }
    }
}
