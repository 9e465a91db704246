/*
 * Shows a password change window that, on load, puts keyboard focus in the first useful visible
 * field.
 */
using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;

namespace TorroNix.Views {
	/// <summary>
	/// Interaction logic for ChangePasswordDialog.xaml
	/// </summary>
	public partial class ChangePasswordDialog : ThemedWindow {
		#region Construction
		public ChangePasswordDialog() {
			InitializeComponent();
		}
		#endregion Construction

		#region Event_Handling
		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Old-password fields (masked oldPw, then clear oldPwClear) win only while oldPw
			// displays no non-whitespace text; otherwise the visible new-password field gets
			// focus, and none does if no checked field is visible.
			if (oldPw.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(oldPw.DisplayText))
				oldPw.Focus();
			else if (oldPwClear.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(oldPw.DisplayText))
				oldPwClear.Focus();
			else if (newPw.Visibility == Visibility.Visible)
				newPw.Focus();
			else if (newPwClear.Visibility == Visibility.Visible)
				newPwClear.Focus();
		}
		#endregion Event_Handling
	}
}
