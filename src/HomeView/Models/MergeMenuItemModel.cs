/*
 * Presents several MenuItemModels that share one menu entry as a single item. Item, indices, view
 * and commands come from the first model in the list, while sub items of all models are joined in
 * one composite collection. Property changes of the model passed to the constructor are forwarded
 * under the same names. Invoking Command toggles this merged item as the selection of the first
 * model's parent and then runs that model's internal command.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
	class MergeMenuItemModel : ViewModelBase, IMenuItemModel
	{
		private List<MenuItemModel> m_items = new List<MenuItemModel>();
		public CompositeCollection<MenuItemModel> m_subItems;

		public MergeMenuItemModel(MenuItemModel item)
		{
			m_items.Add(item);
			PropertyChangedEventManager.AddHandler(item, ItemPropertyChanged, string.Empty);
			Command = new DelegateCommand(ExecuteCommand);
		}

		private void ExecuteCommand()
		{
			var selectedMenuTopItem = m_items.FirstOrDefault()?.Parent;
			if(selectedMenuTopItem != null)
			{
				if(selectedMenuTopItem.SelectedMenuItem == this)
				{
					selectedMenuTopItem.SelectedMenuItem = null;
				}
				else
				{
					selectedMenuTopItem.SelectedMenuItem = this;
				}
			}

			var cmd = m_items.FirstOrDefault()?.CommandInternal;
			if(cmd != null && cmd.CanExecute(null))
			{
				cmd.Execute(null);
			}
		}

		private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RaisePropertiesChanged(e.PropertyName);
		}

		public void AddItem(MenuItemModel item)
		{
			// Adding a model that is already present changes nothing.
			if(m_items.Contains(item))
				return;

			m_items.Add(item);
			// If the composite has already been built, the new model's sub items join it at once;
			// otherwise they are gathered when SubItems is first read.
			m_subItems?.AddCollection(item.SubItems);
		}

		public bool RemoveItem(MenuItemModel item)
		{
			// The last remaining model is never removed. The result is false when that model is
			// the one passed in, which tells the caller the merge has nothing else left; otherwise
			// it is true and nothing changes.
			if(m_items.Count == 1)
			{
				return m_items[0] != item;
			}

			m_items.Remove(item);
			m_subItems?.RemoveCollection(item.SubItems);
			// Raised because Item, View and the other first-model values may now come from a
			// different model.
			RaisePropertiesChanged();
			return true;
		}

		public IMenuItem Item => m_items.FirstOrDefault()?.Item;
		public int SourceIndex => m_items.FirstOrDefault()?.SourceIndex ?? 0;
		public int ItemIndex => m_items.FirstOrDefault()?.ItemIndex ?? 0;

		public ICommand Command { get; }
		public ICommand MainItemCommand => m_items.FirstOrDefault()?.MainItemCommand;

		public UIElement View => m_items.FirstOrDefault()?.View;
		public CompositeCollection<MenuItemModel> SubItems
		{
			get
			{
				if(m_subItems == null)
				{
					m_subItems = new CompositeCollection<MenuItemModel>();
					foreach(var item in m_items)
					{
						if(item.SubItems != null)
						{
							m_subItems.AddCollection(item.SubItems);
						}
					}
				}
				return m_subItems;
			}
		}
	}
}
