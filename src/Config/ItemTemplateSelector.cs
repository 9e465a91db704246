/*
 * Shows server information items flagged for a progress bar with the "ProgressBarTemplate"
 * resource, and every other item with "ValueTemplate".
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config
{
    internal class ItemTemplateSelector : DataTemplateSelector
    {
        public ItemTemplateSelector()
        {
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Non-matching item types and a null flag both fall through to the value template.
            if (((item as ServerConfigItem.ServerInformation)?.DisplayProgressBar).GetValueOrDefault())
            {
                return (DataTemplate)((FrameworkElement)container).FindResource("ProgressBarTemplate");
            }
            return (DataTemplate)((FrameworkElement)container).FindResource("ValueTemplate");
        }
    }
}
