/*
 * Supplies WPF binding helpers for the home view: a converter that multiplies bound numbers, one
 * that walks up the visual tree to a named ancestor, template selectors for submenus, tabs and
 * toolbar items, a popup menu that takes its placement from its button model, a proxy collection
 * that writes each item's position into it, and a bare view wrapper around one control. Each
 * template selector that owns resources builds one dictionary per thread on first use and looks
 * templates up in it by key. The toolbar menu item selector has no dictionary of its own and reads
 * the toolbar selector's.
 */
using TorroNix.Collections;
using TorroNix.HomeView.Models;
using TorroNix.HomeView.Views;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Xpf.Bars;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TorroNix.HomeView
{
	/// <summary>
	/// Multiplies every double in a multi-binding and skips values of any other type. With no
	/// doubles the result is 1.0, e.g. {2.0, "x", 3.0} gives 6.0 and {} gives 1.0.
	/// </summary>
	public class MultiplyConverter : IMultiValueConverter
	{
		public MultiplyConverter() { }

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			double result = 1.0;
			for(int i = 0; i < values.Length; ++i)
			{
				// Values arrive boxed, so the type must be exactly double: a bound int is skipped,
				// not converted.
				if(values[i] is double)
				{
					result *= (double)values[i];
				}
			}
			return result;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter is one-way, so any binding that writes back through it fails here.
			throw new Exception("Cannot convert back 'MultiplyConverter'");
		}
	}
	public class PopupMenuEx : PopupMenu
	{
		public PopupMenuEx() { }

		protected override void UpdatePlacement(UIElement control)
		{
			// Placement is copied from the button model each time placement is updated, before the
			// base class positions the popup. Other data contexts keep whatever Placement is
			// already set.
			if(this.DataContext is ButtonModel)
			{
				this.Placement = ((ButtonModel)DataContext).MenuPlacement;
			}
			base.UpdatePlacement(control);
		}
	}
	/// <summary>
	/// Returns the nearest ancestor of the bound element whose Name equals the converter parameter.
	/// The result is null when the value is not a FrameworkElement, the parameter is not a string,
	/// or no ancestor matches.
	/// </summary>
	public class RelativeElementConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(!(value is FrameworkElement))
				return null;

			if(!(parameter is string))
				return null;

			return FindUpVisualTree((FrameworkElement)value, parameter?.ToString());
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion

		/// <summary>
		/// Only ancestors are compared, never the starting element, so an element whose own Name
		/// matches is not returned. The recursion depth equals the distance to the match or to the
		/// root.
		/// </summary>
		private FrameworkElement FindUpVisualTree(DependencyObject initial, string targetName)
		{
			if(initial == null)
				return null;

			DependencyObject parent = VisualTreeHelper.GetParent(initial);

			if(parent == null)
				return null;

			if(parent is FrameworkElement && ((FrameworkElement)parent).Name == targetName)
				return parent as FrameworkElement;

			//recursive call:
			return FindUpVisualTree(parent, targetName);
		}
	}
	/// <summary>
	/// Keeps each wrapped MenuItemModel's ItemIndex equal to its position in this collection. All
	/// indices are rewritten after construction and after every forwarded change to the source
	/// collection.
	/// </summary>
	class SaveIndexProxyCollection : ProxyCollection<MenuItemModel, IMenuItem>
	{
		private ObservableCollection<IMenuItem> m_sourceCollection;

		public SaveIndexProxyCollection(ObservableCollection<IMenuItem> wrappedCollection, Func<IMenuItem, MenuItemModel> transform)
			: base(wrappedCollection, transform)
		{
			m_sourceCollection = wrappedCollection;
			SaveIndex();
		}

		protected override void PerformCollectionChange(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// The base change is applied first so the indices reflect the new order, e.g. an
			// insert at 0 moves the former first item's ItemIndex from 0 to 1.
			base.PerformCollectionChange(sender, e);
			SaveIndex();
		}

		private void SaveIndex()
		{
			for(int i = 0; i < Count; ++i)
			{
				this[i].ItemIndex = i;
			}
		}
	}
	/// <summary>
	/// Minimal view wrapper that only holds a control. Lifecycle and navigation calls do nothing,
	/// it reports no view properties and an empty selection, and SelectionChanged fires only when
	/// OnSelectionChanged is called.
	/// </summary>
	class SimpleViewControlWrapper : ViewModelBase, IViewControlWrapper
	{
		public SimpleViewControlWrapper() { }

		public UIElement Control
		{
			get { return GetProperty(() => Control); }
			set { SetProperty(() => Control, value); }
		}

		public void Attached() { }
		public void Detached() { }
		public void Reload() { }

		public ViewProperties ViewProperties => ViewProperties.None;
		private EventHandler m_SelectionChanged;
		public event EventHandler SelectionChanged
		{
			add { m_SelectionChanged += value; }
			remove { m_SelectionChanged -= value; }
		}
		public void OnSelectionChanged()
		{
			m_SelectionChanged?.Invoke(this, EventArgs.Empty);
		}
		public System.Collections.Generic.IEnumerable<ISelection> GetSelection()
		{
			return Array.Empty<ISelection>();
		}
		public void Goto(string[] contentPath)
		{
		}
	}
	public class SubmenuTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// ThreadStatic makes each thread build and cache its own MenuTemplates instance the first
		/// time it reads Resources.
		/// </summary>
		[ThreadStatic]
		private static ResourceDictionary m_dict;

		public SubmenuTemplateSelector() { }
		public static ResourceDictionary Resources
		{
			get
			{
				if(m_dict == null)
				{
					m_dict = new MenuTemplates();
				}
				return m_dict;
			}
		}

		public bool SmallTemplates { get; set; }

		/// <summary>
		/// Chooses one of four keys from two flags: the item's ShowOldMenu selects an Old variant
		/// and SmallTemplates a small one, e.g. ShowOldMenu true with SmallTemplates false gives
		/// submenuItemTemplateOld. Objects that are not IMenuItemModel get no template.
		/// </summary>
		public override DataTemplate SelectTemplate(object obj, DependencyObject container)
		{
			var menuItem = obj as IMenuItemModel;
			if(menuItem == null)
			{
				return null;
			}

			if(menuItem.Item.ShowOldMenu)
			{
				if(!SmallTemplates)
				{
					return (DataTemplate)Resources["submenuItemTemplateOld"];
				}
				else
				{
					return (DataTemplate)Resources["submenuSmallItemTemplateOld"];
				}
			}
			else
			{
				if(!SmallTemplates)
				{
					return (DataTemplate)Resources["submenuItemTemplate"];
				}
				else
				{
					return (DataTemplate)Resources["submenuSmallItemTemplate"];
				}
			}
		}
	}
	public class TabTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Per-thread cache of TabTemplates, built on that thread's first read of Resources.
		/// </summary>
		[ThreadStatic]
		private static ResourceDictionary m_dict;

		public TabTemplateSelector() { }
		public static ResourceDictionary Resources
		{
			get
			{
				if(m_dict == null)
				{
					m_dict = new TabTemplates();
				}
				return m_dict;
			}
		}

		/// <summary>
		/// Only the home tab model gets the home template. Every other ITabModel gets the normal
		/// one, and non-tab objects get null.
		/// </summary>
		public override DataTemplate SelectTemplate(object obj, DependencyObject container)
		{
			var tabItem = obj as ITabModel;
			if(tabItem == null)
			{
				return null;
			}

			if(tabItem is Models.HomeViewTabModel)
			{
				return (DataTemplate)Resources["tabTemplateHome"];
			}
			else
			{
				return (DataTemplate)Resources["tabTemplateNormal"];
			}
		}
	}
	/// <summary>
	/// The toolbar templates are created on the first read by either this selector or
	/// ToolbarTemplateSelector.
	/// </summary>
	public class ToolbarMenuItemTemplateSelector : DataTemplateSelector
	{
		public ToolbarMenuItemTemplateSelector() { }

		public override DataTemplate SelectTemplate(object obj, DependencyObject container)
		{
			if(obj is ButtonModel)
			{
				// Any non-null SubItems, even an empty collection, selects the menu-style button
				// template.
				if((obj as ButtonModel).SubItems != null)
				{
					return (DataTemplate)ToolbarTemplateSelector.Resources["BarButtonMenuItem"];
				}
				return (DataTemplate)ToolbarTemplateSelector.Resources["BarButtonItem"];
			}

			if(obj is BarButtonSeparator)
			{
				return (DataTemplate)ToolbarTemplateSelector.Resources["barItemSeparator"];
			}

			return null;
		}
	}
	public class ToolbarTemplateSelector : DataTemplateSelector
	{
		[ThreadStatic]
		private static ResourceDictionary m_dict;

		public ToolbarTemplateSelector() { }
		public static ResourceDictionary Resources
		{
			get
			{
				if(m_dict == null)
				{
					m_dict = new ToolbarTemplates();
				}
				return m_dict;
			}
		}

		public override DataTemplate SelectTemplate(object obj, DependencyObject container)
		{
			// Buttons with SubItems get the popup template and all others the toggle template.
			// Anything else, separators included, gets null.
			if(obj is ButtonModel)
			{
				if((obj as ButtonModel).SubItems != null)
				{
					return (DataTemplate)Resources["itemTemplatePopup"];
				}

				return (DataTemplate)Resources["itemTemplateToggle"];
			}

			return null;
		}
	}
}
