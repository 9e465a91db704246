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
    }
}
