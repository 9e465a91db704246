/*
 * A resource dictionary, created by UserManagementTemplateSelector to look up its data templates,
 * whose code-behind adds two behaviours. Its grid sort handler orders rows by entity rather than
 * by cell value: higher credential object type first, then the WmiAdminSidKey group ahead of other
 * groups, then by name. Two focus handlers, one for a routed event and one for a property-changed
 * event, both route to one check that moves keyboard focus into a TextEdit bound to a newly
 * created entity.
 */
#region References

using System;
using System.Windows;
using DevExpress.Xpf.Data;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;

#endregion

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaktionslogik für UserManagementResources.xaml
    /// </summary>
    public partial class UserManagementResources
    {

        #region Constructor

        public UserManagementResources()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unlike the UserManagement sort, no field name is checked, so any column routed here
        /// sorts by entity type and name, never by its own values.
        /// </summary>
        private void GridControlCustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            var grid = sender as GridControl;

            if (grid != null)
            {
                // SortIndexColumn to compare
                var entity1 = grid.GetRowByListIndex(e.ListSourceRowIndex1);
                var entity2 = grid.GetRowByListIndex(e.ListSourceRowIndex2);
                var model1 = entity1 as AuthEntityModelBase;
                // Rows that are not AuthEntityModelBase leave Handled false, so the grid's own
                // comparison decides that pair.
                if (model1 != null)
                {
                    var model2 = entity2 as AuthEntityModelBase;
                    if (model2 != null)
                    {
                        if (model1.CredObjectType != model2.CredObjectType)
                        {
                            // Example: model1 with type value 3 and model2 with value 1 give order
                            // -2 and Result -1, so the higher type sorts first.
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
                            if (model1.CredObjectType == MelnoTec.DMS.ClientPlugin.API.Credentials.CredentialObjectType.GROUP)
                            {
                                //Standardgruppe kontrollieren
                                if (String.Equals(model1.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase) || String.Equals(model2.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!String.Equals(model1.Name, model2.Name))
                                    {
                                        // Here -1 puts model1 first when it is the WmiAdminSidKey
                                        // group; otherwise model2 goes first with 1.
                                        e.Result = String.Equals(model1.Name, UserMgmtCtrl.WmiAdminSidKey, StringComparison.OrdinalIgnoreCase) ? -1 : 1;

                                        e.Handled = true;
                                        return;
                                    }
                                }
                            }
                            // Same-type entities fall back to culture-sensitive name order, with a
                            // null name sorting first.
                            e.Result = String.Compare(model1.Name, model2.Name);
                        }

                        e.Handled = true;
                    }
                }

            }
        }
        /// <summary>
        /// Setzt den Fokus auf das items, wenn noch nicht fokussiert und der binding an ein neues Element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="log"></param>
        private void TextEditControlFocusHandler(object sender, RoutedEventArgs log)
        {
            HandleTextEditControlFocus(sender);
        }


        /// <summary>
        /// Setzt den Fokus auf das items, wenn noch nicht fokussiert und der binding an ein neues Element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="log"></param>
        private void TextEditControlFocusHandler(object sender, DependencyPropertyChangedEventArgs log)
        {
            HandleTextEditControlFocus(sender);
        }

        /// <summary>
        /// Setzt den Fokus auf das items, wenn noch nicht fokussiert und der binding an ein neues Element
        /// </summary>
        /// <param name="sender"></param>
        private void HandleTextEditControlFocus(object sender)
        {
            // Focus is only taken when the sender is a TextEdit without keyboard focus, so a
            // control that already has focus is not refocused.
            if (sender is TextEdit control)
            {
                if (!control.IsKeyboardFocused)
                {
                    // Because of the null-conditional and the == true comparison, a null or
                    // non-entity DataContext counts as not new.
                    if ((control.DataContext as AuthEntityModelBase)?.IsNewEntity == true)
                    {
                        control.Focus();
                    }
                }
            }
        }
        #endregion
    }
}
