/*
 * Wraps a plugin menu item for the home view, adapting its commands to the argument type each one
 * declares and creating its view and child models on demand. Invoking Command toggles this item as
 * the parent content's selected item, then runs the adapted item command. The adapted commands
 * catch failures, log them and show an error box, and can clear the selection after running. Child
 * models come from a proxy over the item's SubItems and share this item's parent, source index and
 * deselect flag.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
	class MenuItemModel : ViewModelBase, IMenuItemModel
	{
		private IViewControlWrapper m_viewWrapper;
		private ProxyCollection<MenuItemModel, IMenuItem> m_subItems;
		private bool m_deselectOnAction;

		public MenuItemModel(IHomeViewContent parent, IMenuItem item, int sourceIndex = 0, bool deselectOnAction = true)
		{
			Parent = parent;
			MergeId = item.Id;
			Item = item;
			SourceIndex = sourceIndex;
			m_deselectOnAction = deselectOnAction;

			if(Item is INotifyPropertyChanged)
			{
				// Only Name changes on the item are watched, through a weak handler, and they are
				// re-raised under the name Name.
				PropertyChangedEventManager.AddHandler(Item as INotifyPropertyChanged, ItemPropertyChanged, nameof(Item.Name));
			}
			Command = new DelegateCommand(ExecuteCommand);
			CommandInternal = GetCommand(Item?.Command);
			MainItemCommand = GetCommand(Item?.MainItemCommand);
		}

		internal IHomeViewContent Parent { get; }

		private void ExecuteCommand()
		{
			var selectedMenuTopItem = Parent;
			if(selectedMenuTopItem != null)
			{
				// Invoking an item that is already selected deselects it, so two invocations in a
				// row leave nothing selected.
				if(selectedMenuTopItem.SelectedMenuItem == this)
				{
					selectedMenuTopItem.SelectedMenuItem = null;
				}
				else
				{
					selectedMenuTopItem.SelectedMenuItem = this;
				}
			}

			var cmd = CommandInternal;
			// The command runs with a null parameter, so a command expecting a FrameworkElement
			// receives the parent content paired with a null element.
			if(cmd != null && cmd.CanExecute(null))
			{
				cmd.Execute(null);
			}
		}

		/// <summary>
		/// Picks the argument from the interface the command implements, checked in this order: the
		/// parent content; that content paired with the parameter as a FrameworkElement; the parent
		/// window of the content's HomeViewModel; otherwise that model's Id. CanExecute uses the
		/// same mapping, and a null command can never execute.
		/// </summary>
		private IDelegateCommand GetCommand(ICommand cmd)
		{
			return new DelegateCommand<object>(a =>
			{
				if(cmd != null)
				{
					try
					{
						if(cmd is ICommand<IHomeViewContent>)
						{
							cmd.Execute(Parent);
						}
						else if(cmd is ICommand<(IHomeViewContent, FrameworkElement)>)
						{
							cmd.Execute((Parent, a as FrameworkElement));
						}
						else if(cmd is ICommand<IParentWindow>)
						{
							cmd.Execute(Parent.Parent?.ParentWindow);
						}
						else
						{
							cmd.Execute(Parent.Parent?.Id);
						}

						// Deselection runs only after Execute returns, because an exception jumps
						// straight to the handler.
						if(m_deselectOnAction)
						{
							Parent.SelectedMenuItem = null;
						}
					}
					catch(System.Exception ex)
					{
						Logging.WriteException(ex);
						TorroNix.Message.ErrorBox(Parent.Parent?.ParentWindow, ex.Unwrap().Message);
					}
				}
			},
				a =>
				{
					if(cmd == null)
						return false;

					if(cmd is ICommand<IHomeViewContent>)
					{
						return cmd.CanExecute(Parent);
					}
					else if(cmd is ICommand<(IHomeViewContent, FrameworkElement)>)
					{
						return cmd.CanExecute((Parent, a as FrameworkElement));
					}
					else if(cmd is ICommand<IParentWindow>)
					{
						return cmd.CanExecute(Parent.Parent?.ParentWindow);
					}
					else
					{
						return cmd.CanExecute(Parent.Parent?.Id);
					}
				});
		}

		private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RaisePropertiesChanged(nameof(Item.Name));
		}

		public string MergeId { get; private set; }

		public IMenuItem Item { get; private set; }
		public int SourceIndex { get; private set; }
		public int ItemIndex { get { return GetProperty(() => ItemIndex); } set { SetProperty(() => ItemIndex, value); } }

		public ICommand Command { get; }
		public ICommand CommandInternal { get; }
		public ICommand MainItemCommand { get; }

		public UIElement View

		{
			get
			{
				// The wrapper follows HasView on every read. It is created and attached when a
				// view appears and detached and dropped when the view goes, so turning HasView off
				// and on again yields a new wrapper.
				if(Item.HasView && m_viewWrapper == null)
				{
					m_viewWrapper = Item.CreateView();
					m_viewWrapper.Attached();
				}
				else if(!Item.HasView && m_viewWrapper != null)
				{
					m_viewWrapper.Detached();
					m_viewWrapper = null;
				}

				if(!Item.HasView)
				{
					return null;
				}

				return m_viewWrapper?.Control;
			}
		}
		public ProxyCollection<MenuItemModel, IMenuItem> SubItems
		{
			get
			{
				// Built once on the first read. The result stays null while the item has no
				// SubItems, and a later replacement of the Item.SubItems collection is not picked
				// up.
				if(m_subItems == null && Item.SubItems != null)
				{
					m_subItems = new SaveIndexProxyCollection(Item.SubItems,
						i =>
						{
							return new MenuItemModel(Parent, i, SourceIndex, m_deselectOnAction);
						});
				}
				return m_subItems;
			}
		}
	}
}
