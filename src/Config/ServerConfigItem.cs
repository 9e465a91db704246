/*
 * Represents one server connection as a node in a configuration tree, with a settings page that
 * lists server and plugin status rows. Plugin configuration lists go through a chain of
 * collections: m_pluginConfigItems feeds m_mergedConfigItems, and m_proxyCollection wraps each
 * entry in a ServerPluginConfigItem and expands it when added. The lazily created
 * ServerGeneralConfigGroup supplies the initial values of the boolean settings and receives the
 * save. Connection status events drive Update, which moves work onto the UI dispatcher. The edit
 * control is built only while the connection is connected; otherwise reading it triggers a
 * reconnect attempt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TorroNix.Collections;
using TorroNix.Config.Models;
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;

namespace TorroNix.Config
{
    /// <summary>
    /// Configurationview for Server
    /// </summary>
	internal partial class ServerConfigItem : ModelValuesItem, IGroupParent
	{
		private const string m_ServerParentName = "server";

		/// <summary>
		/// Subscribed to ConnectionStatusChanged in the constructor and unsubscribed in Dispose, so
		/// every status change of this connection reaches Update.
		/// </summary>
		private SystemConnection m_Connection;

		/// <summary>
		/// Exposed as ChildItems; every IDisposable child in it is disposed along with this item.
		/// </summary>
		private CompositeCollection<IDynTreeItem> m_ChildItems;

		/// <summary>
		/// Receives whole plugin lists through AddRootList; the merged and proxy collections below
		/// are built on top of it.
		/// </summary>
		private CompositeCollection<IConfigItem> m_pluginConfigItems;

		private MergedConfigItemCollection m_mergedConfigItems;

		/// <summary>
		/// Maps each IConfigItem to a ServerPluginConfigItem bound to this item and its Id; its
		/// CollectionChanged handler expands newly added entries.
		/// </summary>
		private ProxyCollection<IDynTreeItem, IConfigItem> m_proxyCollection;

		private int m_SortIndex;

		private ModelValue<bool> m_AutoConnect;

		private ModelValue<bool> m_ShowNotifications;

		private ModelValue<bool> m_DoPhoneLookup;

		private ModelValue<bool> m_DefaultSettingsConnection;

	    private System.Windows.Controls.Control m_EditControl;

		private IList<ModelValue> m_PluginModelValues;

		private List<ConfigGroup> m_Groups = new List<ConfigGroup>();

		/// <summary>
		/// Alternates while the connection stays down, so EditControl starts a reconnect on every
		/// other read rather than on every read.
		/// </summary>
		private bool m_DoReconnect = true;

		/// <summary>
		/// Created on first use by GetConfigInstance and reused afterwards; PerformSave saves this
		/// same instance.
		/// </summary>
		private ServerGeneralConfigGroup m_ConfigGroup;

		/// <summary>
		/// The index into this array equals the number of divisions by 1024 performed in
		/// ConvertSizes.
		/// </summary>
		private string[] sizeUnitNames = new string[5] { tr._("Byte"), tr._("KB"), tr._("MB"), tr._("GB"), tr._("TB") };

		private const long ByteOverflow = 1024L;

		public Task PluginLoadingTask { get; private set; }

		public SystemConnection Connection => m_Connection;

		public override ObservableCollection<IDynTreeItem> ChildItems => m_ChildItems;

		public override int SortIndex => m_SortIndex;

		/// <summary>
		/// The value is read from the config group once, on first access, and cached; the same
		/// pattern holds for the three boolean properties below.
		/// </summary>
		public ModelValue<bool> AutoConnect
		{
			get
			{
				if (m_AutoConnect == null)
				{
					m_AutoConnect = new ModelValue<bool>(GetConfigInstance().AutoConnect);
				}
				return m_AutoConnect;
			}
		}

		public ModelValue<bool> ShowNotifications
		{
			get
			{
				if (m_ShowNotifications == null)
				{
					m_ShowNotifications = new ModelValue<bool>(GetConfigInstance().ShowNotifications);
				}
				return m_ShowNotifications;
			}
		}

		public ModelValue<bool> DoPhoneLookup
		{
			get
			{
				if (m_DoPhoneLookup == null)
				{
					m_DoPhoneLookup = new ModelValue<bool>(GetConfigInstance().DoPhoneLookup);
				}
				return m_DoPhoneLookup;
			}
		}

		public ModelValue<bool> DefaultSettingsConnection
		{
			get
			{
				if (m_DefaultSettingsConnection == null)
				{
					m_DefaultSettingsConnection = new ModelValue<bool>(GetConfigInstance().DefaultSettingsConnection);
				}
				return m_DefaultSettingsConnection;
			}
		}

		/// <summary>
		/// Takes a snapshot list of the group's model values on first access; values the group adds
		/// later are not picked up.
		/// </summary>
		public IEnumerable<ModelValue> PluginModelValues
		{
			get
			{
				if (m_PluginModelValues == null)
				{
                    List<ModelValue> list = new List<ModelValue>(GetConfigInstance().GetModelValues());
					m_PluginModelValues = list;
				}
				return m_PluginModelValues;
			}
		}

		/// <summary>
		/// The collection chain is built before the proxy subscribes, and the global-settings event
		/// is attached with a null source because the event is static; Dispose detaches both
		/// handlers.
		/// </summary>
		public ServerConfigItem(ConfigModel model, SystemConnection connection)
			: base(model, connection.Id, tr._("Server {0}", connection.Name))
		{
			Name = connection.Name;
			m_pluginConfigItems = new CompositeCollection<IConfigItem>();
			m_mergedConfigItems = new MergedConfigItemCollection(m_pluginConfigItems);
			m_proxyCollection = new ProxyCollection<IDynTreeItem, IConfigItem>(m_mergedConfigItems, (IConfigItem cItem) => new ServerPluginConfigItem(this, Id, cItem));
			m_proxyCollection.CollectionChanged += Collection_CollectionChanged;
			m_SortIndex = 20;
			m_ChildItems = new CompositeCollection<IDynTreeItem>();
			m_Connection = connection;
			m_Connection.ConnectionStatusChanged += Connection_ConnectionStatusChanged;
            WeakEventManager<ConnectionManager, EventArgs>.AddHandler(null, "GlobalSettingsConnectionChanged", ConnectionManager_GlobalSettingsConnectionChanged);
        }

		/// <summary>
		/// ToArray snapshots the disposable children first, so the loop is unaffected if disposing
		/// a child changes m_ChildItems.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeEditControl();
				IDisposable[] array = m_ChildItems.OfType<IDisposable>().ToArray();
				foreach (IDisposable disposable in array)
				{
					disposable.Dispose();
				}
				m_ChildItems.Clear();
				m_proxyCollection.CollectionChanged -= Collection_CollectionChanged;
				m_proxyCollection.Dispose();
				m_pluginConfigItems.Clear();
				m_Connection.ConnectionStatusChanged -= Connection_ConnectionStatusChanged;
                WeakEventManager<ConnectionManager, EventArgs>.RemoveHandler(null, "GlobalSettingsConnectionChanged", ConnectionManager_GlobalSettingsConnectionChanged);
            }
			base.Dispose(disposing);
		}

		internal void UpdateSortIndex(int newValue)
		{
			m_SortIndex = newValue;
		}

		/// <summary>
		/// Status changes refresh the item without requesting a new connection.
		/// </summary>
		private void Connection_ConnectionStatusChanged(object sender, EventArgs e)
		{
			Update(reconnect: false);
		}

		private void ConnectionManager_GlobalSettingsConnectionChanged(object sender, EventArgs e)
		{
			// Keeps the DefaultSettingsConnection checkbox in step when another connection becomes
			// the global settings connection.
			var isGlobalSettingsConnection = ConnectionManager.IsGlobalSettingsConnection(m_Connection);
			DefaultSettingsConnection.Value = isGlobalSettingsConnection;
		}

		/// <summary>
		/// Marshals to the dispatcher only when a HelperService exists and the caller is off its
		/// thread; with no HelperService the update runs inline on the calling thread.
		/// </summary>
		internal void Update(bool reconnect = true)
		{
			IHelperService helperService = HelperService;
			if (helperService != null && helperService.ThreadDispatcher.CheckAccess() == false)
			{
				HelperService.ThreadDispatcher.BeginInvoke((Action)delegate
				{
					SafeUpdateInternal(reconnect);
				});
			}
			else
			{
				SafeUpdateInternal(reconnect);
			}
		}

		/// <summary>
		/// A failing update is logged and the icon is still refreshed from the current status, so
		/// the exception never leaves the event handler.
		/// </summary>
		private void SafeUpdateInternal(bool reconnect)
		{
			try
			{
				UpdateInternal(reconnect);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				UpdateIcon();
			}
		}

		/// <summary>
		/// Waits until the connection has loaded its plugins, then awaits each plugin's config list
		/// in turn. A null list is skipped. Lists are added on the dispatcher thread because
		/// m_pluginConfigItems feeds the bound tree.
		/// </summary>
		private async Task UpdatePlugInItems()
		{
			await m_Connection.PluginLoadingTask;
			foreach (SystemConnection.AddonInfo plugin in m_Connection.Plugins)
			{
                var configItems = await plugin.Addon.ConfigItems;
				if (configItems == null)
				{
					continue;
				}
				IHelperService helperService = HelperService;
				if (helperService != null && helperService.ThreadDispatcher.CheckAccess() == false)
				{
					await HelperService.ThreadDispatcher.BeginInvoke((Action)delegate
					{
						AddRootList(configItems);
					});
				}
				else
				{
					AddRootList(configItems);
				}
			}
		}

		private void AddRootList(ObservableCollection<IConfigItem> configItems)
		{
			m_pluginConfigItems.AddCollection(configItems);
		}

		private void ExpandChilds(IEnumerable<IDynTreeItem> collection)
		{
			foreach (IDynTreeItem item in collection)
			{
				item.IsExpanded = true;
			}
		}

		/// <summary>
		/// Only Add actions matter; removed or replaced items need no expansion.
		/// </summary>
		private void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				ExpandChilds(e.NewItems.OfType<IDynTreeItem>());
			}
		}

		/// <summary>
		/// Builds the icon name from a prefix chosen by the cloud flag, a fixed segment, and a
		/// suffix for Connected versus any other status. Example: a connected cloud connection
		/// gives "server_cloud_online_4601". If reading the status throws, it falls back to Unkwon
		/// and the non-cloud prefix.
		/// </summary>
		private void UpdateIcon()
		{
			var connectionStatus = ConnectionStatus.Unkwon;
			var flag = false;
			try
			{
				connectionStatus = m_Connection?.Status ?? ConnectionStatus.Unkwon;
				flag = m_Connection?.IsCloudConnection ?? false;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			var text = (flag ? "server_cloud_online_" : "server_online_");
			text += "46";
			if (connectionStatus == ConnectionStatus.Connected)
			{
				text += "01";
			}
			else
			{
				text += "02";
			}
			IconName = text;
		}

		/// <summary>
		/// True only when the configuration exists, grants Meta_DMS_Users_Read, and does not carry
		/// the NO_PUSH_SETTINGS permission. A null connection or configuration gives false.
		/// </summary>
		private static bool DMSOutlookSettingsIsAvailable(SystemConnection connection)
		{
			if (connection?.Configuration != null && Helper.HasPermission(connection.Configuration, "Meta_DMS_Users_Read"))
			{
				ConnectionConfiguration configuration = connection?.Configuration;
				if ((object)configuration == null)
				{
					return false;
				}
				return !(Helper.HasPermission(configuration, DMSConnection.NO_PUSH_SETTINGS));
			}
			return false;
		}

		private ServerGeneralConfigGroup GetConfigInstance()
		{
			if (m_ConfigGroup == null)
			{
				m_ConfigGroup = new ServerGeneralConfigGroup(this, m_Connection);
			}
			return m_ConfigGroup;
		}

		/// <summary>
		/// Every model value is applied before the config group saves. A failure in either step is
		/// rethrown when allowException is set; otherwise it is shown to the user as a save error.
		/// </summary>
		public override void PerformSave(bool allowException)
		{
			try
			{
				Values.ForEach(delegate(ModelValue v)
				{
					v.Apply();
				});
				var cInstance = GetConfigInstance();
                cInstance?.Save();
			}
			catch (Exception ex)
			{
				if (allowException)
				{
					throw;
				}
				ShowSaveError(ex.Message);
			}
		}

		/// <summary>
		/// Replaces ServerInformations with a fresh collection, so rows from any earlier
		/// initialisation are dropped before InitInfos refills it.
		/// </summary>
		private void InitEditControlModel(ServerInformationValue[] serverInfo)
		{
			ServerName = m_Connection.Name;
			ServerInformations = new ObservableCollection<ServerInformation>();
			InitInfos(serverInfo);
			InitModelValues();
		}

		/// <summary>
		/// Clearing DataContext releases the view's bindings to this item before the reference is
		/// dropped.
		/// </summary>
		public override void DisposeEditControl()
		{
			if (m_EditControl != null)
			{
				m_EditControl.DataContext = null;
				m_EditControl = null;
			}
		}

		/// <summary>
		/// When connected, the view is created once and bound to this item, and later reads only
		/// refresh the info rows. When disconnected with m_DoReconnect set, Connect is queued on
		/// the helper service, and the flag is cleared. PropertyChanged is then raised so the
		/// getter runs again. A read that finds the connection still down resets the flag and shows
		/// the base control.
		/// </summary>
		public override System.Windows.FrameworkElement EditControl
		{
			get
			{
				if (m_Connection != null)
				{
					if (m_Connection.Connected)
					{
						if (m_EditControl == null)
						{
							m_EditControl = new ServerGeneralSettings
							{
								DataContext = this
							};
						}
						else
						{
							UpdateInfos();
						}
						return m_EditControl;
					}
					if (m_DoReconnect)
					{
						Model.HelperService.InvokeAsync(delegate
						{
							m_Connection.Connect(false, true, false);
							m_DoReconnect = false;
							RaisePropertyChanged("EditControl");
						});
						return base.EditControl;
					}
					m_DoReconnect = true;
				}
				return base.EditControl;
			}
		}

		/// <summary>
		/// Reverting is offered only while connected, since the values come from the live
		/// connection.
		/// </summary>
		public override bool CanRevertToDefault
		{
			get
			{
				if (m_Connection?.Connected != true)
				{
					return false;
				}
				return base.CanRevertToDefault;
			}
		}

		public bool Available_DefaultSettingsConnection => ConnectionManager.GlobalSettingsIsAvailable(m_Connection);

		/// <summary>
		/// Editable only when the manager allows it and the connection's GlobalSettingsState is
		/// nonzero.
		/// </summary>
		public bool GlobalSettingsConnectionIsEditable => ConnectionManager.GlobalSettingsConnectionIsEditable && m_Connection.GlobalSettingsState != 0;

		/// <summary>
		/// The cloud check wins over the server check; a connection that is neither, or a missing
		/// connection, gives no image.
		/// </summary>
		public string ServerImageName
		{
			get
			{
				if (m_Connection != null)
				{
					if (m_Connection.IsCloudConnection)
					{
						return "company_logo";
					}
					if (m_Connection.IsServerConnection)
					{
						return "server_order_management";
					}
				}
				return null;
			}
		}

		public string ServerName { get; private set; }

		public ObservableCollection<ServerInformation> ServerInformations { get; private set; }

		public GlobalConfigType GlobalConfigType => GlobalConfigType.Client;

		public List<ConfigGroup> Groups => m_Groups;

		/// <summary>
		/// Adds the connection-type rows under the "server" parent. Cloud connections get a client
		/// number and ID, which stay empty if ContentConnection is not a CloudConnection. Server
		/// connections get a version and Uri. The returned task of UpdateInfos is not awaited.
		/// </summary>
		private void InitInfos(IEnumerable<ServerInformationValue> serverInformations)
		{
			if (m_Connection.IsCloudConnection)
			{
				string text = string.Empty;
				string text2 = string.Empty;
				if (m_Connection.ContentConnection is CloudConnection cloudConnection)
				{
					text = cloudConnection.ClientId;
					text2 = ((ServerConnection)cloudConnection).ClientName;
				}
				UpdateInfo("server", tr._("Client number"), text2);
				UpdateInfo("server", tr._("Client ID"), text);
			}
			else if (m_Connection.IsServerConnection)
			{
				var text3 = string.Empty;
				if (m_Connection.ContentConnection is ServerConnection serverConnection)
				{
					text3 = serverConnection.ServerVersion;
				}
				UpdateInfo("server", tr._("Server type"), text3);
				UpdateInfo("server", tr._("Uri"), m_Connection.Uri);
			}
			UpdateInfos(serverInformations);
		}

		/// <summary>
		/// Fire-and-forget: the discard lets the getter return while plugin status rows are still
		/// being collected.
		/// </summary>
		private void UpdateInfos()
		{
			if (m_Connection.Connected)
			{
				_ = UpdateInfos(m_Connection.GetServerInformations().InformationValues);
			}
		}

		/// <summary>
		/// Server values with unknown names are skipped. A progress bar is shown only when both
		/// values are present and the allowed size is positive, scaled to 0 to 10000 and clamped.
		/// Example: 512 of 2048 gives 2500, and 3000 of 2048 gives 10000. Because ConvertSizes
		/// divides both values equally, the ratio is unchanged. Plugin status rows follow, each
		/// under its plugin's name.
		/// </summary>
		private async Task UpdateInfos(IEnumerable<ServerInformationValue> informationValues)
		{
			if (informationValues != null)
			{
				foreach (var v in informationValues)
				{
					var name = GetName(v.Name, out var isSize);
					if (string.IsNullOrEmpty(name))
					{
						continue;
					}
					var text = GetText(v.CurrentValue, v.AllowedValue, isSize, out var currentSize, out var allowedSize);
					if (string.IsNullOrEmpty(v.CurrentValue) == false && string.IsNullOrEmpty(v.AllowedValue) == false && allowedSize > 0.0)
					{
						var num = 10000;
						var num2 = (int)(num * currentSize / allowedSize);
						num2 = Math.Max(Math.Min(num2, num), 0);
						UpdateInfo("server", name, text, displayProgressBar: true, num2, 0, num);
					}
					else
					{
						UpdateInfo("server", name, text);
					}
				}
			}
            await m_Connection.PluginLoadingTask;
			foreach (SystemConnection.AddonInfo plugin in m_Connection.Plugins)
			{
                var statusItems = await plugin.Addon.GetPluginStatusItems();
				foreach (IPluginStatusItem item in statusItems)
				{
					if (item is IPluginStatusItemWithProgress pluginStatusItemWithProgress)
					{
						UpdateInfo(plugin.Name, pluginStatusItemWithProgress.Name, pluginStatusItemWithProgress.Text, displayProgressBar: true, pluginStatusItemWithProgress.CurrentValue, pluginStatusItemWithProgress.MinValue, pluginStatusItemWithProgress.MaxValue);
					}
					else
					{
						UpdateInfo(plugin.Name, item.Name, item.Text);
					}
				}
			}
		}

		/// <summary>
		/// Convenience overload for plain text rows without a progress bar.
		/// </summary>
		private void UpdateInfo(string parentName, string name, string text)
		{
			UpdateInfo(parentName, name, text, displayProgressBar: false, 0, 0, 0);
		}

		/// <summary>
		/// Upserts by the pair of parent name and row name, which prevents duplicate rows on
		/// repeated refreshes. An existing row keeps its ParentName and Name; only its text and
		/// progress values change.
		/// </summary>
		private void UpdateInfo(string parentName, string name, string text, bool displayProgressBar, int currentValue, int minValue, int maxValue)
		{
			ServerInformation serverInformation = null;
			foreach (ServerInformation serverInformation2 in ServerInformations)
			{
				if (string.Compare(parentName, serverInformation2.ParentName) == 0 && string.Compare(name, serverInformation2.Name) == 0)
				{
					serverInformation = serverInformation2;
					break;
				}
			}
			if (serverInformation == null)
			{
				ServerInformations.Add(new ServerInformation
				{
					ParentName = parentName,
					Name = name,
					Text = text,
					DisplayProgressBar = displayProgressBar,
					CurrentValue = currentValue,
					MinValue = minValue,
					MaxValue = maxValue
				});
				return;
			}
			serverInformation.Text = text;
			serverInformation.DisplayProgressBar = displayProgressBar;
			serverInformation.CurrentValue = currentValue;
			serverInformation.MinValue = minValue;
			serverInformation.MaxValue = maxValue;
		}

		/// <summary>
		/// Returning null for other names makes UpdateInfos skip those server values.
		/// </summary>
		private string GetName(string name, out bool isSize)
		{
			isSize = false;
			switch (name)
			{
			case "ApplicationMemorySizeInBytes":
				// All three names are byte counts and are converted to a readable unit.
				isSize = true;
				return tr._("Used memory");
			case "RepositorySizeInBytes":
				isSize = true;
				return tr._("Used storage space");
			case "AllowedRepositorySizeInBytes":
				isSize = true;
				return tr._("Account quota");
			default:
				return null;
			}
		}

		/// <summary>
		/// A value that fails to parse, including an empty one, leaves its size at 0. For non-size
		/// values, both present are joined with a space, such as "5 10". For size values, the text
		/// shows whichever side is present, or "used / allowed" in one shared unit.
		/// </summary>
		private string GetText(string currentValue, string allowedValue, bool isSize, out double currentSize, out double allowedSize)
		{
			string text = null;
			currentSize = 0.0;
			double.TryParse(currentValue, out currentSize);
			allowedSize = 0.0;
			double.TryParse(allowedValue, out allowedSize);
			if (isSize)
			{
                ConvertSizes(ref currentSize, ref allowedSize, out var unit);
				if (string.IsNullOrEmpty(currentValue))
				{
                    text = $"{allowedSize:N2} {unit}";
				}
				else if (string.IsNullOrEmpty(allowedValue))
				{
                    text = $"{currentSize:N2} {unit}";
				}
				else
				{
					text = $"{currentSize:N2} {unit} / {allowedSize:N2} {unit}";
				}
			}
			else if (string.IsNullOrEmpty(currentValue))
			{
				text = allowedValue;
			}
			else if (string.IsNullOrEmpty(allowedValue))
			{
				text = currentValue;
			}
			else
			{
                text = currentValue + " " + allowedValue;
			}
			return text;
		}

		private void ConvertSizes(ref double currentSize, ref double allowedSize, out string unit)
		{
			var i = 0;
			// Both values are divided together so they share one unit, chosen by the larger of the
			// two. Example: 512 bytes used of 2,097,152 allowed becomes 0.00049 and 2.00 with unit
			// "MB".
			for (; i < sizeUnitNames.Length && Math.Max(currentSize, allowedSize) >= 1024.0; i++)
			{
				currentSize /= 1024.0;
				allowedSize /= 1024.0;
			}
			// i is the number of divisions done, so it picks the matching unit name.
			unit = sizeUnitNames[i];
		}

		/// <summary>
		/// One row of the server information list. ParentName and Name are plain properties set
		/// once, while the displayed values notify bindings through BindableBase when UpdateInfo
		/// changes them.
		/// </summary>
		internal class ServerInformation : BindableBase
		{
			public string ParentName { get; set; }

			public string Name { get; set; }

			public string Text
			{
				get
				{
					return GetProperty(() => Text);
				}
				set
				{
					SetProperty(() => Text, value);
				}
			}

			public int MinValue
			{
				get
				{
					return GetProperty(() => MinValue);
				}
				set
				{
					SetProperty(() => MinValue, value);
				}
			}

			public int MaxValue
			{
				get
				{
					return GetProperty(() => MaxValue);
				}
				set
				{
					SetProperty(() => MaxValue, value);
				}
			}

			public int CurrentValue
			{
				get
				{
					return GetProperty(() => CurrentValue);
				}
				set
				{
					SetProperty(() => CurrentValue, value);
				}
			}

			public bool DisplayProgressBar
			{
				get
				{
					return GetProperty(() => DisplayProgressBar);
				}
				set
				{
					SetProperty(() => DisplayProgressBar, value);
				}
			}
		}
	}
}
