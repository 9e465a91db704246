// Stand-in for DevExpress.Xpf.Bars (menus and bar items): plain WPF elements with the properties and events the program uses; no rendering.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

namespace DevExpress.Xpf.Bars
{
	public interface IBarItem { }
	public interface IBarManagerControllerAction { }

	public class BarItemCollection : ObservableCollection<IBarItem> { }

	public class ItemClickEventArgs : RoutedEventArgs
	{
		public ItemClickEventArgs(BarItem item, BarItemLink link) { Item = item; Link = link; }
		public BarItem Item { get; }
		public BarItemLink Link { get; }
	}
	public class BarItemLink : FrameworkContentElement { }
	public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

	public class BarItem : FrameworkContentElement, IBarItem
	{
		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(object), typeof(BarItem));
		public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Register(nameof(ContentTemplate), typeof(DataTemplate), typeof(BarItem));
		public static readonly DependencyProperty GlyphTemplateProperty = DependencyProperty.Register(nameof(GlyphTemplate), typeof(DataTemplate), typeof(BarItem));
		public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BarItem));
		public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BarItem));
		public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(BarItem), new FrameworkPropertyMetadata(true));
		public static readonly DependencyProperty KeyGestureProperty = DependencyProperty.Register(nameof(KeyGesture), typeof(KeyGesture), typeof(BarItem));

		public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		public DataTemplate ContentTemplate { get => (DataTemplate)GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }
		public DataTemplate GlyphTemplate { get => (DataTemplate)GetValue(GlyphTemplateProperty); set => SetValue(GlyphTemplateProperty, value); }
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
		public KeyGesture KeyGesture { get => (KeyGesture)GetValue(KeyGestureProperty); set => SetValue(KeyGestureProperty, value); }

		public event ItemClickEventHandler ItemClick;
	}

	public class BarButtonItem : BarItem { }

	public class BarCheckItem : BarButtonItem
	{
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(BarCheckItem), new FrameworkPropertyMetadata(false));
		public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
	}

	public class BarItemSeparator : BarItem { }
	public class BarStaticItem : BarItem { }

	[ContentProperty(nameof(Items))]
	public class BarSubItem : BarItem
	{
		public static readonly DependencyProperty ItemLinksSourceProperty = DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(BarSubItem));
		public IEnumerable ItemLinksSource { get => (IEnumerable)GetValue(ItemLinksSourceProperty); set => SetValue(ItemLinksSourceProperty, value); }
		public BarItemCollection Items { get; } = new BarItemCollection();
	}

	[ContentProperty(nameof(Items))]
	public class PopupMenu : Popup
	{
		public static readonly DependencyProperty ItemLinksSourceProperty = DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(PopupMenu));
		public IEnumerable ItemLinksSource { get => (IEnumerable)GetValue(ItemLinksSourceProperty); set => SetValue(ItemLinksSourceProperty, value); }
		public BarItemCollection Items { get; } = new BarItemCollection();

		public event CancelEventHandler Opening;

		public void ShowPopup(UIElement control)
		{
			var e = new CancelEventArgs();
			Opening?.Invoke(this, e);
			if (e.Cancel) return;
			UpdatePlacement(control);
			IsOpen = true;
		}
		protected virtual void UpdatePlacement(UIElement control) => PlacementTarget = control;
	}

	[ContentProperty(nameof(Items))]
	public class ToolBarControl : System.Windows.Controls.Control
	{
		public BarItemCollection Items { get; } = new BarItemCollection();
	}

	public class PopupMenuInfo : PopupMenu
	{
		public static readonly DependencyProperty ItemTemplateSelectorProperty = DependencyProperty.Register(nameof(ItemTemplateSelector), typeof(System.Windows.Controls.DataTemplateSelector), typeof(PopupMenuInfo));
		public System.Windows.Controls.DataTemplateSelector ItemTemplateSelector { get => (System.Windows.Controls.DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); set => SetValue(ItemTemplateSelectorProperty, value); }
	}

	public static class BarManager
	{
		public static readonly DependencyProperty DXContextMenuProperty = DependencyProperty.RegisterAttached("DXContextMenu", typeof(PopupMenu), typeof(BarManager));
		public static void SetDXContextMenu(UIElement element, PopupMenu value) => element.SetValue(DXContextMenuProperty, value);
		public static PopupMenu GetDXContextMenu(UIElement element) => (PopupMenu)element.GetValue(DXContextMenuProperty);
	}

	public class InsertBarItemAction : IBarManagerControllerAction
	{
		public IBarItem Item { get; set; }
		public int ItemIndex { get; set; } = -1;
	}

	public class RemoveAction : IBarManagerControllerAction
	{
		public string ElementName { get; set; }
	}

	public class RemoveBarItemAndLinkAction : IBarManagerControllerAction
	{
		public string ItemName { get; set; }
	}
}
