using System.Windows.Controls;

namespace TorroNix.FieldManagement.Views
{
	/// <summary>
	/// Interaction logic for YesNoConfigurationControl.xaml
	/// </summary>
	public partial class YesNoConfigurationControl : UserControl
	{
		public YesNoConfigurationControl()
		{
			// Loads the XAML-defined content of this control.
			this.InitializeComponent();
		}
	}
}
