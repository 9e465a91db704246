using MelnoTec.Common;
using DevExpress.Xpf.Editors;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for EditMailConfiguration.xaml
    /// </summary>
    public partial class EditMailConfiguration : UserControl
    {
        public EditMailConfiguration()
        {
            InitializeComponent();
        }

        private void edit_Validate(object sender, ValidationEventArgs e)
        {
            // A string must also be non-empty; any other value only has to be non-null.
            e.IsValid = e.Value is string ? !string.IsNullOrEmpty(e.Value as string) : e.Value != null;
            e.ErrorContent = e.IsValid ? string.Empty : tr._("Invalid entry"); // Wrong entry
            // Marking the event handled keeps the editor from running its own validation over this
            // result.
            e.Handled = true;
        }

        // Entering a server profile's password or client secret drops its placeholder, so what is typed is saved.
        private void password_GotFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as SmtpServerSettings)?.DisablePlaceholder();
        }

        private void secret_GotFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as SmtpServerSettings)?.DisableSecretPlaceholder();
        }
    }
}
