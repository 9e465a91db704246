// ServerConfigItem.UpdateInternal: builds the server node's child pages while connected and drops them on disconnect.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.Config
{
	internal partial class ServerConfigItem
	{
		/// <summary>
		/// Server-side pages of the current session; null while they are not built.
		/// </summary>
		private ObservableCollection<IDynTreeItem> m_ServerItems;

		/// <summary>
		/// Runs on the UI thread. Only an explicit update (reconnect true) re-arms the single
		/// reconnect attempt of EditControl; status changes do not, so a failing connect cannot loop.
		/// </summary>
		private void UpdateInternal(bool reconnect)
		{
			if (reconnect)
			{
				m_DoReconnect = true;
			}
			UpdateIcon();
			if (!m_Connection.Connected)
			{
				// Disconnected: the server pages go, and so do the plug-in pages, whose plug-ins
				// the connection unloads with the session. The node keeps only its local settings.
				if (m_ServerItems != null)
				{
					IDisposable[] old = m_ChildItems.OfType<IDisposable>().ToArray();
					m_ChildItems.Clear();
					m_pluginConfigItems.Clear();
					m_ServerItems = null;
					foreach (IDisposable d in old)
					{
						d.Dispose();
					}
				}
				return;
			}
			// Built once per session, and only when logged in (not while connecting).
			if (m_ServerItems != null || m_Connection.Status != ConnectionStatus.Connected)
			{
				return;
			}
			ServerInformations info = m_Connection.GetServerInformations();
			if (ServerInformations == null)
			{
				InitEditControlModel(info?.InformationValues);
			}
			else
			{
				_ = UpdateInfos(info?.InformationValues);
			}
			ConnectionConfiguration c = m_Connection.Configuration;
			var items = new ObservableCollection<IDynTreeItem>
			{
				new AccountManagementItem(this),
				new ServerImpersonalisationItem(this, Model, info?.ImpersonalisationTokens)
			};
			if (Helper.HasPermission(c, DMSConnection.USER_MANAGEMENT))
			{
				items.Add(new UserManagementItem(this));
			}
			// Server-wide settings are for administrators; pushed settings also need a server
			// that supports them.
			if (Helper.HasPermission(c, DMSConnection.ADMIN))
			{
				items.Add(new ServerMailSettingsItem(this));
				items.Add(new ServerCredentialSettingsItem(this));
				items.Add(new ServerDmsParameterSettingsItem(this));
				// This page subscribes by hidden-string event names and may fail; the others stay.
				try { items.Add(new MenuBackgroundItem(this)); }
				catch (Exception ex) { MelnoTec.Common.Logging.WriteException(ex); }
				if (!Helper.HasPermission(c, DMSConnection.NO_PUSH_SETTINGS))
				{
					items.Add(new PushedGlobalSettingsParentItem(this));
				}
			}
			if (DMSOutlookSettingsIsAvailable(m_Connection))
			{
				items.Add(new ServerDMSOutlookSettingsItem(this));
			}
			m_ServerItems = items;
			m_ChildItems.AddCollection(items);
			// The plug-in pages go in last and fill in once the session's plug-ins are loaded.
			m_ChildItems.AddCollection(m_proxyCollection);
			PluginLoadingTask = UpdatePlugInItems();
		}
	}
}
