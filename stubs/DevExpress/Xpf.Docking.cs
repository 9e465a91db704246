// Stand-in for DevExpress.Xpf.Docking (dock layout): plain WPF containers with the layout properties the program sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Docking
{
	[ContentProperty(nameof(LayoutRoot))]
	public class DockLayoutManager : Decorator
	{
		public LayoutGroup LayoutRoot { get => Child as LayoutGroup; set => Child = value; }
	}

	public class LayoutPanel : ContentControl
	{
		public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(nameof(ItemWidth), typeof(GridLength), typeof(LayoutPanel), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));
		public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register(nameof(ItemHeight), typeof(GridLength), typeof(LayoutPanel), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));
		public GridLength ItemWidth { get => (GridLength)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
		public GridLength ItemHeight { get => (GridLength)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
	}

	public class LayoutGroup : ItemsControl
	{
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LayoutGroup), new PropertyMetadata(Orientation.Horizontal));
		public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
	}
}

namespace DevExpress.Xpf.Docking.Customization
{
	internal static class NamespaceMarker { }
}
