/*
 * Hosts a password prompt window whose password box, once loaded, takes keyboard focus with its
 * whole text selected.
 */
using MelnoTec.Common;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using System.Windows;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for AskPassword.xaml
    /// </summary>
    public partial class AskPassword : ThemedWindow
    {
        public AskPassword()
        {
            InitializeComponent();
        }

        private void PasswordBoxEdit_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting everything means a prefilled password is replaced by the first keystroke.
            if (sender is PasswordBoxEdit pwEdit)
            {
                pwEdit.Focus();
                pwEdit.SelectAll();
            }
        }
    }
}
