/*
 * Chooses the WPF data template for a config entry: the plugin item template for any non-null
 * item, and the default template for null. Both templates are looked up as resources from the
 * container, which must be a FrameworkElement.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config
{
    internal class PluginItemTemplateSelector : DataTemplateSelector
    {
        public PluginItemTemplateSelector()
        {
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item != null)
            {
                return (DataTemplate)((FrameworkElement)container).FindResource("PluginConfigItemTemplate");
            }
            return (DataTemplate)((FrameworkElement)container).FindResource("DefaultConfigItemTemplate");
        }
    }
}
