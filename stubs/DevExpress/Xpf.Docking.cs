// Stand-in for DevExpress.Xpf.Docking (dock layout): plain WPF containers with the layout properties the program sets.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Docking
{
	/// <summary>
	/// Only shows LayoutRoot. Panels cannot be docked, dragged, floated, closed or resized as they
	/// can in the library's DockLayoutManager.
	/// </summary>
	[ContentProperty(nameof(LayoutRoot))]
	public class DockLayoutManager : Decorator
	{
		public LayoutGroup LayoutRoot { get => Child as LayoutGroup; set => Child = value; }
	}

	/// <summary>
	/// Shows only its content, with no caption bar or panel buttons like those the library's
	/// LayoutPanel draws.
	/// </summary>
	public class LayoutPanel : ContentControl
	{
		public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(nameof(ItemWidth), typeof(GridLength), typeof(LayoutPanel), new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.AffectsParentMeasure));
		public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register(nameof(ItemHeight), typeof(GridLength), typeof(LayoutPanel), new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.AffectsParentMeasure));
		public GridLength ItemWidth { get => (GridLength)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
		public GridLength ItemHeight { get => (GridLength)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
	}

	// Shows its items side by side (or one under another), each sized by its ItemWidth (ItemHeight).
	public class LayoutGroup : ItemsControl
	{
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LayoutGroup),
			new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));
		public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public LayoutGroup() { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(LayoutGroupPanel))); }
	}

	/// <summary>
	/// Draws no splitters between the items, so the user cannot resize them. Sizes follow only
	/// ItemWidth or ItemHeight.
	/// </summary>
	internal class LayoutGroupPanel : Panel
	{
		bool Horizontal => (ItemsControl.GetItemsOwner(this) as LayoutGroup)?.Orientation != Orientation.Vertical;
		GridLength LengthOf(UIElement child) => child.Visibility == Visibility.Collapsed ? new GridLength(0) :
			child is LayoutPanel p ? (Horizontal ? p.ItemWidth : p.ItemHeight) : new GridLength(1, GridUnitType.Star);

		// Pixel lengths first, the rest shared by the star lengths.
		double[] Split(double total)
		{
			var lengths = InternalChildren.Cast<UIElement>().Select(LengthOf).ToArray();
			double rest = Math.Max(0, total - lengths.Where(l => l.IsAbsolute).Sum(l => l.Value)), stars = lengths.Where(l => l.IsStar).Sum(l => l.Value);
			return lengths.Select(l => l.IsAbsolute ? l.Value : l.IsStar && stars > 0 ? rest * l.Value / stars : 0).ToArray();
		}
		protected override Size MeasureOverride(Size availableSize)
		{
			double along = Horizontal ? availableSize.Width : availableSize.Height, across = Horizontal ? availableSize.Height : availableSize.Width, used = 0, max = 0;
			var split = Split(double.IsInfinity(along) ? 0 : along);
			for (int i = 0; i < InternalChildren.Count; i++)
			{
				var length = double.IsInfinity(along) ? double.PositiveInfinity : split[i];
				InternalChildren[i].Measure(Horizontal ? new Size(length, across) : new Size(across, length));
				var desired = InternalChildren[i].DesiredSize;
				used += Horizontal ? desired.Width : desired.Height;
				max = Math.Max(max, Horizontal ? desired.Height : desired.Width);
			}
			along = double.IsInfinity(along) ? used : along;
			return Horizontal ? new Size(along, max) : new Size(max, along);
		}
		protected override Size ArrangeOverride(Size finalSize)
		{
			var split = Split(Horizontal ? finalSize.Width : finalSize.Height);
			double at = 0;
			for (int i = 0; i < InternalChildren.Count; i++)
			{
				InternalChildren[i].Arrange(Horizontal ? new Rect(at, 0, split[i], finalSize.Height) : new Rect(0, at, finalSize.Width, split[i]));
				at += split[i];
			}
			return finalSize;
		}
	}
}

namespace DevExpress.Xpf.Docking.Customization
{
	internal static class NamespaceMarker { }
}
