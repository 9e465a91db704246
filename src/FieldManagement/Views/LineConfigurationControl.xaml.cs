using System.Windows.Controls;

namespace TorroNix.FieldManagement.Views
{
	/// <summary>
	/// Interaction logic for LineConfigurationControl.xaml
	/// </summary>
	public partial class LineConfigurationControl : UserControl
	{
		public LineConfigurationControl()
		{
			// Builds the text editor declared in XAML.
			this.InitializeComponent();
		}
	}
}
