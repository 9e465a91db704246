/*
 * Holds the editable on/off settings of one SystemConnection: auto-connect, notifications, phone
 * lookup and whether it is the global settings connection. Each value starts from the connection.
 * Save writes them back. Whether this connection is the global settings connection is cached in
 * _defaultSettingsConnection. The cache is refreshed whenever ConnectionManager raises
 * GlobalSettingsConnectionChanged, through a weak handler added in the constructor and removed in
 * Dispose. Save compares the edited flag against this cache, so the global settings connection is
 * only rewritten when the user actually changed it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.ClientPlugin.Base.ConfigTreeItems.ConfigValues;
using MelnoTec.DMS.ClientPlugin.Base.Translator;

namespace TorroNix.Config;

internal class ServerGeneralConfigGroup : PluginConfigGroup, IDisposable
{
	private SystemConnection _connection;
	private bool _defaultSettingsConnection;
	private readonly SimpleValueConfigValue<bool> _autoConnect;
	private readonly SimpleValueConfigValue<bool> _showNotifications;
	private readonly SimpleValueConfigValue<bool> _doPhoneLookup;
	private readonly SimpleValueConfigValue<bool> _defaultSettingsConn;
	private bool _disposedValue;

	public ServerGeneralConfigGroup(IGroupParent parent, SystemConnection connection)
		: base(parent, connection)
	{
		Connection = connection;
		_defaultSettingsConnection = ConnectionManager.IsGlobalSettingsConnection(connection);
		_autoConnect = new SimpleValueConfigValue<bool>(this, "connection.autoconnect", connection.ReadOnly, connection.AutoConnect);
		_showNotifications = new SimpleValueConfigValue<bool>(this, "connection.notifications", connection.ReadOnly, connection.ShowNotifications);
		_doPhoneLookup = new SimpleValueConfigValue<bool>(this, "connection.phonelookup", connection.ReadOnly, connection.DoPhoneLookup);
		// Unlike the three values above, this flag is not tied to connection.ReadOnly. It starts
		// from the cached flag.
		_defaultSettingsConn = new SimpleValueConfigValue<bool>(this, "connection.defaultsettingsconnection", false, _defaultSettingsConnection, _defaultSettingsConnection);
		// The source is null because the event is static on ConnectionManager. The weak
		// subscription keeps this group from being held alive by the event.
		WeakEventManager<ConnectionManager, EventArgs>.AddHandler(null, "GlobalSettingsConnectionChanged", OnConnectionChanged);
	}

	public SystemConnection Connection
	{
		get
		{
			return _connection;
		}
		set
		{
			_connection = value;
		}
	}

	private void OnConnectionChanged(object sender, EventArgs e)
	{
		// The state is queried again rather than taken from the event arguments. Both the cached
		// flag and the shown value and default then follow the change, and Save's comparison stays
		// correct.
		_defaultSettingsConnection = ConnectionManager.IsGlobalSettingsConnection(Connection);
		DefaultSettingsConnection.UpdateValueAndDefaultValue(_defaultSettingsConnection);
	}

	public SimpleValueConfigValue<bool> AutoConnect => _autoConnect;

	public SimpleValueConfigValue<bool> ShowNotifications => _showNotifications;

	public SimpleValueConfigValue<bool> DoPhoneLookup => _doPhoneLookup;

	public SimpleValueConfigValue<bool> DefaultSettingsConnection => _defaultSettingsConn;

	internal override void Save()
	{
		base.Save();
		Connection.AutoConnect = AutoConnect.Value;
		Connection.ShowNotifications = ShowNotifications.Value;
		Connection.DoPhoneLookup = DoPhoneLookup.Value;
		ConnectionManager.UpdateConnection(Connection);
		// Nothing is written when the flag is unchanged. If the cache is true and the edited value
		// is false, null is passed, which clears the global settings connection and persists that
		// to the ini.
		if (_defaultSettingsConnection != DefaultSettingsConnection.Value)
		{
			if (DefaultSettingsConnection.Value)
			{
				ConnectionManager.SetGlobalSettingsConnection(Connection, writeToIni: true);
			}
			else
			{
				ConnectionManager.SetGlobalSettingsConnection(null, writeToIni: true);
			}
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		// This guard makes repeated Dispose calls harmless.
		if (!_disposedValue)
		{
			if (disposing)
			{
				WeakEventManager<ConnectionManager, EventArgs>.RemoveHandler(null, "GlobalSettingsConnectionChanged", OnConnectionChanged);
			}
			_disposedValue = true;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
	}
}
