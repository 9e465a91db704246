/*
 * Shows a user creation window; the text editor whose Loaded event is wired to TextEdit_Loaded
 * takes keyboard focus once loaded.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using System.Windows;

namespace TorroNix.Views {
	/// <summary>
	/// Interaction logic for CreateUser.xaml
	/// </summary>
	public partial class CreateUser : ThemedWindow {
		public CreateUser() {
			InitializeComponent();
		}

		private void TextEdit_Loaded(object sender, RoutedEventArgs e) {
			if (sender is TextEdit tEdit) {
				tEdit.Focus();
			}
		}
	}
}
