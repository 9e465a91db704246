/*
 * Picks the editor template for a metadata field from its Type string, looking templates up by key
 * in a MetadataEditorTemplates dictionary built on first use. Items that are not a MetadataWrapper
 * get the default template. Known types map to editor templates, with several types sharing one.
 * Unknown types fall back to the raw string display.
 */
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    internal class MetadataEditorSelector : DataTemplateSelector
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, built on that thread's first call and
        /// reused by its later calls.
        /// </summary>
        [System.ThreadStatic]
        private static ResourceDictionary s_resourceDictionary;

        #region Public methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (s_resourceDictionary == null)
            {
                s_resourceDictionary = new MetadataEditorTemplates();
            }

            MetadataWrapper metadata = item as MetadataWrapper;
            if (metadata == null)
            {
                return s_resourceDictionary["DefaultMetadataTemplate"] as DataTemplate;
            }

            // Matching is exact and case-sensitive: "INT" and "MEMO" are upper-case and the rest
            // lower-case, so a Type of "Date" falls through to the raw display.
            switch (metadata.Type)
            {
                case "annotation":
                // Memo fields get a plain wrapper without MaxLength, so they share this multi-line
                // template rather than the text one that binds it.
                case "MEMO":
                    return s_resourceDictionary["AnnotationMetadataTemplate"] as DataTemplate;
                // Selection and boolean fields share the list template, so a boolean value is
                // picked from a list.
                case "selection":
                case "boolean":
                    return s_resourceDictionary["ListMetadataTemplate"] as DataTemplate;
                case "multiselection":
                    return s_resourceDictionary["MultiSelectionMetadataTemplate"] as DataTemplate;
                case "date":
                case "datetime":
                    return s_resourceDictionary["DateMetadataTemplate"] as DataTemplate;
                case "line":
                    return s_resourceDictionary["StringMetadataTemplate"] as DataTemplate;
                case "number":
                case "INT":
                    return s_resourceDictionary["NumberMetaDataTemplate"] as DataTemplate;
                case "signatureUser":
                    return s_resourceDictionary["UserMetadataTemplate"] as DataTemplate;
                case "text":
                    return s_resourceDictionary["MultilineStringMetadataTemplate"] as DataTemplate;
            }

            // Unknown types, and a null Type, get the same raw display template that
            // MetadataRawDisplaySelector uses for known types.
            return s_resourceDictionary["StringMetaDataRawDisplay"] as DataTemplate;
        }

        #endregion // Public methods
    }
}
