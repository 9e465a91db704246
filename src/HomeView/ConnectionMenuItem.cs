/*
 * Home-view menu entry bound to one SystemConnection. It takes its id and name from the
 * connection, picks an icon by connection kind and keeps its name in sync. Its command connects on
 * demand, then either selects the matching server in the parent view for cloud and server
 * connections, or opens a DMS window and navigates to the connection.
 */
using TorroNix.HomeView.Models;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.Base;
using DevExpress.Mvvm;
using System;
using System.ComponentModel;
using System.Linq;

namespace TorroNix.HomeView
{
  class ConnectionMenuItem : MenuItemBase
  {
    readonly SystemConnection m_connection;

    public ConnectionMenuItem(SystemConnection connection)
      : base(connection.Id, connection.Name)
    {
      // PropertyChangedEventManager subscribes weakly, so the connection does not keep this item
      // alive; only Name changes are forwarded.
      PropertyChangedEventManager.AddHandler(connection, ConnectionPropertyChanged, nameof(SystemConnection.Name));
    
      m_connection = connection;
      if (connection.IsCloudConnection)
        IconName = "Ovi_cloud";
      else if (connection.IsServerConnection)
        IconName = "computer";
      else
        IconName = "MelnoTecNetwork";

      if (connection.IsCloudConnection || connection.IsServerConnection)
        Command = new DelegateCommand<TorroNix.HomeView.Models.IHomeViewContent>(a =>
        {
          // If Connect returns false, the command does nothing more.
          if (!Connection.Connected)
            if (!Connection.Connect(a.Parent.ParentWindow, false, false, true))
              return;
          try
          {
            var conn = a.Parent.Servers.FirstOrDefault(b => b.Connection == Connection);
            if (conn != null)
              a.Parent.SelectedConnection = conn;
            // Reached even when Parent.Servers has no entry for this connection, in which case the
            // selected connection stays as it was.
            a.SelectedMenuItem = null;
          }
          catch (Exception exc)
          {
            Logging.WriteException(exc);
          }
        });
      else
        Command = new DelegateCommand<TorroNix.HomeView.Models.IHomeViewContent>(a =>
        {
          if (!Connection.Connected)
            if (!Connection.Connect(a.Parent.ParentWindow, false, false, false))
              return;
          try
          {
            var window = Singleton<WindowManager>.Instance.GetOrStartDMSWindow(a.Parent.ParentWindow.Id);
            window.Window.Activate();
            var path = new GotoPath();
            path.Server = Connection;
            window.GotoPath(path);
            a.SelectedMenuItem = null;
          }
          catch (Exception exc)
          {
            Logging.WriteException(exc);
          }
        });
    }

    void ConnectionPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      this.Name = Connection.Name;
    }

    public SystemConnection Connection
    {
      get { return m_connection;  }
    }
  }
}
