using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MetadataEditorTemplates.xaml
    /// </summary>
    public partial class MetadataEditorTemplates : ResourceDictionary
    {
        /// <summary>
        /// Holds the data templates looked up by key in the metadata selectors.
        /// </summary>
        public MetadataEditorTemplates()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Tells a masked line field whether its text box holds the user's text, on load and on
        /// each change, as its saved value and its required-field check go by HasUserContent.
        /// </summary>
        private void MaskedLineTextChanged(object sender, RoutedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (box.DataContext is LineMetadataWrapper metadata && metadata.IsMaskedLine)
            {
                metadata.HasUserContent = !string.IsNullOrWhiteSpace(box.Text);
            }
        }

        /// <summary>
        /// Shows a multi-selection field's selected items in its list; the field's popup opening
        /// first adds selected custom values to the available items. Picks are then written back
        /// through <see cref="MultiSelectionChanged"/>.
        /// </summary>
        private void MultiSelectionLoaded(object sender, RoutedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            list.SelectionChanged -= this.MultiSelectionChanged;
            if (list.DataContext is MultiSelectionMetadataWrapper metadata && metadata.AvailableItems != null)
            {
                metadata.PopupOpening(new OpenPopupEventArgs());
                list.SelectedItems.Clear();
                foreach (string item in metadata.SelectedItems?.Select(a => a.ToString()).ToArray() ?? new string[0])
                {
                    list.SelectedItems.Add(item);
                }
            }
            list.SelectionChanged += this.MultiSelectionChanged;
        }

        /// <summary>
        /// Writes the list's selection to the field as a new list, as the field's editor value is
        /// written, and lets the field note the edit.
        /// </summary>
        private void MultiSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            if (list.DataContext is MultiSelectionMetadataWrapper metadata)
            {
                metadata.SelectedItems = list.SelectedItems.Cast<object>().ToList();
                metadata.ValueChanged(new EditValueChangedEventArgs(e.RoutedEvent, list, null, metadata.SelectedItems));
            }
        }

        /// <summary>
        /// Enter in a multi-selection field's custom-value box (shown when custom values are
        /// allowed) cleans the typed value with the field's RemoveInvalidChars, then trims it; a
        /// value left blank is not taken. Otherwise the field's popup opening adds it to the
        /// available items as a selected custom value, and it is selected in the list (the box's
        /// Tag), so it is written like a picked item.
        /// </summary>
        private void MultiSelectionCustomKeyDown(object sender, KeyEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (e.Key == Key.Enter && box.DataContext is MultiSelectionMetadataWrapper metadata)
            {
                List<object> typed = new List<object> { box.Text };
                metadata.RemoveInvalidChars(new EditValueChangingEventArgs(e.RoutedEvent, box, null, typed));
                typed[0] = ((string)typed[0]).Trim();
                if (((string)typed[0]).Length == 0)
                {
                    return;
                }
                metadata.SelectedItems = metadata.SelectedItems.Union(typed).ToList();
                metadata.PopupOpening(new OpenPopupEventArgs());
                ((ListBox)box.Tag).SelectedItems.Add(typed[0]);
                box.Clear();
                e.Handled = true;
            }
        }
    }
}
