/*
 * Code-behind for a credential-editing view whose grid orders entities by type, puts the everybody
 * group first and then sorts by name. When the grid's DataContext becomes a CredEditModel, the
 * view moves its StartEdit subscription from the old model to the new one and focuses the first
 * row. Each StartEdit the model raises then selects the given rule container and opens its name
 * editor. Both focus steps are queued at Background dispatcher priority so they run after pending
 * binding work.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using DevExpress.Xpf.Grid;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for CredEdit.xaml
    /// </summary>
    public partial class CredEdit : UserControl
    {
        public CredEdit()
        {
            InitializeComponent();
        }

        private void entityGrid_CustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            // Object names are sorted first by type, and then by their name
            if (e.Value1 is ICredentialObject entity1 && e.Value2 is ICredentialObject entity2)
            {
                if (entity1.Type != entity2.Type)
                {
                    // Higher numeric types sort first: entity1 of type 2 against entity2 of type 1
                    // gives comp = -1, so entity1 comes first.
                    int comp = (int)entity2.Type - (int)entity1.Type;
                    if (comp < 0)
                        e.Result = -1;
                    else if (comp > 0)
                        e.Result = 1;
                    else
                        e.Result = 0;
                }
                else
                {
                    // Within groups the everybody entry leads whenever the names differ; equal
                    // names fall through to the plain name comparison.
                    if (entity1.Type == CredentialObjectType.Group && (entity1.IsEverybody || entity2.IsEverybody) && entity1.Name != entity2.Name)
                    {
                        e.Result = entity1.IsEverybody ? -1 : 1;
                    }
                    else
                    {
                        e.Result = entity1.Name.CompareTo(entity2.Name);
                    }
                }
                // Handled is set only when both values are credential objects; any other values
                // keep the grid's default sort.
                e.Handled = true;
            }
        }

        private void entityGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is GridControl)
            {
                var oldModel = e.OldValue as CredEditModel;
                // Detaching from the old model keeps it from driving this grid once the view has
                // switched models.
                if (oldModel != null)
                    oldModel.StartEdit -= EditModel_StartEdit;
                var newModel = e.NewValue as CredEditModel;
                if (newModel != null)
                {
                    newModel.StartEdit += EditModel_StartEdit;
                    FocusGridFirstRow();
                }
            }
        }

        private void FocusGridFirstRow()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    var gridView = entityGrid?.View;
                    if (gridView != null)
                        gridView.FocusedRowHandle = 0;
                }
                catch
                {
                    // Grid may not be ready yet during initial data binding, safe to ignore
                }
            }));
        }

        private void EditModel_StartEdit(object sender, EventArgs<CredEditModel.CredentialRuleContainer> e)
        {
            var arg = e;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                entityGrid.Focus();
                entityGrid.CurrentItem = arg.Data;
                entityGrid.SelectedItem = arg.Data;
                entityGrid.CurrentColumn = colEntityName;
                entityGrid.View.ShowEditor(true);
            }));
        }

        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label toggles the checkbox only while it is enabled; an indeterminate
            // state counts as unchecked and becomes checked.
            if (InheritRulesCheckbox.IsEnabled)
                InheritRulesCheckbox.IsChecked = !(InheritRulesCheckbox.IsChecked ?? false);
        }
    }
}
