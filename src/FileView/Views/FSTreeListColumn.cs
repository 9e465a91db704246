/*
 * Tree list column that adds a bindable string TypeName dependency property, null by default, with
 * no change callback.
 */
using System.Windows;
using DevExpress.Xpf.Grid;

namespace TorroNix.FileView.Views
{
	public class FSTreeListColumn : TreeListColumn
	{
		public static readonly DependencyProperty TymeNameProperty = DependencyProperty.Register("TypeName", typeof(string), typeof(FSTreeListColumn), new UIPropertyMetadata(null));

		public string TypeName
		{
			get { return (string)GetValue(TymeNameProperty); }
			set { SetValue(TymeNameProperty, value); }
		}
	}
}
