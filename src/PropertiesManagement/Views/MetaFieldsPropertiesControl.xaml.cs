using TorroNix.PropertiesManagement.Models.TabModels;
using DevExpress.Xpf.Grid;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for MetaFieldsPropertiesControl.xaml
    /// </summary>
    public partial class MetaFieldsPropertiesControl : UserControl
    {
        private bool m_SyncingSelection;

        public MetaFieldsPropertiesControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects and focuses the first row whenever this handler fires. Unlike the file list
        /// handler, it does not check for an existing selection.
        /// </summary>
        private void FocusTableView(object sender, RoutedEventArgs e)
        {
            if (sender is ListView list && list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
                list.Focus();
            }
        }

        /// <summary>
        /// The list's selection is the model's SelectedFields, which the commands and the default
        /// value work on; the model's changes to it (add, remove, reload) are shown in the list.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MetaFieldsTabModel oldModel)
                oldModel.SelectedFields.CollectionChanged -= SelectedFields_CollectionChanged;
            if (e.NewValue is MetaFieldsTabModel newModel)
                newModel.SelectedFields.CollectionChanged += SelectedFields_CollectionChanged;
        }

        private void SelectedFields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_SyncingSelection)
                return;
            try
            {
                m_SyncingSelection = true;
                fieldList.SelectedItems.Clear();
                foreach (var field in (System.Collections.IEnumerable)sender)
                    fieldList.SelectedItems.Add(field);
            }
            finally
            {
                m_SyncingSelection = false;
            }
        }

        private void fieldList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_SyncingSelection || !(DataContext is MetaFieldsTabModel model))
                return;
            try
            {
                m_SyncingSelection = true;
                foreach (MetaFieldModel field in e.RemovedItems)
                    model.SelectedFields.Remove(field);
                foreach (MetaFieldModel field in e.AddedItems)
                    if (!model.SelectedFields.Contains(field))
                        model.SelectedFields.Add(field);
            }
            finally
            {
                m_SyncingSelection = false;
            }
        }
    }
}
