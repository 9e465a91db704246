/*
 * Code-behind for a user control; its constructor only loads the XAML-defined content through
 * InitializeComponent and adds no behavior.
 */
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Data;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Layout.Core.Customization;
using System.Dynamic;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView.Views
{
	/// <summary>
	/// Interaction logic for FSToolbar.xaml
	/// </summary>
	public partial class FSToolbar : UserControl
	{
		public FSToolbar()
		{
			this.InitializeComponent();
		}
	}
}
