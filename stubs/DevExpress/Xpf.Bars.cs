// Stand-in for DevExpress.Xpf.Bars (menus and bar items): bar items shown as plain WPF MenuItems (in a popup or a bar) with the properties and events the program uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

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

		// A click: a check item toggles, ItemClick is raised, then Command runs with CommandParameter.
		internal void PerformClick(BarItemLink link)
		{
			if (this is BarCheckItem check) check.IsChecked = check.IsChecked != true;
			ItemClick?.Invoke(this, new ItemClickEventArgs(this, link) { RoutedEvent = MenuItem.ClickEvent });
			if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
		}

		// Menu entries for bar items: caption, glyph, key gesture, sub-items and separators; hidden items are left out.
		internal static IEnumerable<Control> BuildMenuItems(IEnumerable items, BarItemLink link, Action afterClick)
		{
			foreach (var item in (items ?? new object[0]).OfType<BarItem>())
			{
				if (!item.IsVisible) continue;
				if (item is BarItemSeparator) { yield return new Separator(); continue; }
				var entry = new MenuItem { Header = item.Content, HeaderTemplate = item.ContentTemplate, IsEnabled = item.IsEnabled, ToolTip = item.ToolTip };
				if (item.GlyphTemplate != null) entry.Icon = new ContentPresenter { ContentTemplate = item.GlyphTemplate, Content = item.DataContext };
				if (item.KeyGesture != null) entry.InputGestureText = item.KeyGesture.GetDisplayStringForCulture(CultureInfo.CurrentUICulture);
				if (item is BarCheckItem check) entry.IsChecked = check.IsChecked == true;
				if (item is BarSubItem sub)
					foreach (var child in BuildMenuItems(sub.Items.Count > 0 ? sub.Items : sub.ItemLinksSource, link, afterClick)) entry.Items.Add(child);
				else
				{
					if (item.Command != null && !item.Command.CanExecute(item.CommandParameter)) entry.IsEnabled = false;
					entry.Click += (s, e) => { e.Handled = true; item.PerformClick(link); afterClick(); };
				}
				yield return entry;
			}
		}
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

	// Shows Items (else ItemLinksSource) as a vertical menu whenever it opens; a click runs the item, then closes it. Link.Parent of a click is this menu.
	// Items without another parent are its logical children, so they take its DataContext.
	[ContentProperty(nameof(Items))]
	public class PopupMenu : Popup
	{
		public static readonly DependencyProperty ItemLinksSourceProperty = DependencyProperty.Register(nameof(ItemLinksSource), typeof(IEnumerable), typeof(PopupMenu));
		public IEnumerable ItemLinksSource { get => (IEnumerable)GetValue(ItemLinksSourceProperty); set => SetValue(ItemLinksSourceProperty, value); }
		public BarItemCollection Items { get; } = new BarItemCollection();

		public event CancelEventHandler Opening;

		readonly Menu m_menu = new Menu { IsMainMenu = false, ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel))) };
		readonly BarItemLink m_link = new BarItemLink();
		public PopupMenu()
		{
			AddLogicalChild(m_link);
			Items.CollectionChanged += (s, e) =>
			{
				foreach (var item in (e.OldItems ?? new object[0]).OfType<FrameworkContentElement>().Where(i => i.Parent == this)) RemoveLogicalChild(item);
				foreach (var item in (e.NewItems ?? new object[0]).OfType<FrameworkContentElement>().Where(i => i.Parent == null)) AddLogicalChild(item);
			};
			StaysOpen = false;
			Placement = PlacementMode.MousePoint;
			Child = new Border { Child = m_menu, BorderThickness = new Thickness(1), BorderBrush = SystemColors.ControlDarkBrush, Background = SystemColors.MenuBrush };
		}
		protected override IEnumerator LogicalChildren => Items.OfType<FrameworkContentElement>().Where(i => i.Parent == this).Concat(new object[] { Child, m_link }).Where(c => c != null).GetEnumerator();
		protected IEnumerable Shown => Items.Count > 0 ? (IEnumerable)Items : ItemLinksSource;
		protected virtual bool HasEntries => (Shown ?? new object[0]).OfType<BarItem>().Any(i => i.IsVisible);
		protected ItemCollection Entries => m_menu.Items;

		public void ShowPopup(UIElement control)
		{
			var e = new CancelEventArgs();
			Opening?.Invoke(this, e);
			if (e.Cancel || !HasEntries) return;
			UpdatePlacement(control);
			IsOpen = false;
			IsOpen = true;
		}
		protected virtual void UpdatePlacement(UIElement control) => PlacementTarget = control;

		protected override void OnOpened(EventArgs e)
		{
			m_menu.Items.Clear();
			foreach (var entry in BarItem.BuildMenuItems(Shown, m_link, () => IsOpen = false)) m_menu.Items.Add(entry);
			base.OnOpened(e);
		}
	}

	// Shows Items as a bar of menu entries.
	[ContentProperty(nameof(Items))]
	public class ToolBarControl : System.Windows.Controls.Control
	{
		public BarItemCollection Items { get; } = new BarItemCollection();

		readonly Menu m_bar = new Menu { IsMainMenu = false };
		readonly BarItemLink m_link = new BarItemLink();
		public ToolBarControl()
		{
			AddLogicalChild(m_link);
			AddLogicalChild(m_bar);
			AddVisualChild(m_bar);
			Items.CollectionChanged += (s, e) => Fill();
			Loaded += (s, e) => Fill();
		}
		void Fill()
		{
			foreach (var item in Items.OfType<FrameworkContentElement>().Where(i => i.Parent == null)) AddLogicalChild(item);
			m_bar.Items.Clear();
			foreach (var entry in BarItem.BuildMenuItems(Items, m_link, () => { })) m_bar.Items.Add(entry);
		}
		protected override int VisualChildrenCount => 1;
		protected override Visual GetVisualChild(int index) => m_bar;
		protected override IEnumerator LogicalChildren => Items.OfType<FrameworkContentElement>().Where(i => i.Parent == this).Concat(new object[] { m_bar, m_link }).GetEnumerator();
		protected override Size MeasureOverride(Size constraint) { m_bar.Measure(constraint); return m_bar.DesiredSize; }
		protected override Size ArrangeOverride(Size arrangeBounds) { m_bar.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }
	}

	public class PopupMenuInfo : PopupMenu
	{
		public static readonly DependencyProperty ItemTemplateSelectorProperty = DependencyProperty.Register(nameof(ItemTemplateSelector), typeof(System.Windows.Controls.DataTemplateSelector), typeof(PopupMenuInfo));
		public System.Windows.Controls.DataTemplateSelector ItemTemplateSelector { get => (System.Windows.Controls.DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); set => SetValue(ItemTemplateSelectorProperty, value); }

		// Entries that are no bar items (view models) are shown through ItemTemplateSelector; a button clicked in one closes the menu.
		public PopupMenuInfo() => Child.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => IsOpen = false));
		IEnumerable<object> Models => (Shown ?? new object[0]).Cast<object>().Where(i => !(i is BarItem));
		protected override bool HasEntries => base.HasEntries || Models.Any();
		protected override void OnOpened(EventArgs e)
		{
			base.OnOpened(e);
			foreach (var model in Models) Entries.Add(new ContentPresenter { Content = model, ContentTemplateSelector = ItemTemplateSelector });
		}
	}

	// DXContextMenu: a right click on the element that nothing inside handled shows the menu; a menu without a DataContext of its own takes the element's.
	public static class BarManager
	{
		public static readonly DependencyProperty DXContextMenuProperty = DependencyProperty.RegisterAttached("DXContextMenu", typeof(PopupMenu), typeof(BarManager),
			new PropertyMetadata(null, (d, e) =>
			{
				if (!(d is UIElement element)) return;
				element.MouseRightButtonUp -= ShowContextMenu;
				if (e.NewValue != null) element.MouseRightButtonUp += ShowContextMenu;
				if (e.NewValue is PopupMenu menu && element is FrameworkElement owner && menu.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
					menu.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding(nameof(FrameworkElement.DataContext)) { Source = owner });
			}));
		public static void SetDXContextMenu(UIElement element, PopupMenu value) => element.SetValue(DXContextMenuProperty, value);
		public static PopupMenu GetDXContextMenu(UIElement element) => (PopupMenu)element.GetValue(DXContextMenuProperty);
		static void ShowContextMenu(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is UIElement element) || GetDXContextMenu(element) == null) return;
			e.Handled = true;
			GetDXContextMenu(element).ShowPopup(element);
		}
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
