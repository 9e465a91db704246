/*
 * Code-behind of the cloud credential view; it opens hyperlinks by starting a process for the
 * link's absolute URI.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TorroNix.HomeView.Views
{
	/// <summary>
	/// Interaction logik für CloudCredentialView.xaml
	/// </summary>
	public partial class CloudCredentialView : UserControl
	{
		public CloudCredentialView()
		{
			InitializeComponent();
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			// Marking the event handled stops any further navigation handling of the link.
			e.Handled = true;
		}
	}
}
