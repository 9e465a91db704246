/*
 * Keeps the home view's list of server and cloud connections, sorted by their root items, and
 * tracks which connection's content is shown. When no connection is selected, the start model is
 * shown instead. The constructor subscribes to static events on BackgroundImageManager and
 * SystemConnection, then fills the list and picks a selection. Root item events that arrive off
 * the window's thread are posted again through ParentWindow before the list is changed. Close must
 * be called to remove the static event handlers, which otherwise keep this instance referenced.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI;
using DevExpress.Data.Extensions;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
    internal class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// A new GUID for each instance, handed to every HomeParentWindow this model creates so
        /// they all report the same Id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// AddNewConnection keeps this collection in sorted order, and the event handlers also use
        /// it as their lock object.
        /// </summary>
        public ObservableCollection<HomeViewConnectionModel> Servers { get; } =
            new ObservableCollection<HomeViewConnectionModel>();


        private HomeViewStartModel m_startModel;

        public HomeViewModel()
        {
            // The selection is set before connecting, so the content switches at once while the
            // connect runs later through the parent window.
            SelectCommand = new DelegateCommand<HomeViewConnectionModel>(m =>
            {
                SelectedConnection = m;
                if (m.NotConnected)
                {
                    ParentWindow.InvokeAsync(() => m.Connection.Connect(ParentWindow, true, false, true));
                }
            });

            // These are static events, so the subscriptions stay alive until Close removes them.
            BackgroundImageManager.BackgroundChanged += BackgroundChanged;
            SystemConnection.RootItemAdded += SystemConnectionRootItemAdded;
            SystemConnection.RootItemRemoved += SystemConnectionRootItemRemoved;

            m_startModel = new HomeViewStartModel(this);

            // Cloud connections go in first, but inserts are sorted, so this order only decides
            // ties: a connection that compares equal lands after the ones already present.
            lock (Servers)
            {
                foreach (var conn in ConnectionManager.GetCloudConnections())
                {
                    AddNewConnection(conn);
                }

                foreach (var conn in ConnectionManager.GetServers())
                {
                    AddNewConnection(conn);
                }

                EnsureSelection();
            }
        }

        /// <summary>
        /// Finds the model by reference to its connection under the lock, then notifies it outside
        /// the lock.
        /// </summary>
        private void BackgroundChanged(object sender, DataEventArgs<SystemConnection> e)
        {
            HomeViewConnectionModel m;
            lock (Servers)
            {
                m = Servers.FirstOrDefault(a => ReferenceEquals(a.Connection, e.Data));
            }

            if (m != null)
            {
                m.OnBackgroundImageChanged();
            }
        }


        /// <summary>
        /// Picks the first match in priority order: a connected global-settings connection, then a
        /// connected one with menu items, then any connected one, then one set to auto-connect. If
        /// nothing matches, the selection becomes null and the start model is shown. Passing force
        /// re-picks even when a selection exists.
        /// </summary>
        public void EnsureSelection(bool force = false)
        {
            if (SelectedConnection == null || force)
            {
                var toSelect =
                    Servers.FirstOrDefault(a => a.Connection.Connected && ConnectionManager.IsGlobalSettingsConnection(a.Connection)) ??
                    Servers.FirstOrDefault(a => a.Connection.Connected && a.HasMenuItems) ??
                    Servers.FirstOrDefault(a => a.Connection.Connected) ??
                    Servers.FirstOrDefault(a => a.Connection.AutoConnect);

                SelectedConnection = toSelect;
            }
        }


        public DelegateCommand<HomeViewConnectionModel> SelectCommand { get; }

        /// <summary>
        /// Connections that are neither server nor cloud are ignored. The scan stops at the first
        /// item whose root compares greater. For example, with roots A and C and a new B, B versus
        /// A is not below zero but B versus C is, so B goes in at index 1. If no item compares
        /// greater, index equals Count and B is appended.
        /// </summary>
        private void AddNewConnection(SystemConnection connection)
        {
            if (!connection.IsServerConnection && !connection.IsCloudConnection)
            {
                return;
            }

            int index = 0;
            for (; index < Servers.Count; index++)
            {
                var curr = Servers[index].Connection;
                int result = FolderViewComparer.StaticCompare(connection.RootItem, curr.RootItem);
                if (result < 0)
                {
                    //newConnection is less than current item, so insert before
                    break;
                }
            }

            Servers.Insert(index, new HomeViewConnectionModel(this, connection));
        }


        private void SystemConnectionRootItemRemoved(object sender, DataEventArgs<BaseItem> e)
        {
            lock (Servers)
            {
                // When on the wrong thread, the whole handler is queued again and this call
                // returns; the queued call takes the lock afresh.
                if (ParentWindow?.InvokeRequired ?? false)
                {
                    ParentWindow.InvokeAsync(() => SystemConnectionRootItemRemoved(sender, e));
                    return;
                }

                int index = Servers.FindIndex(a => ReferenceEquals(a.Connection, e.Data.Connection));
                if (index >= 0)
                {
                    Servers.RemoveAt(index);
                }

                // When the removed connection was the selected one, the selection is forced to
                // move to a remaining connection, or to null.
                if (ReferenceEquals(SelectedConnection?.Connection, e.Data.Connection))
                {
                    EnsureSelection(true);
                }
            }
        }

        private void SystemConnectionRootItemAdded(object sender, DataEventArgs<BaseItem> e)
        {
            lock (Servers)
            {
                if (ParentWindow?.InvokeRequired ?? false)
                {
                    // Only the insert is queued, since it is the sole step here.
                    ParentWindow.InvokeAsync(() => AddNewConnection(e.Data.Connection));
                    return;
                }

                AddNewConnection(e.Data.Connection);
            }
        }

        public ISMEHelperService HelperService => GetService<ISMEHelperService>();

        /// <summary>
        /// Each access builds a new wrapper around HelperService that reports this model's Id.
        /// </summary>
        public IParentWindow ParentWindow => new HomeParentWindow(Id, HelperService);

        /// <summary>
        /// Unsubscribes first so no handler runs during teardown, then closes the start model and
        /// each connection model.
        /// </summary>
        public void Close()
        {
            MelnoTec.Common.Logging.WriteDebug("Close");

            BackgroundImageManager.BackgroundChanged -= BackgroundChanged;
            SystemConnection.RootItemAdded -= SystemConnectionRootItemAdded;
            SystemConnection.RootItemRemoved -= SystemConnectionRootItemRemoved;

            m_startModel.Close();
            foreach (var server in Servers)
            {
                server.Close();
            }
        }

        public HomeViewConnectionModel SelectedConnection
        {
            get { return GetProperty(() => SelectedConnection); }
            set
            {
                // SelectedContent is only raised when the value actually changed.
                if (SetProperty(() => SelectedConnection, value))
                {
                    RaisePropertyChanged(() => SelectedContent);
                }
            }
        }

        public IHomeViewContent SelectedContent
        {
            get
            {
                // A null selection, for example after the back button, makes the start model the
                // shown content.
                IHomeViewContent baseItem = SelectedConnection;
                return baseItem ?? m_startModel;
            }
        }


        private ObservableCollection<object> m_connAction;

        public ObservableCollection<object> ConnectionActions
        {
            get
            {
                // Built once, lazily, under a lock on this instance. It holds a single button that
                // clears the selection and so returns to the start model.
                lock (this)
                {
                    if (m_connAction == null)
                    {
                        m_connAction = new ObservableCollection<object>();

                        var button = new ButtonModel();
                        button.IconName = "Back_16x16";
                        button.Text = tr._("Zurück zur Startseite");
                        button.Command = new DelegateCommand(() => { SelectedConnection = null; });
                        m_connAction.Add(button);
                    }
                }

                return m_connAction;
            }
        }

        /// <summary>
        /// Builds a fresh list on each call: documentation, separator, log files, separator, about.
        /// Only the documentation entry passes a third delegate, based on
        /// Program.DocumentationLoaded; the others pass null.
        /// </summary>
        public static ObservableCollection<object> GetDefaultMenuItems(IParentWindow parentWindow, SystemConnection conn)
        {
            var l = new ObservableCollection<object>();
            var button = new ButtonModel();
            button.Text = tr._("Dokumentation anzeigen");
            button.SetSafeCommand(parentWindow, () => MainActions.ActionOpenDocumentation(parentWindow),
                () => Program.DocumentationLoaded);
            l.Add(button);

            l.Add(new BarButtonSeparator());
            button = new ButtonModel();
            button.Text = tr._("Logdateien zusammenfassen und Mail versenden");
            button.SetSafeCommand(parentWindow, () => MainActions.SendLogFiles(parentWindow), null);
            l.Add(button);

            l.Add(new BarButtonSeparator());
            button = new ButtonModel();
            button.Text = tr._("Über…");
            button.IconName = "About_16x16";
            button.SetSafeCommand(parentWindow, () => MainActions.ShowAboutBox(parentWindow), null);
            l.Add(button);

            return l;
        }

        internal static ITabModel CreateHomeViewTab(HomeViewModel model)
        {
            return new HomeViewTabModel() { Model = model };
        }


        /// <summary>
        /// Wraps another parent window and reports the given Id instead of the wrapped window's.
        /// </summary>
        private sealed class HomeParentWindow : ExtParentWindow
        {
            private string id;

            public HomeParentWindow(string id, IParentWindow parent) : base(parent)
            {
                this.id = id;
            }

            public override string Id => id;
        }
    }
}
