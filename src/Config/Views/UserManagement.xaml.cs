/*
 * Code-behind of a user management view with a custom grid sort and a selection handler. Sorting
 * on the SortIndex field orders rows by credential object type, higher values first, then by name,
 * with the group named UserMgmtCtrl.WmiAdminSidKey placed ahead of other groups. Other columns
 * compare as text. Changing the selected entity scrolls generalScrollView to the top and lets
 * UserManagementModel ask about saving.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelnoTec.Common.Base;
using MelnoTec.Common.Expression.Evaluation;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaktionslogik für UserManagement.xaml
    /// </summary>
    public partial class UserManagement
    {
        public UserManagement()
        {
            InitializeComponent();
        }

        private void EntityGridCustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            var grid = sender as GridControl;

            if (grid != null)
            {
                // Only the SortIndex column uses entity-based ordering; its own cell values are
                // never compared.
                if (String.Equals(e.Column.FieldName, "SortIndex"))
                {
                    // SortIndexColumn to compare
                    var entity1 = grid.GetRowByListIndex(e.ListSourceRowIndex1);
                    var entity2 = grid.GetRowByListIndex(e.ListSourceRowIndex2);

                    // If either row is not an AuthEntityModelBase, Handled stays false and the
                    // grid falls back to its default comparison for this pair.
                    var model1 = entity1 as AuthEntityModelBase;
                    if (model1 != null)
                    {
                        var model2 = entity2 as AuthEntityModelBase;
                        if (model2 != null)
                        {
                            if (model1.CredObjectType != model2.CredObjectType)
                            {
                                // Subtracting the types inverts their order. With model1 of type
                                // value 2 and model2 of value 1, order is -1, so model1 sorts
                                // first.
                                int order = model2.CredObjectType - model1.CredObjectType;
                                if (order < 0)
                                {
                                    e.Result = -1;
                                }
                                else if (order > 0)
                                {
                                    e.Result = 1;
                                }

                                else
                                {
                                    e.Result = 0;
                                }
                            }
                            else
                            {
                                if (model1.CredObjectType == CredentialObjectType.GROUP)
                                {
                                    //Standardgruppe kontrollieren
                                    if (String.Equals(model1.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase) || String.Equals(model2.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (!String.Equals(model1.Name, model2.Name))
                                        {
                                            // The group named WmiAdminSidKey precedes any other
                                            // group: as model1 it gives -1, and as model2 it gives
                                            // 1.
                                            e.Result = String.Equals(model1.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase) ? -1 : 1;

                                            e.Handled = true;
                                            return;
                                        }
                                    }
                                }
                                // Names compare with culture-sensitive String.Compare, so a null
                                // name sorts before any non-null one.
                                e.Result = String.Compare(model1.Name, model2.Name);
                            }

                            e.Handled = true;
                        }
                    }
                }
                else
                {
                    // Values that are not strings become null through as, and two nulls compare
                    // equal, so such rows count as equal.
                    e.Result = String.Compare(e.Value1 as string, e.Value2 as string);
                    e.Handled = true;
                }
            }
        }

        private void EntityGridSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            // The scroll position resets on every selection change, before the save prompt for the
            // entity just left.
            generalScrollView.ScrollToTop();
            // Leaving an entity with unsaved changes asks whether to save them.
            (DataContext as UserManagementModel)?.AskForSave(e);
        }
    }
}
