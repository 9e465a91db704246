/*
 * Presents one server connection on the home view: its connect state, a merged menu of server,
 * documentation and plugin entries, and a settings button with connection actions. The constructor
 * starts LoadRootItems and subscribes weakly to the connection's session, configuration and
 * property events; Close removes those subscriptions. A new session reloads the menu and rebuilds
 * the settings entries in place, and a lost session empties the menu. Permission-dependent
 * visibility is refreshed by the actions that GetDMSMenuItems stores in m_onUpdate, which
 * ServerConfigurationChanged replays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using TorroNix.SystemItems;
using DevExpress.Mvvm;
using System.Collections;
using MelnoTec.Common;
using TorroNix.Collections;
using Microsoft.Win32;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.ClientPlugin.Base;
using TorroNix.Config;
using TorroNix.Dashboard;
using TorroNix.FileView.Models;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.HomeView.Models
{
  class HomeViewConnectionModel : ViewModelBase, IHomeViewContent
  {
    /// <summary>
    /// Wraps m_menuItems for binding and is what MenuItems returns, so clearing or adding to
    /// m_menuItems shows up here.
    /// </summary>
    private MenuMergeCollection m_mergedMenu;
    private ObservableCollection<object> m_advancedMenuItems;
    /// <summary>
    /// Visibility refreshers for permission-gated menu entries. GetDMSMenuItems clears the list
    /// before filling it, so only the entries from the latest build are refreshed.
    /// </summary>
    private List<Action> m_onUpdate = new List<Action>();

    public HomeViewConnectionModel(HomeViewModel parent, SystemConnection connection)
    {
      Parent = parent;
      Connection = connection;
      // m_menuItems must exist before LoadRootItems starts, because that method clears it
      // synchronously before its first await.
      m_menuItems = new CompositeCollection<MenuItemModel>();
      m_mergedMenu = new MenuMergeCollection(m_menuItems);
      // LoadingTask is still null here, so LoadRootItems takes the branch that sets m_isLoading.
      // If the connection is not connected, the method finishes synchronously with an empty menu.
      LoadingTask = LoadRootItems();

      // CanExecute is false only while the connection reports both Connected and Connecting at
      // once.
      ConnectCommand = new DelegateCommand(async () => await Connect(), () => !Connection.Connected || !Connection.Connecting);

      // Weak subscriptions keep the long-lived connection from holding this model alive. Close
      // must remove the same four handlers with the same arguments.
      WeakEventManager<SystemConnection, EventArgs>.AddHandler(Connection, "NewSession", ConnectionNewSession);
      WeakEventManager<SystemConnection, SessionLostEventArgs>.AddHandler(Connection, "SessionLost", ConnectionSessionLost);
      WeakEventManager<SystemConnection, EventArgs>.AddHandler(Connection, "ServerConfigurationChanged", ServerConfigurationChanged);
      // An empty property name subscribes to every PropertyChanged notification of the connection;
      // ConnectionPropertyChanged filters by name.
      PropertyChangedEventManager.AddHandler(Connection, ConnectionPropertyChanged, String.Empty);
    }

    public HomeViewModel Parent { get; }

    public void Close()
    {
      WeakEventManager<SystemConnection, EventArgs>.RemoveHandler(Connection, "NewSession", ConnectionNewSession);
      WeakEventManager<SystemConnection, SessionLostEventArgs>.RemoveHandler(Connection, "SessionLost", ConnectionSessionLost);
      WeakEventManager<SystemConnection, EventArgs>.RemoveHandler(Connection, "ServerConfigurationChanged", ServerConfigurationChanged);
      PropertyChangedEventManager.RemoveHandler(Connection, ConnectionPropertyChanged, String.Empty);
    }

    /// <summary>
    /// m_isConnecting keeps IsConnecting true after Connection.Connect returns until plugins and
    /// the menu are loaded. Exceptions are logged, and the flag is reset after the catch in every
    /// case.
    /// </summary>
    private async Task Connect()
    {
      try
      {
        m_isConnecting = true;
        ConnectionStatusChanged();
        var connectResult = Connection.Connect(ParentWindow);
        await Connection.PluginLoadingTask;
        // Dropping the cached tool items forces the ToolItems getter to rebuild the settings
        // button for the new connection state. The property change makes bindings read it again.
        m_toolItems = null;
        m_advancedMenuItems = null;
        RaisePropertyChanged(nameof(ToolItems));
        if (connectResult)
        {
          // Waits until the root items are loaded, because HasMenuItems is
          // only settled once LoadRootItems has finished.
          await LoadingTask;

          // HasMenuItems only turns true when a plugin supplies items, so a server without plugin
          // menus opens straight into the explorer window instead.
          if (!HasMenuItems)
          {
            MainWindowModel model = WindowManager.Instance.GetOrStartDMSWindow(ParentWindow.Id);
            // The continuation may run off the window's thread, so the activation and focus are
            // queued onto the window with InvokeAsync. They happen only when navigation produced a
            // result.
            model.GotoPath(new GotoPath { Server = Connection }).ContinueWith(a =>
            {
              if (a.Result != null)
              {
                model.Window.InvokeAsync(() =>
                {
                  model.Window.Activate();
                  if (model.FileViewModel != null)
                  {
                    model.FileViewModel.IsKeyFocussed = true;
                  }
                });
              }
            });
          }

        }
      }
      catch (Exception e)
      {
        Logging.WriteException(e);
      }
      // This sits outside the try, so the busy state is cleared even when connecting threw.
      m_isConnecting = false;
      ConnectionStatusChanged();
    }

    private CompositeCollection<MenuItemModel> m_menuItems { get; }

    public bool IsConnecting
    {
      // This reads true while the connection is still connecting, or while it is connected but
      // this model is still finishing Connect or LoadRootItems. For example, Connected with
      // m_isLoading set gives true; Connected with both flags clear gives false.
      get { return Connection.Connecting || (Connection.Connected && (m_isConnecting || m_isLoading)); }
    }

    /// <summary>
    /// This is set false at the start of every load and true only when at least one plugin returned
    /// a non-empty item list.
    /// </summary>
    public bool HasMenuItems
    {
      get { return GetProperty(() => HasMenuItems); }
      set { SetProperty(() => HasMenuItems, value); }
    }

    public bool HasFailMessage
    {
      get { return !string.IsNullOrWhiteSpace(Connection.LastConnectFailedMessage); }
    }

    bool m_isLoading;
    bool m_isConnecting;

    private void ConnectionStatusChanged()
    {
      // These four properties all depend on the connection flags and the two busy fields, so they
      // are raised together.
      RaisePropertiesChanged(nameof(IsConnecting), nameof(NotConnected), nameof(HasMenuItems), nameof(HasFailMessage));
    }

    public bool NotConnected
    {
      // This is false both while busy and once connected; it is true only for an idle, unconnected
      // connection.
      get { return !IsConnecting && !Connection.Connected; }
    }

    private void ConnectionNewSession(object sender, EventArgs e)
    {
      // Reloads the whole menu for the new session. LoadRootItems awaits any load still running
      // before it starts.
      LoadingTask = LoadRootItems();
      UpdateToolButton();
    }

    private void ConnectionSessionLost(object sender, SessionLostEventArgs e)
    {
      // Only the menu is emptied here; UpdateToolButton then swaps the settings entries to the
      // disconnected set.
      m_menuItems.Clear();
      UpdateToolButton();
    }

    private void ConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "ConfigurationState")
      {
        RaisePropertyChanged("ConfigurationState");
      }

      // Update availability changes are reported through the same status refresh as connection
      // state changes.
      if (e.PropertyName == "AvailableUpdateAsync" || e.PropertyName == "NewerServerAvailable")
      {
        ConnectionStatusChanged();
      }

      // The highlight color is derived from the connection's configured color.
      if (e.PropertyName == "ConfigColor")
      {
        RaisePropertyChanged("HighlightColor");
      }
    }

    public string Name
    {
      get { return Connection.Name; }
    }

    public Color? HighlightColor
    {
      get { return BackgroundImageManager.GetConnectionHighlight(Connection); }
    }

    public string BackgroundImage
    {
      // This falls back to the global background image when the connection has none of its own.
      get { return BackgroundImageManager.GetConnectionImage(Connection) ?? BackgroundImageManager.BackgroundImage; }
    }

    public void OnBackgroundImageChanged()
    {
      RaisePropertiesChanged(nameof(BackgroundImage));
    }

    public string IconName
    {
      get
      {
        return Connection.IsCloudConnection ? "server_cloud" : "server";
      }
    }

    public MelnoTec.SME.GUI.ISMEHelperService HelperService
    {
      get { return Parent?.HelperService; }
    }

    public IParentWindow ParentWindow
    {
      get { return Parent.ParentWindow; }
    }

    public SystemConnection Connection { get; }

    public DelegateCommand ConnectCommand { get; }

    public Task LoadingTask { get; private set; }

    /// <summary>
    /// If an earlier load is still running, this one waits for it before it clears and refills the
    /// menu. m_isLoading is only raised when nothing is pending. The outer empty catch swallows
    /// anything left, including a fault from the awaited load.
    /// </summary>
    private async Task LoadRootItems()
    {
      try
      {
        if (LoadingTask?.IsCompleted == false)
        {
          await LoadingTask;
        }
        else
        {
          m_isLoading = true;
        }

        try
        {
          ConnectionStatusChanged();
          // Resetting happens before the connection check, so a disconnected connection ends with
          // an empty menu and HasMenuItems false.
          HasMenuItems = false;
          m_menuItems.Clear();

          if (!Connection.Connected)
          {
            m_isLoading = false;
            ConnectionStatusChanged();
            return;
          }

          // The plugin list is only complete once plugin loading has finished, so it is enumerated
          // after this wait.
          await Connection.PluginLoadingTask;

          // index is captured by every factory lambda below, so each MenuItemModel gets the
          // counter value at the moment it is created. Server items come first, then the
          // documentation item, then plugin items.
          int index = 0;
          var dmsItems = await GetDMSMenuItems(Connection);
          m_menuItems.AddCollection(new SaveIndexProxyCollection(dmsItems, a => new MenuItemModel(this, a, index++, true)));
          var docItem = HomeViewStartModel.GetDocumentationItem();
          m_menuItems.Add(new MenuItemModel(this, docItem, index++, true));

          var hasMenuItems = false;
          foreach (SystemConnection.AddonInfo plugin in Connection.Plugins)
          {
            // Each plugin gets its own try, so one plugin failing to supply items is logged and
            // the others still load.
            try
            {
              var items = await plugin.Addon.MenuItems;
              if (items != null)
              {
                var collection = new SaveIndexProxyCollection(items, a => new MenuItemModel(this, a, index++, true));
                m_menuItems.AddCollection(collection);
                // Only plugin items count here. Server and documentation items alone leave
                // hasMenuItems false, which makes Connect open the explorer.
                hasMenuItems |= items.Count > 0;
              }
            }
            catch (Exception e)
            {
              Logging.WriteException(e);
            }
          }

          HasMenuItems = hasMenuItems;
          UpdateToolButton();
        }
        catch (Exception e)
        {
          Logging.WriteException(e);
        }

        // This runs after the inner catch as well, so the busy flag is cleared even when building
        // the menu failed.
        m_isLoading = false;
        ConnectionStatusChanged();
      }
      catch { }
    }

    public IList MenuItems
    {
      get { return m_mergedMenu; }
    }

    public IMenuItemModel SelectedMenuItem
    {
      get { return GetProperty(() => SelectedMenuItem); }
      set { SetProperty(() => SelectedMenuItem, value); }
    }

    ObservableCollection<object> m_toolItems;
    ButtonModel m_toolButton;

    /// <summary>
    /// The settings button is built once and cached under a lock. Connect sets the cache to null to
    /// force a rebuild. Its sub-items join the advanced entries, passed through a dispatcher proxy,
    /// with the default home menu items.
    /// </summary>
    public ObservableCollection<object> ToolItems
    {
      get
      {
        lock (this)
        {
          if (m_toolItems == null)
          {
            m_toolItems = new ObservableCollection<object>();
            m_toolButton = new ButtonModel()
            {
              Text = null,
              IconName = "settings",
              AlignRight = true
            };

            // This must run before the proxy is created, because Connect may have set
            // m_advancedMenuItems to null.
            UpdateAdvancedMenuItems();

            var items = new CompositeCollection<object>();
            items.AddCollection(new DispatcherProxyCollection<object, object>(m_advancedMenuItems, a => a));
            items.AddCollection(HomeViewModel.GetDefaultMenuItems(ParentWindow, Connection));
            m_toolButton.SubItems = items;
            // The button starts disabled when the combined sub-item list is empty.
            m_toolButton.IsEnabled = m_toolButton.SubItems.Count > 0;

            m_toolItems.Add(m_toolButton);
          }
        }
        return m_toolItems;
      }
    }

    public string Notification
    {
      get
      {
        DateTime date;
        String licenseData;
        // The license date is read from the server configuration as yyyyMMdd. A missing or
        // unparsable value yields no notification.
        if (Connection?.Configuration?.Configuration?.TryGetValue(DMSConnection.LICENSE_DATE, out licenseData) == true && DateTime.TryParseExact(licenseData, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
          // The parsed date is midnight, while DateTime.Now carries the time of day, so the
          // difference is fractional. A date 20 days ahead gives about 20, which is under 29, so
          // the message shows. Past dates give negative values and also show it.
          if ((date - DateTime.Now).TotalDays < 29)
          {
            return tr._("The license is valid until {0}.", date.Date.ToShortDateString());
          }
        }
        return null;
      }
    }

    public HomeViewNotificationType NotificationType
    {
      get
      {
        DateTime date;
        string licenseData;
        if (Connection?.Configuration?.Configuration?.TryGetValue(DMSConnection.LICENSE_DATE, out licenseData) == true && DateTime.TryParseExact(licenseData, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
          // The thresholds are checked from smallest to largest: 10 days left gives Error, 20
          // gives Warning, and 40 falls through to Info.
          if ((date - DateTime.Now).TotalDays < 15)
          {
            return HomeViewNotificationType.Error;
          }
          if ((date - DateTime.Now).TotalDays < 29)
          {
            return HomeViewNotificationType.Warning;
          }
        }

        return HomeViewNotificationType.Info;
      }
    }

    private void UpdateToolButton()
    {
      // Before ToolItems is first read there is no button. The lazy getter will build the entries
      // then, so nothing is done here.
      if (m_toolButton != null)
      {
        UpdateAdvancedMenuItems();
        m_toolButton.IsEnabled = m_toolButton.SubItems?.Count > 0;
      }
    }

    /// <summary>
    /// The existing collection is cleared rather than replaced, so the proxy inside the settings
    /// button keeps tracking it. The result always ends with a separator.
    /// </summary>
    private void UpdateAdvancedMenuItems()
    {
      if (m_advancedMenuItems == null)
      {
        m_advancedMenuItems = new ObservableCollection<object>();
      }
      else
      {
        m_advancedMenuItems.Clear();
      }

      if (Connection.Connected)
      {
        ButtonModel button = new ButtonModel()
        {
          Text = tr._("Disconnect"),
        };
        button.SetSafeCommand(ParentWindow, () => MainActions.DisconnectConnection(ParentWindow, Connection));
        m_advancedMenuItems.Add(button);

        // The SSL entry appears only with the admin or device-management permission.
        if (Helper.HasPermission(Connection.Configuration, DMSConnection.ADMIN) || Helper.HasPermission(Connection.Configuration, DMSConnection.DEVICE_MANAGEMENT))
        {

          button = new ButtonModel();
          button.Text = tr._("SSL settings of the server");
          button.IconName = "certificate_server";
          // The config window is opened with the connection id followed by the SSL feature id.
          button.SetSafeCommand(ParentWindow, () => ConfigWindow.Show(ParentWindow, Connection?.Id + ActionId.FeatureSslServer));
          m_advancedMenuItems.Add(button);
        }

        button = new ButtonModel();
        button.Text = tr._("Client settings");
        button.IconName = "server_settings";
        button.SetSafeCommand(ParentWindow, () => ConfigWindow.Show(ParentWindow, Connection?.Id));
        m_advancedMenuItems.Add(button);

        m_advancedMenuItems.Add(new BarButtonSeparator());

        ActionHelpers.ActionContext context = new ActionHelpers.ActionContext();
        context.ParentWindow = ParentWindow;
        context.ItemVisibility = ItemVisibility.ConnectionMenuItem;
        foreach (SystemConnection.AddonInfo plugin in Connection.Plugins)
        {
          IEnumerable<IAction> actions = null;
          IEnumerable<IToolbarAction> toolbarActions = null;

          plugin.Addon.GetActions(context, out actions, out toolbarActions);

          // A separator is added before each plugin that has actions, and ConvertActions adds a
          // leading separator of its own as well.
          if (actions != null && actions.Count() > 0)
          {
            m_advancedMenuItems.Add(new BarButtonSeparator());
            ConvertActions(m_advancedMenuItems, actions);
          }
        }
      }
      else if (Connection.IsCloudConnection && Helper.CustomCloudAllowed || Helper.CustomServersAllowed)
      {
        if (!Connection.ReadOnly)
        {
          ButtonModel button = new ButtonModel()
          {
            Text = tr._("Remove the server from the list"),
          };
          button.SetSafeCommand(ParentWindow, () => ConnectionManager.RemoveConnection(Connection));
          m_advancedMenuItems.Add(button);
        }
      }

      m_advancedMenuItems.Add(new BarButtonSeparator());
    }

    /// <summary>
    /// Maps plugin actions to button models, recursing into ChildActions for nested sub-menus, each
    /// of which also gets a leading separator. Buttons get a command only when the action has one,
    /// with CanExecute taken from action.IsEnabled.
    /// </summary>
    void ConvertActions(ObservableCollection<object> items, IEnumerable<IAction> actions)
    {
      if (actions != null && actions.Count() > 0)
      {
        items.Add(new BarButtonSeparator());
        foreach (var action in actions)
        {
          if (action.IsSeparator)
          {
            items.Add(new BarButtonSeparator());
          }
          else
          {
            ButtonModel button = new ButtonModel()
            {
              Text = action.Name,
            };
            if (action.HasAction)
            {
              button.SetSafeCommand(ParentWindow, action.PerformAction, () => action.IsEnabled);
            }

            if (action.ChildActions != null && action.ChildActions.Count() > 0)
            {
              button.SubItems = new ObservableCollection<object>();
              ConvertActions(button.SubItems, action.ChildActions);
            }

            items.Add(button);
          }
        }
      }
    }

    /// <summary>
    /// Builds everything synchronously and returns a completed task, so the await in LoadRootItems
    /// continues at once. The command parameter is used as the window id for GetOrStartDMSWindow,
    /// as Connect does with ParentWindow.Id.
    /// </summary>
    private Task<ObservableCollection<IMenuItem>> GetDMSMenuItems(SystemConnection connection)
    {
      m_onUpdate.Clear();
      var items = new MenuItemBase("Server_MenuItem", "Server")
      {
        IconName = "dms_server",
        SortIndex = 1000,
        MainItemName = tr._("Show in the explorer"),
        MainItemIcon = "dms_server",
        MainItemCommand = new DelegateCommand<String>((a) =>
       {
         MainWindowModel model = WindowManager.Instance.GetOrStartDMSWindow(a);
         model.GotoPath(new GotoPath { Server = connection }).ContinueWith(b =>
         {
           if (b.Result != null)
           {
             model.Window.InvokeAsync(() =>
             {
               model.Window.Activate();
               if (model.FileViewModel != null)
               {
                 model.FileViewModel.IsKeyFocussed = true;
               }
             });
           }
         });
       })
      };

      var subItems = new ObservableCollection<IMenuItem>();
      {
        MenuItemBase item = new MenuItemBase(ActionId.ItemSearch, tr._("Search"))
        {
          IconName = "search_tile",
          Command = new DelegateCommand<String>((a) =>
          {
            MainWindowModel model = WindowManager.Instance.GetOrStartDMSWindow(a);
            model.GotoPath(new GotoPath { Server = connection }).ContinueWith(b =>
            {
              if (b.Result != null)
              {
                model.Window.InvokeAsync(() =>
                {
                  model.SelectedTab = 1;//Search Tab is number two
                  model.Window.Activate();
                  // Focus is queued as a further dispatcher operation, so it runs after the tab
                  // switch and activation have been processed.
                  model.Window.InvokeAsync(() =>
                  {
                    model.SearchModel.QueryBoxFocussed = true;
                  });
                });

              }
            });
          })
        };
        subItems.Add(item);

        MenuItemBase favoritesItem = new MenuItemBase(ActionId.ItemHotfolder, tr._("Favorites"))
        {
          IconName = "hotfolder_search",
          Command = new DelegateCommand<String>((a) =>
          {
            MainWindowModel model = WindowManager.Instance.GetOrStartDMSWindow(a);

            model.GotoPath(new GotoPath
            {
              Server = connection,
              StructurePath = new[] { connection.FavoritesRootItem.Id },
              ContentPath = null
            }).ContinueWith(b =>
            {
              if (b.Result != null)
              {
                model.Window.InvokeAsync(() =>
                {
                  model.SelectedTab = 0;

                  model.Window.Activate();
                  model.Window.InvokeAsync(() =>
                  {
                    if (model.FileViewModel != null)
                    {
                      model.FileViewModel.IsKeyFocussed = true;
                    }
                  });
                });
              }
            });
          }, (a) => Helper.HasPermission(connection.Configuration, DMSConnection.OPEN_FAVORITES_FOLDER) || Helper.HasPermission(connection.Configuration, DMSConnection.FAVORITES_STRUCTURE)),
          IsVisible = Helper.HasPermission(connection.Configuration, DMSConnection.OPEN_FAVORITES_FOLDER) || Helper.HasPermission(connection.Configuration, DMSConnection.FAVORITES_STRUCTURE)
        };
        // The same permission test drives CanExecute, the initial visibility and this refresher,
        // so all three agree after a configuration change.
        m_onUpdate.Add(() => favoritesItem.IsVisible = Helper.HasPermission(connection.Configuration, DMSConnection.OPEN_FAVORITES_FOLDER) || Helper.HasPermission(connection.Configuration, DMSConnection.FAVORITES_STRUCTURE));
        subItems.Add(favoritesItem);

        item = new MenuItemBase("RecentEdits", tr._("Recent edits"))
        {
          IconName = "hotfolder_recent_work",
          IsVisible = connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.RECENT_EDITS),
          Command = new DelegateCommand<String>((a) =>
          {
            MainWindowModel model = WindowManager.Instance.GetOrStartDMSWindow(a);
            model.GotoPath(new GotoPath
            {
              Server = connection,
              StructurePath = new[] { connection.RecentEditsRootItem.Id },
              ContentPath = null
            }).ContinueWith(b =>
            {
              if (b.Result != null)
              {
                model.Window.InvokeAsync(() =>
                {
                  model.SelectedTab = 0;

                  model.Window.Activate();
                  model.Window.InvokeAsync(() =>
                  {
                    if (model.FileViewModel != null)
                    {
                      model.FileViewModel.IsKeyFocussed = true;
                    }
                  });
                });
              }
            });
          }, (a) => connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.RECENT_EDITS))
        };
        subItems.Add(item);
        {
          MenuItemBase scanItem = new MenuItemBase(ActionId.ItemScanImport, tr._("Import from VelriRen"))
          {
            IconName = "scan_import",
            Command = new DelegateCommand<String>(a =>
            {
              var dlg = new OpenFileDialog();
              dlg.Filter = tr._("VelriRen import file (*.cms)|*.cms");
              dlg.Multiselect = false;
              dlg.CheckFileExists = true;
              if (dlg.ShowDialog() == true)
              {
                try
                {
                  ScanImportResult result = null;
                  // The job assigns result through the closure, and the message is built after
                  // RunJob returns.
                  ProgressWrapper.RunJob(HelperService, tr._("Importing scanned documents ..."), (parent) =>
                  {
                    IProgressParentWindow parentWindow = parent;

                    using (FileStream stream = File.OpenRead(dlg.FileName))
                    {
                      BackgroundTask<ScanImportResult> task = connection.ContentConnection.ScanImport(stream);
                      task.Progress += (s, e) =>
                      {
                        // Import progress, status and the detail parameter's value are forwarded
                        // to the progress window.
                        parentWindow.Progress.Status(e.Progress, e.Status, e.Parameters?.FirstOrDefault(c => c.Key == DMSConnection.PARAM_DETAIL).Value);
                      };
                      // Blocking on the import inside the using keeps the file stream open until
                      // the server import has finished with it.
                      result = Task.Run(async () =>
                                                     {
                                                       ScanImportResult result1 = await task;
                                                       return result1;
                                                     }
                                                   ).Result;
                    }
                  }, ProgressWindow.Options.HideLowerPart);
                  string message = GetResultMessage(result);
                  if (!String.IsNullOrEmpty(message))
                  {
                    HelperService.ShowMessage(message, tr._("Message"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                  }
                }
                catch (Exception e)
                {
                  Logging.WriteException(e);
                  HelperService.ShowMessage(tr._("An error occurred while importing documents:") + e.Unwrap().Message, tr._("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
              }
            }, a => connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.SCAN_IMPORT)),
            IsVisible = connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.SCAN_IMPORT)
          };
          // Scan import visibility is refreshed on configuration changes, like the favorites
          // entry.
          m_onUpdate.Add(() => scanItem.IsVisible = connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.SCAN_IMPORT));
          subItems.Add(scanItem);
        }
      }
      items.SubItems = subItems;
      ObservableCollection<IMenuItem> menuItems = new ObservableCollection<IMenuItem>();
      menuItems.Add(items);
      if (Helper.HasPermission(connection.Configuration, DMSConnection.INITIALREQUEST))
      {
        // Initialrequest
        menuItems.Add(new InitialRequestItem(this));
      }

      //Check if we have permission to use the dashboard
      if (connection.Configuration.Permissions.Contains(DMSConnection.DASHBOARD))
      {
        //Realize the DMS dashboard item
        var dashboardItem = new DashboardMenuItem(Parent.ParentWindow, connection);
        menuItems.Add(dashboardItem);
      }

      return Task.FromResult(menuItems);
    }

    /// <summary>
    /// Builds the user summary of a scan import. For example, successful elements with 3 and 2
    /// documents plus one failed element with 1 give total 6 and success 5, producing "5 of 6
    /// documents were imported." followed by per-element lines.
    /// </summary>
    private string GetResultMessage(ScanImportResult result)
    {
      if (result == null)
      {
        return null;
      }

      int totalCount = result.Sucessfull.Sum(a => a.Count) + result.Failed.Sum(a => a.Count) + result.Invalid.Sum(a => a.Count);
      int successCount = result.Sucessfull.Sum(a => a.Count);
      // invalidCount and failedCount count elements, not documents, so a failed element with zero
      // documents still triggers its section.
      int invalidCount = result.Invalid.Count;
      int failedCount = result.Failed.Count;
      List<string> lines = new List<string>();

      // When nothing succeeded but some documents failed or were invalid, no summary line is
      // written; only the failure sections follow.
      if (successCount == 0 && totalCount == 0)
      {
        lines.Add(tr._("No documents were found in the import file."));
      }
      else if (totalCount == successCount)
      {
        lines.Add(tr.P_("{0} document was imported.", "{0} documents were imported.", totalCount, totalCount));
      }
      else if (successCount > 0)
      {
        lines.Add(tr._("{0} of {1} documents were imported.", successCount, totalCount));
      }

      if (successCount > 0)
      {
        // Elements are listed by name, and a blank line separates them from any failure sections.
        foreach (ScanImportElementResult element in result.Sucessfull.OrderBy(a => a.Name))
        {
          if (element.Count == 0)
          {
            lines.Add(tr._("{0}: no documents", element.Name));
          }
          else
          {
            lines.Add(tr.P_("{1}: {0} document", "{1}: {0} documents", element.Count, element.Count, element.Name));
          }
        }
        lines.Add(string.Empty);
      }

      if (failedCount > 0)
      {
        lines.Add(tr._("The following imports failed:"));
        foreach (ScanImportElementResult element in result.Failed.OrderBy(a => a.Name))
        {
          if (element.Count == 0)
          {
            lines.Add(tr._("{0}: {1}", element.Name, element.Detail ?? string.Empty));
          }
          else
          {
            lines.Add(tr.P_("{1}: {0} document {2}", "{1}: {0} documents {2}", element.Count, element.Count, element.Name, element.Detail ?? string.Empty));
          }
        }
      }

      if (invalidCount > 0)
      {
        lines.Add(tr._("The following imports are invalid:"));
        foreach (ScanImportElementResult element in result.Invalid.OrderBy(a => a.Name))
        {
          if (element.Count == 0)
          {
            lines.Add(tr._("{0}: {1}", element.Name, element.Detail ?? string.Empty));
          }
          else
          {
            lines.Add(tr.P_("{1}: {0} document {2}", "{1}: {0} documents {2}", element.Count, element.Count, element.Name, element.Detail ?? string.Empty));
          }
        }
        lines.Add(tr._("Invalid imports were not processed."));
      }

      if (!lines.Any())
      {
        return null;
      }
      // Lines are joined with CRLF for display in a message box.
      return string.Join("\r\n", lines);
    }

    private void ServerConfigurationChanged(object sender, EventArgs args)
    {
      try
      {
        // A snapshot is iterated so a reload that clears m_onUpdate does not disturb the loop. The
        // first exception ends the loop silently and skips the remaining refreshers.
        foreach (Action update in m_onUpdate.ToArray())
        {
          update();
        }
      }
      catch
      {
      }
      RaisePropertiesChanged(nameof(HasMenuItems), nameof(HasFailMessage));
    }

  }
}
