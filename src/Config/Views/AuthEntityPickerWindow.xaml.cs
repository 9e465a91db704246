using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using DevExpress.Xpf.Grid;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for AuthEntityPickerWindow.xaml
    /// </summary>
    public partial class AuthEntityPickerWindow : DevExpress.Xpf.Core.ThemedWindow
    {
        public AuthEntityPickerWindow()
        {
            InitializeComponent();
        }

        private void grid_CustomColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            var g = sender as GridControl;
            if (g != null)
            {
                if (e.Column == this.colName)
                {
                    // Names are sorted without regard for the type of the entity. That is, the conventional sort by names (as displayed) through String.Compare() is
                    // irritating since it depends on the position of the respective object label and not its type.
                    // Because of this, we guarantee that all "everybody" entities are displayed first, then all groups, then all users.
                    object it1 = g.GetRowByListIndex(e.ListSourceRowIndex1);
                    object it2 = g.GetRowByListIndex(e.ListSourceRowIndex2);
                    AuthEntityWrapper aew1 = it1 as AuthEntityWrapper;
                    if (aew1 != null)
                    {
                        AuthEntityWrapper aew2 = it2 as AuthEntityWrapper;
                        if (aew2 != null)
                        {
                            if (aew1.CredObjectType != aew2.CredObjectType)
                            {
                                // Subtracting the second type from the first reverses the enum
                                // order, so a higher CredObjectType value sorts first; only the
                                // sign of the difference is passed on.
                                int comp = (int)aew2.CredObjectType - (int)aew1.CredObjectType;
                                if (comp < 0)
                                    e.Result = -1;
                                else if (comp > 0)
                                    e.Result = 1;
                                else
                                    e.Result = 0;
                            }
                            else
                            {
                                // The "everybody" group is matched by its display name, ignoring
                                // case, and is pinned ahead of all other groups whatever the sort
                                // text says.
                                if (aew1.CredObjectType == CredentialObjectType.Group
                                    && (string.Equals(aew1.DisplayName, CredentialObjectContainer.FLAG_EVERYBODY_DN, StringComparison.OrdinalIgnoreCase) || string.Equals(aew2.DisplayName, CredentialObjectContainer.FLAG_EVERYBODY_DN, StringComparison.OrdinalIgnoreCase))
                                    && !string.Equals(aew1.DisplayName, aew2.DisplayName))
                                {
                                    e.Result = string.Equals(aew1.DisplayName, CredentialObjectContainer.FLAG_EVERYBODY_DN, StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                                }
                                else
                                {
                                    e.Result = string.Compare(aew1.DisplayName, aew2.DisplayName);
                                }
                            }
                            e.Handled = true;
                            // Rows that are not AuthEntityWrapper fall through unhandled and get
                            // the grid's default sort.
                            return;
                        }
                    }
                }
                else if (e.Column == this.colDescription)
                {
                    // Non-string values compare as null, which String.Compare orders before any
                    // string.
                    e.Result = String.Compare(e.Value1 as string, e.Value2 as string);
                    e.Handled = true;
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Typing can start in the search box at once, without a click.
            searchControl.Focus();
        }

        private void grid_RowDoubleClick(object sender, RowDoubleClickEventArgs e)
        {
            // If an element has been selected, a double click on a row confirms the dialog
            if (grid.SelectedItem != null)
                DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
