using System;

using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView
{
    /// <summary>
    /// Selects a <see cref="WindowFrame"/> instance's status bar <see cref="DataTemplate"/> instance.
    /// </summary>
    internal class StatusbarTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each thread gets its own dictionary, so resources created on one thread are only handed
        /// out on that thread. A field initializer would run only once for a ThreadStatic field.
        /// </summary>
        [ThreadStatic]
        private static ResourceDictionary m_dict;

        /// <summary>
        /// Initializes a new <see cref="StatusbarTemplateSelector"/> instance.
        /// </summary>
        public StatusbarTemplateSelector()
        {
        }

        /// <summary>
        /// Gets the status bar templates' dictionary.
        /// </summary>
        public static ResourceDictionary Resources
        {
            get
            {
                // The dictionary is created lazily on the first access from each thread, because
                // other threads would otherwise see null.
                if (m_dict == null)
                {
                    m_dict = new Views.StatusbarTemplates();
                }

                return m_dict;
            }
        }

        /// <summary>
        /// Selects an item's template.
        /// </summary>
        /// <param name="item">The item, whose template to select.</param>
        /// <param name="container">The item's container.</param>
        /// <returns>A <see cref="DataTemplate" /> instance or <c>null.</c></returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // search
            return Resources["SearchStatusbarTemplate"] as DataTemplate;
        }
    }
}
