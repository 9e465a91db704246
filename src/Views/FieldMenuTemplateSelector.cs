/*
 * Chooses menu templates for query field items: QueryFieldGroup items get GroupTemplate and all
 * other items get MenuItemTemplate, both looked up in a QueryGeneratorFieldMenuTemplates
 * dictionary that is built on first use.
 */
using TorroNix.QueryItems;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Views
{
    public class FieldMenuTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, created on first access on that
        /// thread, so WPF resources are not shared across UI threads.
        /// </summary>
        [ThreadStatic]
        static ResourceDictionary _resources = null;

        public static ResourceDictionary Resources
        {
            get
            {
                if (_resources == null)
                {
                    _resources = new QueryGeneratorFieldMenuTemplates();
                }

                return _resources;
            }
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is QueryFieldGroup)
            {
                return Resources["GroupTemplate"] as DataTemplate;
            }
            else
            {
                return Resources["MenuItemTemplate"] as DataTemplate;
            }
        }
    }
}
