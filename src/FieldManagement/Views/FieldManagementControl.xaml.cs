/*
 * Code-behind for a user control; its constructor only loads the XAML-defined content and adds no
 * logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

using DevExpress.Xpf.Grid;

namespace TorroNix.FieldManagement.Views
{
	/// <summary>
	/// Interaktionslogik für FieldManagementControl.xaml
	/// </summary>
	public partial class FieldManagementControl : System.Windows.Controls.UserControl
	{
		// Konstruktor
		public FieldManagementControl()
		{
			this.InitializeComponent();
		}
	}
}
