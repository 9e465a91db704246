using System.Windows;
using System.Windows.Controls;

using TorroNix.FileView.Models;

namespace TorroNix.FileView
{
    /// <summary>
    /// Selects a tree view's columns' data templates.
    /// </summary>
    internal class SearchColumnTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Initializes a new <see cref="SearchColumnTemplateSelector" /> instance.
        /// </summary>
        public SearchColumnTemplateSelector()
        {
        }

        /// <summary>
        /// Selects an item's template.
        /// </summary>
        /// <param name="item">The item, whose template to select.</param>
        /// <param name="container">The item's container.</param>
        /// <returns>A <see cref="DataTemplate" /> instance or <c>null.</c></returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Anything that is not a GridColumn, and any column type not listed in the switch,
            // falls through to the text template below.
            if (item is GridColumn column)
            {
                switch (column.ColumnType)
                {
                    case ColumnType.Size: return (DataTemplate)((Control)container).FindResource("SizeColumnTemplate");
                    case ColumnType.Name: return (DataTemplate)((Control)container).FindResource("FileNameColumnTemplate");
                    case ColumnType.Date: return (DataTemplate)((Control)container).FindResource("DateTemplate");
                    case ColumnType.State: return (DataTemplate)((Control)container).FindResource("StateTemplate");
                    case ColumnType.PDF: return (DataTemplate)((Control)container).FindResource("PdfTemplate");
                    case ColumnType.Image: return (DataTemplate)((Control)container).FindResource("ImageTemplate");
                    case ColumnType.ColumnSettings: return (DataTemplate)((Control)container).FindResource("ColumnSettingsTemplate");
                }
            }
            // The container must be a Control, or the cast throws. FindResource also throws when
            // the key is not found in the container's resource scope, so every key used here must
            // be defined there.
            return (DataTemplate)((Control)container).FindResource("TextColumnTemplate");
        }
    }
}
