using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for PasswordPolicyList.xaml
    /// </summary>
    public partial class PasswordPolicyList
    {
        /// <summary>
        /// All layout and bindings of the password policy list live in the XAML, so the constructor
        /// only builds the component tree.
        /// </summary>
        public PasswordPolicyList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Leaving a policy with unsaved changes asks whether to save them.
        /// </summary>
        private void PolicyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as PasswordPolicyListModel)?.AskForSave(new SelectedItemChangedEventArgs(sender) { OldItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null, NewItem = e.AddedItems.Count > 0 ? e.AddedItems[0] : null });
        }
    }
}
