/*
 * Chooses a read-only display template for a metadata field. Every Type the editor selector knows
 * gets the string raw display. Non-metadata items and unknown types get the default raw display.
 * Templates come from a per-thread MetadataEditorTemplates dictionary built on first call.
 */
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.PropertiesManagement.Views
{
    internal class MetadataRawDisplaySelector : DataTemplateSelector
    {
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
                return s_resourceDictionary["DefaultMetadataRawDisplay"] as DataTemplate;
            }

            // This lists the same types as MetadataEditorSelector; a type added there also needs
            // adding here, or it gets the default display instead of the string one.
            switch (metadata.Type)
            {
                case "annotation":
                case "MEMO":
                case "selection":
                case "boolean":
                case "multiselection":
                case "date":
                case "datetime":
                case "line":
                case "number":
                case "INT":
                case "signatureUser":
                case "text":
                    return s_resourceDictionary["StringMetaDataRawDisplay"] as DataTemplate;
            }

            return s_resourceDictionary["DefaultMetadataRawDisplay"] as DataTemplate;
        }

        #endregion // Public methods
    }
}
