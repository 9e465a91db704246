/*
 * Code-behind for a themed dialog of extended credential options: a checkbox that may start
 * indeterminate, a label that toggles it, and OK and Close handlers that set DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;

namespace TorroNix.PropertiesManagement.Views
{
	public partial class ExtendedCredOptions : ThemedWindow
	{
		public ExtendedCredOptions()
		{
			InitializeComponent();
		}

		private void CheckHideInaccessible_Checked(object sender, RoutedEventArgs e)
		{
			// Once the box has a definite value, three-state is turned off so the user cannot
			// cycle back to indeterminate.
			if (CheckHideInaccessible.IsChecked != null)
				CheckHideInaccessible.IsThreeState = false;
		}

		private void CheckHideInaccessibleLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (CheckHideInaccessible.IsEnabled)
			{
				CheckHideInaccessible.IsThreeState = false;
				// Indeterminate counts as unchecked, so a click on the label from that state
				// checks the box.
				CheckHideInaccessible.IsChecked = !(CheckHideInaccessible.IsChecked ?? false);
			}
		}

		private void CommandClose(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void CommandOK(object sender, RoutedEventArgs e)
		{
		   DialogResult = true;
		}
	}
}
