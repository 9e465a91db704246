/*
 * Code-behind that lets this XAML resource dictionary of templates be created from code by loading
 * its content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FieldManagement.Views
{
	/// <summary>
	/// Interaktionslogik für FieldManagementTemplates.xaml
	/// </summary>
	public partial class FieldManagementTemplates : ResourceDictionary
	{
		public FieldManagementTemplates()
		{
			InitializeComponent();
		}
	}
}
