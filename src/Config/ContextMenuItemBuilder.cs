/*
 * Turns context-menu wrapper items into DevExpress bar items: a separator, a sub-menu built
 * recursively from the sub-items, or a clickable button. Icons and highlighting are applied
 * through templates looked up in a shared resource dictionary.
 */
using System;
using System.Linq;
using TorroNix.FileView.Views;
using DevExpress.Xpf.Bars;

namespace TorroNix.Config
{
    internal static class ContextMenuItemBuilder
    {
        /// <summary>
        /// Thread-static, so each thread creates its own dictionary on first access through
        /// Resources and then reuses it.
        /// </summary>
        [ThreadStatic]
        private static System.Windows.ResourceDictionary resources;
        public static System.Windows.ResourceDictionary Resources => resources ?? (resources = new CommonResources());
        /// <summary>
        /// Name, tooltip, enabled and visible are copied once at build time. The wrapper is also
        /// set as DataContext so the templates can read from it.
        /// </summary>
        public static BarItem BuildButton(this APIContextMenuItemWrapper wrapper)
        {
            var barItem = wrapper;
            BarItem returnValue = null;
            if (barItem.IsSeparator)
            {
                returnValue = new BarItemSeparator(){DataContext = barItem};
            }
            else if (barItem.SubItems?.Any() == true)
            {
                var returnButton = new BarSubItem()
                {
                    Content = barItem.Name,
                    DataContext = barItem,
                    ToolTip = barItem.ToolTip,
                    IsEnabled = barItem.IsEnabled,
                    IsVisible = barItem.IsVisible,
                };
                // Either an icon name or an image is enough to get the small glyph template.
                if (barItem.IconName != null || barItem.Image != null)
                {
                    returnButton.GlyphTemplate = Resources["SmallGlyph"] as System.Windows.DataTemplate;
                }
                if (barItem.Highlight)
                {
                    returnButton.ContentTemplate = Resources["BoldTemplate"] as System.Windows.DataTemplate;
                }
                foreach (var subItem in barItem.SubItems)
                {
                    // Each sub-item goes through the same three-way choice, so menus can be nested
                    // to any depth.
                    returnButton.Items.Add(BuildButton(subItem));
                }
                returnValue = returnButton;
            }
            else
            {
                var returnButton = new BarButtonItem()
                {
                    Content = barItem.Name,
                    DataContext = barItem,
                    ToolTip = barItem.ToolTip,
                    IsVisible = barItem.IsVisible,
                };
                if (barItem.IconName != null || barItem.Image != null)
                {
                    returnButton.GlyphTemplate = Resources["SmallGlyph"] as System.Windows.DataTemplate;
                }
                if (barItem.Highlight)
                {
                    returnButton.ContentTemplate = Resources["BoldTemplate"] as System.Windows.DataTemplate;
                }
                returnButton.IsEnabled = barItem.IsEnabled;
                if (barItem.Command != null)
                {
                    // The command runs with a null parameter on each click; with no command, no
                    // click handler is attached.
                    returnButton.ItemClick += (o, e) => { barItem.Command.Execute(null); };
                }
                returnValue = returnButton;
            }

            return returnValue;
        }
    }
}
