/*
 * Builds and maintains the home view's start menu: a top-level list holding a request entry, cloud
 * and server groups with their placeholder entries, an optional repository group and a help group,
 * whose child lists follow the connections announced by SystemConnection. The MenuItems getter
 * builds everything on first read under a lock on this instance, runs UpdateVisibility, and then
 * wraps the list in a proxy collection of MenuItemModel objects. Until that first read,
 * m_menuItems is null and the root-item handlers return at once. After it, each added or removed
 * root item is routed by connection kind to one child list, kept in comparer order, and followed
 * by UpdateVisibility, which switches placeholder entries against group entries. The constructor
 * subscribes to five static events and Close detaches the same five, so Close has to run for the
 * instance to stop receiving them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Design;
using System.Windows.Input;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.App.Connect.Messages;
using MelnoTec.DMS.Connection.DMSLogon;
using TorroNix.SystemItems;
using MelnoTec.Mapping.Seeds;
using DevExpress.Mvvm;
using DevExpress.Data.Filtering;
using TorroNix.Collections;
using DevExpress.Xpf.Bars;
using System.Runtime.Remoting.Lifetime;
using MelnoTec.Mapping;
using TorroNix.Models;
using TorroNix.Config;
using TorroNix.Views;
using MelveVo.Common.Enums;
using MelnoTec.Cloud.Hints;
using DevExpress.Data.Extensions;

namespace TorroNix.HomeView.Models
{
    internal class HomeViewStartModel : ViewModelBase, IHomeViewContent
    {

        /// <summary>
        /// Top-level entries in list order. It stays null until MenuItems is first read, and
        /// UpdateVisibility and both root-item handlers treat that null as "menu not built yet" and
        /// return without doing anything.
        /// </summary>
        private ObservableCollection<IMenuItem> m_menuItems;
        /// <summary>
        /// Wrapper returned by MenuItems, created only after InitMenuItems and UpdateVisibility
        /// succeed. If building throws, it stays null, the getter returns null, and the next read
        /// tries to build the whole menu again.
        /// </summary>
        private ProxyCollection<MenuItemModel,IMenuItem>  m_proxyCollection;

        /// <summary>
        /// Group entries and their child lists. InitCloudsItem, InitServersItem and InitRepoItem
        /// replace each field-initialized list with the same collection they assign to the group's
        /// SubItems, so the handlers can edit m_cloudItems, m_serverItems or m_repoItems directly
        /// and the group sees the change.
        /// </summary>
        private MenuItemBase m_initialCloudItem;
        private MenuItemBase m_cloudsItem;
        private ObservableCollection<IMenuItem> m_cloudItems = new ObservableCollection<IMenuItem>();
        private MenuItemBase m_initialServerItem;
        private MenuItemBase m_serversItem;
        private ObservableCollection<IMenuItem> m_serverItems = new ObservableCollection<IMenuItem>();
        private MenuItemBase m_initialRepoOpenItem;
        private MenuItemBase m_initialRepoCreateItem;
        private MenuItemBase m_reposItem;
        private ObservableCollection<IMenuItem> m_repoItems = new ObservableCollection<IMenuItem>();

        /// <summary>
        /// Tool bar content, built once on the first read of ToolItems and reused afterwards.
        /// </summary>
        private ObservableCollection<object> m_toolItems = null;
        private ButtonModel m_toolButton = null;

        /// <summary>
        /// The five static events keep a reference to this instance until Close removes the
        /// handlers, so every instance created here has to be closed.
        /// </summary>
        public HomeViewStartModel(HomeViewModel parent)
        {
            Parent = parent;

            SystemConnection.RootItemAdded += SystemConnectionRootItemAdded;
            SystemConnection.RootItemRemoved += SystemConnectionRootItemRemoved;
            ConnectionManager.GlobalSettingsConnectionChanged += GlobalSettingsConnectionChanged;
            Helper.ConfigChanged += HelperConfigChanged;
            BackgroundImageManager.BackgroundChanged += BackgroundImageChanged;
        }

        /// <summary>
        /// This start page never reports a notification; the type is fixed at Info and has no
        /// effect while the text is null.
        /// </summary>
        public string Notification => null;
        public HomeViewNotificationType NotificationType => HomeViewNotificationType.Info;

        /// <summary>
        /// A configuration change can flip the Helper flags that UpdateVisibility reads (custom
        /// clouds, custom servers, new repositories), so visibility is recomputed without
        /// rebuilding the menu.
        /// </summary>
        private void HelperConfigChanged(object sender, EventArgs e)
        {
            UpdateVisibility();
        }

        /// <summary>
        /// BackgroundImage has no backing field, so raising PropertyChanged is enough to make
        /// bindings read it again after the global settings connection changes.
        /// </summary>
        private void GlobalSettingsConnectionChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(BackgroundImage));
        }

        /// <summary>
        /// Background changes on any other connection are ignored; only the connection that
        /// ConnectionManager reports as the global settings connection triggers a refresh.
        /// </summary>
        private void BackgroundImageChanged(object sender, DataEventArgs<SystemConnection> e)
        {
            if (ConnectionManager.IsGlobalSettingsConnection(e.Data))
            {
                RaisePropertyChanged(nameof(BackgroundImage));
            }
        }

        public HomeViewModel Parent { get; }

        #region IHomeViewContent Members

        public string Name => tr._("Home");
        public Color? HighlightColor => null;
        public string BackgroundImage => BackgroundImageManager.DefaultBackgroundImage;

        /// <summary>
        /// Detaches exactly the handlers the constructor attached, in the same order. After this
        /// the model no longer reacts to connection, configuration or background events.
        /// </summary>
        public void Close()
        {
            SystemConnection.RootItemAdded -= SystemConnectionRootItemAdded;
            SystemConnection.RootItemRemoved -= SystemConnectionRootItemRemoved;
            ConnectionManager.GlobalSettingsConnectionChanged -= GlobalSettingsConnectionChanged;
            Helper.ConfigChanged -= HelperConfigChanged;
            BackgroundImageManager.BackgroundChanged -= BackgroundImageChanged;
        }

        /// <summary>
        /// Lazily built top-level menu. The lock covers InitMenuItems and UpdateVisibility, the
        /// same lock the root-item handlers take, so a handler cannot edit the child lists while
        /// they are being filled. Any exception is logged and swallowed, leaving the result null
        /// for this read.
        /// </summary>
        public IList MenuItems
        {
            get
            {
                if (m_proxyCollection == null)
                {
                    try
                    {
                        lock (this)
                        {
                            InitMenuItems();
                            UpdateVisibility();
                        }

                        // Each IMenuItem in m_menuItems is presented as a MenuItemModel that
                        // receives this model as its owner, so the views work with models rather
                        // than with the raw items.
                        m_proxyCollection = new SaveIndexProxyCollection(m_menuItems,
                            (i) => new MenuItemModel(this, i));
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                    }
                }
                return m_proxyCollection;
            }
        }

        /// <summary>
        /// Returns a single right-aligned button that has an icon and no text. Its drop-down holds
        /// a Configurations entry, a separator, and the default entries supplied by HomeViewModel
        /// for the parent window. The check and the build both happen under the instance lock, so
        /// concurrent first reads produce one list.
        /// </summary>
        public ObservableCollection<Object> ToolItems
        {
            get
            {
                lock (this)
                {
                    if (m_toolItems == null)
                    {
                        m_toolItems = new ObservableCollection<object>();

                        m_toolButton = new ButtonModel();
                        m_toolButton.Text = null;
                        m_toolButton.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.SettingsIconFileName}";
                        m_toolButton.AlignRight = true;
                        m_toolButton.IsEnabled = true;
                        ObservableCollection<Object> subItems = new ObservableCollection<object>();

                        ButtonModel button = new ButtonModel();
                        button.Text = tr._("Configurations");
                        button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.UserIconFileName}";
                        // The command runs against Parent.ParentWindow, so ParentWindow must
                        // already be available when ToolItems is first read.
                        button.SetSafeCommand(Parent.ParentWindow, () =>
                        {
                            ConfigWindow.Show(Parent.ParentWindow, ApplicationResources.AboutIconFileName);
                        });
                        subItems.Add(button);

                        subItems.Add(new BarButtonSeparator());

                        // The default entries are added after the separator in the order the
                        // helper returns them.
                        var itemModels = HomeViewModel.GetDefaultMenuItems(Parent.ParentWindow, null);

                        foreach (var item in itemModels)
                        {
                            subItems.Add(item);
                        }

                        m_toolButton.SubItems = subItems;
                        m_toolItems.Add(m_toolButton);
                    }
                }
                return m_toolItems;
            }
        }

        /// <summary>
        /// Stored through the ViewModelBase property store, so setting it raises change
        /// notification. Commands below set it to null after navigating away so the menu shows no
        /// selection.
        /// </summary>
        public IMenuItemModel SelectedMenuItem
        {
            get => GetProperty(() => SelectedMenuItem);
            set => SetProperty(() => SelectedMenuItem, value);
        }

        #endregion

        /// <summary>
        /// Routing checks the cloud flag first, then the server flag, and sends everything else to
        /// the repository list, so a connection flagged as both cloud and server is handled as a
        /// cloud. Only ConnectionMenuItem entries take part in the match, and placeholder entries
        /// are skipped.
        /// </summary>
        private void SystemConnectionRootItemRemoved(object sender, DataEventArgs<BaseItem> e)
        {
            lock (this)
            {
                if (m_menuItems == null)
                {
                    return;
                }
                var connection = e.Data.Connection;

                ObservableCollection<IMenuItem> menuItems;
                if (connection.IsCloudConnection)
                {
                    menuItems = m_cloudItems;
                }
                else if (connection.IsServerConnection)
                {
                    menuItems = m_serverItems;
                }
                else
                {
                    menuItems = m_repoItems;
                }
                int index = menuItems.FindIndex(
                    item => item is ConnectionMenuItem
                    && ((ConnectionMenuItem)item).Connection == connection);

                // When no entry matches, for example after a duplicate removal, nothing is
                // removed, but visibility is still recomputed.
                if (index >= 0)
                {
                    menuItems.RemoveAt(index);
                }
                UpdateVisibility();
            }
        }

        /// <summary>
        /// Same routing as the removal handler. A connection that already has an entry in the
        /// target list is not added again, so repeated notifications leave one entry.
        /// </summary>
        private void SystemConnectionRootItemAdded(object sender, DataEventArgs<BaseItem> e)
        {

            lock (this)
            {
                if (m_menuItems == null)
                {
                    return;
                }
                var connection = e.Data.Connection;

                ObservableCollection<IMenuItem> menuItems;
                if (connection.IsCloudConnection)
                {
                    menuItems = m_cloudItems;
                }
                else if (connection.IsServerConnection)
                {
                    menuItems = m_serverItems;
                }
                else
                {
                    menuItems = m_repoItems;
                }
                int index = menuItems.FindIndex(
                    item => item is ConnectionMenuItem
                    && ((ConnectionMenuItem)item).Connection == connection);

                if (index < 0)
                {
                    // Finds the first connection entry whose root item compares greater than the
                    // new one and inserts before it, which keeps the ascending order used when the
                    // lists were first filled. Example: with roots A and C present, adding B skips
                    // A, stops at C (index 1) and gives A, B, C. Adding D finds no greater entry
                    // and appends. Placeholder entries at the front of the repository list are not
                    // ConnectionMenuItem, so new connections always land after them.
                    index = menuItems.FindIndex(
                        item => item is ConnectionMenuItem
                        && FolderViewComparer.StaticCompare(((ConnectionMenuItem)item).Connection.RootItem, e.Data) > 0);

                    if (index < 0)
                    {
                        menuItems.Add(new ConnectionMenuItem(connection));
                    }
                    else
                    {
                        menuItems.Insert(index, new ConnectionMenuItem(connection));
                    }
                }
                UpdateVisibility();
            }
        }

        /// <summary>
        /// Applies the rule "placeholders while a list has no connections, group once it has one".
        /// With a null list, both comparisons against true and false are false, which hides the
        /// placeholder and the group alike.
        /// </summary>
        private void UpdateVisibility()
        {
            if (m_menuItems == null)
            {
                return;
            }

            if (m_initialCloudItem != null)
            {
                // The cloud placeholder appears only when custom clouds are allowed and there is
                // no cloud connection. With no connections and custom clouds not allowed, the
                // placeholder and the group are both hidden.
                m_initialCloudItem.IsVisible = Helper.CustomCloudAllowed && m_cloudItems?.Any(a => a is ConnectionMenuItem) == false;
            }
            if (m_cloudsItem != null)
            {
                m_cloudsItem.IsVisible = m_cloudItems?.Any(a => a is ConnectionMenuItem) == true;
            }

            if (m_initialServerItem != null)
            {
                // Same rule for servers: the placeholder needs CustomServersAllowed and an empty
                // list, and the group needs at least one connection.
                m_initialServerItem.IsVisible = Helper.CustomServersAllowed && m_serverItems?.Any(a => a is ConnectionMenuItem) == false;
            }
            if (m_serversItem != null)
            {
                m_serversItem.IsVisible = m_serverItems?.Any(a => a is ConnectionMenuItem) == true;
            }

            // m_initialRepoCreateItem and m_initialRepoOpenItem are created together with
            // m_reposItem in InitRepoItem, so checking the group for null also covers them. When
            // repositories are not allowed, all three stay null and this block is skipped.
            if (m_reposItem != null)
            {
                // The group title follows the same test as the placeholders: "Machine library"
                // once a repository connection exists, "Repositories" otherwise.
                m_reposItem.Name = m_repoItems?.Any(a => a is ConnectionMenuItem) == true ? tr._("Machine library") : tr._("Repositories");

                if (m_repoItems?.Any(a => a is ConnectionMenuItem) == true)
                {
                    m_initialRepoCreateItem.IsVisible = false;
                    m_initialRepoOpenItem.IsVisible = false;
                    m_reposItem.ShowOldMenu = false;
                }
                else
                {
                    // With no repository connections, Open stays available, while Create is shown
                    // only if new repositories are allowed. ShowOldMenu is on exactly while the
                    // placeholders are the group's only content.
                    m_initialRepoCreateItem.IsVisible = Helper.NewPACAllowed;
                    m_initialRepoOpenItem.IsVisible = true;
                    m_reposItem.ShowOldMenu = true;
                }
            }
        }

        #region Init Items

        /// <summary>
        /// The order of the Add calls sets the list order: request entry, cloud placeholder, cloud
        /// group, server placeholder, server group, then the repository group if allowed, and the
        /// help group last. Each Init method adds its own group at its end.
        /// </summary>
        private void InitMenuItems()
        {
            m_menuItems = new ObservableCollection<IMenuItem>();

            m_menuItems.Add(new InitialRequestItem(this));

            m_menuItems.Add(m_initialCloudItem = new InitialCloudItem(this));
            InitCloudsItem();

            m_menuItems.Add(m_initialServerItem = new InitialServerItem(this));
            InitServersItem();
            
            InitRepoItem();
            InitDocumentationItem();
        }

        private void InitCloudsItem()
        {
            // The identifier passed is the field name text "m_cloudsItem", and the visible title
            // is passed second.
            var cloudItem = m_cloudsItem = new MenuItemBase(nameof(m_cloudsItem), tr._("Cloud"));
            cloudItem.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.CloudIconFileName}";
            // The handlers return early while m_menuItems is null, so replacing the list here
            // cannot drop connections announced before the menu was built.
            cloudItem.SubItems = m_cloudItems = new ObservableCollection<IMenuItem>();

            // The Add action exists only when custom clouds are allowed. Otherwise the group only
            // lists existing connections.
            if (Helper.CustomCloudAllowed)
            {
                cloudItem.MainItemName = tr._("Add");
                cloudItem.MainItemIcon = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
                // The parameter pairs the home content with the element the popup is shown for.
                // The popup list is rebuilt on every click, so the Remove button's state reflects
                // the connections present at that moment.
                cloudItem.MainItemCommand = new DelegateCommand<(IHomeViewContent, FrameworkElement)>(param => {
                
                    var list = new List<ButtonModel>();
                    var button = new ButtonModel();
                    button.Text = tr._("Create new cloud");
                    button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
                    button.SetSafeCommand(Parent.ParentWindow, () => {
                        try
                        {
                            // A null result means nothing was added and is ignored. On success the
                            // new connection is looked up in Parent.Servers and selected there,
                            // and the menu selection is cleared. If the connection is not found
                            // there, nothing is selected.
                            var connection = MainActions.AddCloud(param.Item1.Parent.ParentWindow, null);
                            if (connection != null)
                            {
                                var view = Parent.Servers.FirstOrDefault(a => a.Connection == connection);
                                if (view != null)
                                {
                                    Parent.SelectedConnection = view;
                                    param.Item1.SelectedMenuItem = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            // The error text shows the message of the exception returned by Unwrap
                            // rather than the outer exception's message.
                            Message.ErrorBox(param.Item1.Parent.ParentWindow, tr._("An error occurred:\n{0}", ex.Unwrap().Message));
                        }
                    });
                    list.Add(button);

                    button = new ButtonModel();
                    button.Text = tr._("Remove cloud");
                    button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.ThrashIconFileName}";
                    button.SetSafeCommand(Parent.ParentWindow, () =>
                    {
                        // Only connections that are not read-only are offered for removal, sorted
                        // with the same comparer as the menu so both lists show the same order.
                        var connections = ConnectionManager.GetCloudConnections().Where(a => !a.ReadOnly).ToList();
                        connections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
                        var model = new RemoveConnectionModel(connections);
                        model.Title = tr._("Remove cloud");
                        var dlg = new RemoveConnectionDialog();
                        dlg.DataContext = model;
                        Parent.ParentWindow.HostDialog(dlg);
                    });
                    // The button is disabled when there are no cloud connections or all of them
                    // are read-only.
                    button.IsEnabled = ConnectionManager.GetCloudConnections().Any(a => !a.ReadOnly);
                    list.Add(button);

                    PopupMenuInfo info = new PopupMenuInfo
                    {
                        ItemTemplateSelector = new ToolbarTemplateSelector(),
                        ItemLinksSource = list
                    };
                    // The popup opens at the mouse position, with param.Item2 as its placement
                    // target.
                    info.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
                    info.ShowPopup(param.Item2);
                });
            }

            // Initial fill in comparer order of the root items. Later additions keep this order
            // through the insert logic in SystemConnectionRootItemAdded.
            var cloudConnections = ConnectionManager.GetCloudConnections().ToList();
            cloudConnections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
            foreach (var connection in cloudConnections)
            {
                cloudItem.SubItems.Add(new ConnectionMenuItem(connection));
            }
            
            m_menuItems.Add(cloudItem);
        }

        private void InitServersItem()
        {
            // Mirrors InitCloudsItem for server connections, with its own permission flag, dialogs
            // and list.
            var serverItem = m_serversItem = new MenuItemBase(nameof(m_serversItem), tr._("Servers"));
            serverItem.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.ServerIconFileName}";
            serverItem.SubItems = m_serverItems = new ObservableCollection<IMenuItem>();

            if (Helper.CustomServersAllowed)
            {
                serverItem.MainItemName = tr._("Add");
                serverItem.MainItemIcon = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
                serverItem.MainItemCommand = new DelegateCommand<(IHomeViewContent, FrameworkElement)>(param => {

                    var list = new List<ButtonModel>();
                    var button = new ButtonModel();
                    button.Text = tr._("Add server");
                    button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
                    button.SetSafeCommand(Parent.ParentWindow, () => {
                        try
                        {
                            // The address field is pre-filled with the current user name followed
                            // by "@", for example "operator@" for a user named operator.
                            var connection = MainActions.AddServer(param.Item1.Parent.ParentWindow, $"{Environment.UserName}@");
                            if (connection != null)
                            {
                                var view = Parent.Servers.FirstOrDefault(a => a.Connection == connection);
                                if (view != null)
                                {
                                    Parent.SelectedConnection = view;
                                    param.Item1.SelectedMenuItem = null;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.WriteException(e);
                            Message.ErrorBox(param.Item1.Parent.ParentWindow, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                        }
                    });
                    list.Add(button);

                    button = new ButtonModel();
                    button.Text = tr._("Remove server");
                    button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.ThrashIconFileName}";
                    button.SetSafeCommand(Parent.ParentWindow, () =>
                    {
                        // Only non-read-only servers appear in the removal dialog, sorted as in
                        // the menu.
                        var connections = ConnectionManager.GetServers().Where(a => !a.ReadOnly).ToList();
                        connections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
                        var model = new RemoveConnectionModel(connections);
                        model.Title = tr._("Remove server");
                        var dlg = new RemoveConnectionDialog();
                        dlg.DataContext = model;
                        Parent.ParentWindow.HostDialog(dlg);
                    });
                    // Disabled when no server is removable at the time the popup opens.
                    button.IsEnabled = ConnectionManager.GetServers().Any(a => !a.ReadOnly);
                    list.Add(button);

                    PopupMenuInfo info = new PopupMenuInfo
                    {
                        ItemTemplateSelector = new ToolbarTemplateSelector(),
                        ItemLinksSource = list
                    };
                    info.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
                    info.ShowPopup(param.Item2);
                });
            }

            // Servers are listed in comparer order, and later additions keep this order.
            var serverConnections = ConnectionManager.GetServers().ToList();
            serverConnections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
            foreach (var connection in serverConnections)
            {
                serverItem.SubItems.Add(new ConnectionMenuItem(connection));
            }
            m_menuItems.Add(serverItem);
        }

        private void InitRepoItem()
        {
            // Without repository permission, no group is built and m_reposItem and both
            // placeholder fields stay null. Repository connections announced later still go to
            // m_repoItems, which is then attached to no menu entry.
            if (!Helper.PACAllowed)
            {
                return;
            }

            var repoItem = m_reposItem = new MenuItemBase(nameof(m_reposItem), tr._("Repositories"));
            repoItem.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.RepositoryIconFileName}";
            repoItem.SubItems = m_repoItems = new ObservableCollection<IMenuItem>();

            repoItem.MainItemName = tr._("Add");
            repoItem.MainItemIcon = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
            // Unlike the other groups, the Add action is always present. Only its "Create new data
            // repository" entry depends on NewPACAllowed, while Open and Remove are always
            // offered.
            repoItem.MainItemCommand = new DelegateCommand<(IHomeViewContent, FrameworkElement)>(param => {

                var list = new List<ButtonModel>();
                ButtonModel button;
                if (Helper.NewPACAllowed)
                {
                    button = new ButtonModel();
                    button.Text = tr._("Create new data repository");
                    button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
                    button.SetSafeCommand(Parent.ParentWindow, () => {
                        try
                        {
                            // On success, the DMS window tied to this parent window's Id is
                            // fetched or started, brought to the front and navigated to the new
                            // connection, and the start menu selection is cleared. A null result,
                            // meaning nothing was created, does nothing.
                            var connection = MainActions.CreatePacFile(param.Item1.Parent.ParentWindow);
                            if (connection != null)
                            {
                                var win = Singleton<WindowManager>.Instance.GetOrStartDMSWindow(param.Item1.Parent.ParentWindow.Id);
                                win.Window.Activate();
                                var path = new GotoPath();
                                path.Server = connection;
                                win.GotoPath(path);
                                param.Item1.SelectedMenuItem = null;
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.WriteException(e);
                            Message.ErrorBox(param.Item1.Parent.ParentWindow, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                        }
                    });
                    list.Add(button);
                }

                button = new ButtonModel();
                button.Text = tr._("Open Repository...");
                button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.OpenIconFileName}";
                button.SetSafeCommand(Parent.ParentWindow, () => {

                    try
                    {
                        // Same navigation sequence as for a created repository, applied to an
                        // opened one.
                        var connection = MainActions.OpenPacFile(param.Item1.Parent.ParentWindow);
                        if (connection != null)
                        {
                            var win = Singleton<WindowManager>.Instance.GetOrStartDMSWindow(param.Item1.Parent.ParentWindow.Id);
                            win.Window.Activate();
                            var path = new GotoPath();
                            path.Server = connection;
                            win.GotoPath(path);
                            param.Item1.SelectedMenuItem = null;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                        Message.ErrorBox(param.Item1.Parent.ParentWindow, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                    }
                });
                list.Add(button);

                button = new ButtonModel();
                button.Text = tr._("Remove data repository");
                button.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.ThrashIconFileName}";
                button.SetSafeCommand(Parent.ParentWindow, () =>
                {
                    // Only repositories that are not read-only are listed for removal, in menu
                    // order.
                    var connections = ConnectionManager.GetPACS().Where(a => !a.ReadOnly).ToList();
                    connections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
                    var model = new RemoveConnectionModel(connections);
                    model.Title = tr._("Remove data repository");
                    var dlg = new RemoveConnectionDialog();
                    dlg.DataContext = model;
                    Parent.ParentWindow.HostDialog(dlg);
                });
                button.IsEnabled = ConnectionManager.GetPACS().Any(a => !a.ReadOnly);
                list.Add(button);

                PopupMenuInfo info = new PopupMenuInfo
                {
                    ItemTemplateSelector = new ToolbarTemplateSelector(),
                    ItemLinksSource = list
                };
                info.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
                info.ShowPopup(param.Item2);
            });

            MenuItemBase item;
            // The two placeholder entries go at the front of the repository child list, before any
            // connection entry. Their commands take the home content directly instead of the tuple
            // used by the Add popup.
            m_initialRepoCreateItem = item = new MenuItemBase(nameof(m_initialRepoCreateItem), tr._("Create new data repository"));
            item.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.PlusIconFileName}";
            item.Command = new DelegateCommand<IHomeViewContent>( a =>
            {
                try
                {
                    try
                    {
                        var connection = MainActions.CreatePacFile(a.Parent.ParentWindow);
                        if (connection != null)
                        {
                            var win = Singleton<WindowManager>.Instance.GetOrStartDMSWindow(a.Parent.ParentWindow.Id);
                            win.Window.Activate();
                            var path = new GotoPath();
                            path.Server = connection;
                            win.GotoPath(path);
                            a.SelectedMenuItem = null;
                        }
                    }
                    catch(Exception e)
                    {
                        Logging.WriteException(e);
                        Message.ErrorBox(a.Parent.ParentWindow, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    Message.ErrorBox(a.Parent.ParentWindow, tr._("An error occurred:\n{0}", ex.Unwrap().Message));
                }
            });
            repoItem.SubItems.Add(item);

            // The Open placeholder runs the same open-and-navigate sequence as the popup's Open
            // entry.
            m_initialRepoOpenItem = item = new MenuItemBase(nameof(m_initialRepoOpenItem), tr._("Open Repository..."));
            item.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.OpenIconFileName}";
            item.Command = new DelegateCommand<IHomeViewContent>(a =>
            {
                try
                {
                    var connection = MainActions.OpenPacFile(a.Parent.ParentWindow);
                    if (connection != null)
                    {
                        var win = Singleton<WindowManager>.Instance.GetOrStartDMSWindow(a.Parent.ParentWindow.Id);
                        win.Window.Activate();
                        var path = new GotoPath();
                        path.Server = connection;
                        win.GotoPath(path);
                        a.SelectedMenuItem = null;
                    }
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    Message.ErrorBox(a.Parent.ParentWindow, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                }
            });
            repoItem.SubItems.Add(item);

            // Applies the same rule as the repository branch of UpdateVisibility, so the group
            // starts in a consistent state. The title is set later by UpdateVisibility, which
            // MenuItems calls right after InitMenuItems.
            var repoConnections = ConnectionManager.GetPACS().ToList();
            repoConnections.Sort((a, b) => FolderViewComparer.StaticCompare(a.RootItem, b.RootItem));
            if (repoConnections.Count > 0)
            {
                m_initialRepoCreateItem.IsVisible = false;
                m_initialRepoOpenItem.IsVisible = false;
                repoItem.ShowOldMenu = false;
            }
            else
            {
                m_initialRepoCreateItem.IsVisible = Helper.NewPACAllowed;
                m_initialRepoOpenItem.IsVisible = true;
                repoItem.ShowOldMenu = true;
            }
            // Connection entries follow the two placeholders in comparer order.
            foreach (var connection in repoConnections)
            {
                repoItem.SubItems.Add(new ConnectionMenuItem(connection));
            }

            m_menuItems.Add(repoItem);
        }

        private void InitDocumentationItem()
        {
            m_menuItems.Add(GetDocumentationItem());
        }

        /// <summary>
        /// Static and free of instance state, so other views can build their own Help group. Each
        /// call creates new objects, and when an update is not yet known it subscribes a new
        /// one-shot listener to UpdateHandling.
        /// </summary>
        public static MenuItemBase GetDocumentationItem()
        {
            var startToolbox = new MelnoTec.DMS.ClientPlugin.Base.MenuItemBase("startToolbox", tr._("Help"));
            startToolbox.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.HelpIconFileName}";
            startToolbox.SubItems = new ObservableCollection<IMenuItem>();
            // Sort index 2000 is set only on the help group; no other entry built here gets one.
            startToolbox.SortIndex = 2000;


            MenuItemBase startAbout;
            // The local startAbout is reused for three entries, so all of them carry the
            // identifier text "startAbout" while remaining separate objects.
            startAbout = new MenuItemBase(nameof(startAbout), tr._("Documentation"));
            startAbout.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.HelpIconFileName}";
            // The second delegate is the can-execute check, so Documentation stays disabled while
            // Program.DocumentationLoaded is false. The command parameter is the parent window.
            startAbout.Command = new DelegateCommand<IParentWindow>(a => {
                try
                {
                    MainActions.ActionOpenDocumentation(a);
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    Message.ErrorBox(a, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                }
            }, a => Program.DocumentationLoaded);
            startToolbox.SubItems.Add(startAbout);

            startAbout = new MenuItemBase(nameof(startAbout), tr._("Send log"));
            startAbout.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.MailIconFileName}";
            startAbout.Command = new DelegateCommand<IParentWindow>(a =>
            {
                try
                {
                    MainActions.SendLogFiles(a);
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    Message.ErrorBox(a, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                }
            });
            startToolbox.SubItems.Add(startAbout);

            startAbout = new MenuItemBase(nameof(startAbout), tr._("About"));
            startAbout.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.ProductIconFileName}";
            startAbout.Command = new DelegateCommand<IParentWindow>(a =>
            {
                try
                {
                    MainActions.ShowAboutBox(a);
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    Message.ErrorBox(a, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                }
            });
            startToolbox.SubItems.Add(startAbout);

            // When update checks are disabled, no update entry and no listener are ever created.
            if (!Helper.UpdateCheckDisabled)
            {
                // Adds a warning-flagged entry and also flags the group, using |= so that flags
                // already set on either are kept.
                Action updateFound = () =>
                {
                    var item = new MenuItemBase("item", tr._("Update available!"));
                    item.IconName = $"/{ApplicationResources.AssemblyName};{ApplicationResources.IconsFolderName};{ApplicationResources.WhatNewIconFileName}";
                    item.Command = new DelegateCommand<IParentWindow>((a) => {
                        try
                        {
                            // A null parameter passes a null Id. Update information is shown only
                            // if the returned window is a ParentWindowEx.
                            if (Singleton<WindowManager>.Instance.GetOrStartAppWindow(a?.Id) is ParentWindowEx win)
                            {
                                Singleton<UpdateHandling>.Instance.ShowUpdateInformation(win);
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.WriteException(e);
                            Message.ErrorBox(a, tr._("An error occurred:\n{0}", e.Unwrap().Message));
                        }
                    } );
                    item.ShowIndicator = true;
                    item.IndicatorFlags |= IndicatorType.Warning;
                    startToolbox.SubItems.Add(item);
                    startToolbox.ShowIndicator = true;
                    startToolbox.IndicatorFlags |= IndicatorType.Warning;
                };
                // The entry is added right away only when a check has completed (LastUpdateCheck
                // is not null) and it found an update. Otherwise the code waits for UpdateHandling
                // to report a change.
                if (Singleton<UpdateHandling>.Instance.LastUpdateCheck != null && Singleton<UpdateHandling>.Instance.UpdateAvailable)
                {
                    updateFound();
                }
                else
                {
                    // The handler is declared before it is assigned so the lambda can refer to
                    // itself and unsubscribe.
                    PropertyChangedEventHandler handler = null;
                    handler = new PropertyChangedEventHandler((a, b) =>
                    {
                        // The handler reacts to an UpdateAvailable change, or to a LastUpdateCheck
                        // change once that value is not null. Other property names are ignored and
                        // the handler stays subscribed.
                        if (string.Equals(b.PropertyName, nameof(UpdateHandling.UpdateAvailable)) ||
                            (string.Equals(b.PropertyName, nameof(UpdateHandling.LastUpdateCheck)) && Singleton<UpdateHandling>.Instance.LastUpdateCheck != null))
                        {
                            // The handler unsubscribes before deciding, so it acts once. If the
                            // first completed check reports no update, the handler is gone and
                            // later changes will not add the entry.
                            Singleton<UpdateHandling>.Instance.PropertyChanged -= handler;
                            if (Singleton<UpdateHandling>.Instance.UpdateAvailable)
                            {
                                updateFound();
                            }
                        }
                    });
                    Singleton<UpdateHandling>.Instance.PropertyChanged += handler;
                }
            }
            return startToolbox;
        }

        #endregion    
    }
}
