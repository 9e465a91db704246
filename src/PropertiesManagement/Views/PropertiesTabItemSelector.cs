/*
 * Maps each properties tab model to its view template, looked up by key in a PropertiesTemplates
 * dictionary that each thread builds on its first call. The checks run as a chain of type tests in
 * a fixed order. Anything that matches none of them, including null, gets the generic template.
 */
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.PropertiesManagement.Models.TabModels;
using MelnoTec.Common.GUI;
using DevExpress.Xpf.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    internal class PropertiesTabItemSelector : DataTemplateSelector
    {
        /// <summary>
        /// This is a per-thread cache: each thread that creates tabs builds its own
        /// PropertiesTemplates once.
        /// </summary>
        [System.ThreadStatic]
        private static ResourceDictionary s_ResourceDictionary;

        #region Public methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (s_ResourceDictionary == null)
            {
                s_ResourceDictionary = new PropertiesTemplates();
            }

            // The is operator also matches derived types, so the first matching check wins, and
            // reordering the chain can change which template a tab gets.
            if (item is MultiFilesPropertiesTabModel)
            {
                return s_ResourceDictionary["MultiFilesPropertiesTemplate"] as DataTemplate;
            }
            else if (item is MultiFoldersPropertiesTabModel)
            {
                return s_ResourceDictionary["MultiFoldersPropertiesTemplate"] as DataTemplate;
            }
            else if (item is FileMetadataPropertiesTabModel)
            {
                return s_ResourceDictionary["FileMetadataPropertiesTemplate"] as DataTemplate;
            }
            else if (item is CredEditTabModel)
            {
                return s_ResourceDictionary["AccessControlListTemplate"] as DataTemplate;
            }
            else if (item is VersionPropertiesTabModel)
            {
                return s_ResourceDictionary["VersioningTemplate"] as DataTemplate;
            }
            else if (item is MetaFieldsTabModel)
            {
                return s_ResourceDictionary["MetaFieldsTemplate"] as DataTemplate;
            }
            else if (item is ServerPropertiesTabModel)
            {
                return s_ResourceDictionary["ServerPropertiesTemplate"] as DataTemplate;
            }
            else if (item is PacPropertiesTabModel)
            {
                return s_ResourceDictionary["PacPropertiesTemplate"] as DataTemplate;
            }
            else if (item is PacConfigurationTabModel)
            {
                return s_ResourceDictionary["PacConfigurationTemplate"] as DataTemplate;
            }
            else // Generic Tabitem
            {
                // Null or unlisted models land here, so a new tab model type shows the generic
                // template until a branch is added for it.
                return s_ResourceDictionary["GenericPropertiesTemplate"] as DataTemplate;
            }
        }

        #endregion // Public methods
    }
}
