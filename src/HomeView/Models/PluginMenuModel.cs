/*
 * Adapts a plugin's IMenuModel into home view content, exposing its menu items as MenuItemModels
 * and keeping the selection in sync in both directions. The item proxy is built lazily and dropped
 * when the plugin replaces MenuItems. Selecting here writes the underlying IMenuItem to the
 * plugin, and plugin-side selection changes are mapped back to the top-level model that holds or
 * contains that item. The background image comes from the connection named by the addon id.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
	class PluginMenuModel : ViewModelBase, IHomeViewContent
	{
		private IMenuModel m_model;
		private SaveIndexProxyCollection m_proxyCollection;
		private SystemConnection m_connection;

		internal PluginMenuModel(IMenuModel model)
		{
            // The part of AddonId before the first '/' names the connection, e.g. "abc/menu" looks
            // up "abc". One reserved id, like a null AddonId, leaves the connection null. When the
            // connection has no image, the global background image is used.
            var split = model.AddonId?.Split('/');
            m_connection = null;
            if(split?.Length >= 1 && split[0] != "com.melnotec.dms.server")
                m_connection = ConnectionManager.ConnectionForId(split[0]);

            BackgroundImage = BackgroundImageManager.GetConnectionImage(m_connection) ?? BackgroundImageManager.BackgroundImage;
            m_model = model;
            m_model.PropertyChanged += ModelPropertyChanged;
        }
		public string Notification => null;
		public HomeViewNotificationType NotificationType => HomeViewNotificationType.Info;

		private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				case nameof(IMenuModel.MenuItems):
					// Dropping the proxy makes the next read of MenuItems wrap the new collection.
					m_proxyCollection = null;
					RaisePropertyChanged(nameof(MenuItems));
					break;
				case nameof(IMenuModel.SelectedMenuItem):
					MenuItemModel selectedItem = null;
					if(m_proxyCollection != null)
					{
						// Matches a top-level model whose item is the selection or whose direct
						// sub items contain it; deeper levels are not searched. Before MenuItems
						// is first read, the selection maps to null.
						selectedItem = m_proxyCollection.FirstOrDefault(i =>
						{
							if(i.Item != m_model.SelectedMenuItem)
							{
								return i.SubItems?.Any(si => si.Item == m_model.SelectedMenuItem) == true;
							}
							return true;
						});
					}
					// SetProperty is called directly rather than through the setter, so the value
					// is not written back to the plugin model.
					SetProperty(() => SelectedMenuItem, selectedItem);
					break;
			}
		}

		public string BackgroundImage { get; }

		public IList MenuItems
		{
			get
			{
				if(m_proxyCollection == null)
				{
					// deselectOnAction is false, so items stay selected after their command runs.
					m_proxyCollection = new SaveIndexProxyCollection(m_model.MenuItems, i => new MenuItemModel(this, i, 0, false));
				}
				return m_proxyCollection;
			}
		}

		public string Name => string.Empty;
		public HomeViewModel Parent => null;
		public IMenuItemModel SelectedMenuItem
		{
			get { return GetProperty(() => SelectedMenuItem); }
			set
			{
				if(SetProperty(() => SelectedMenuItem, value))
				{
					m_model.SelectedMenuItem = value?.Item;
				}
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<object> ToolItems => null;

		public System.Windows.Media.Color? HighlightColor => null;
    }
}
