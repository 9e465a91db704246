/*
 * Backs the configuration screen: it tracks the selected tree item, shows that item's edit control
 * under a loading overlay, and rebuilds the toolbar and context menu from the item's commands and
 * extra entries. Selecting an item hooks its PropertyChanged, so later changes to its edit
 * control, commands or menus come back through UpdateProperties into the same update methods.
 * UpdateLockInfo turns the lock state into an icon, button text and info line whenever the
 * selection or CurrentLock changes. Server and cloud connections appear as extra children of the
 * root item; they are added once by InitServerConfigItems and kept in step with connection events
 * until Dispose.
 */
using TorroNix.Collections;
using TorroNix.SystemItems;
using MelnoTec;
using MelnoTec.Common;
using MelnoTec.Common.DMS;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;

namespace TorroNix.Config
{
    internal class ConfigModel : ViewModelBase, IDisposable
    {
        public CompositeCollection<IToolbarItem> ToolbarItems { get; } = new CompositeCollection<IToolbarItem>();
        public CompositeCollection<APIContextMenuItemWrapper> ContextMenuItems { get; } = new CompositeCollection<APIContextMenuItemWrapper>();

        /// <summary>
        /// Set to 1 by the first InitServerConfigItems call and never cleared, so connections are
        /// listed and events subscribed only once for the model's life.
        /// </summary>
        private int m_initialized = 0;
        /// <summary>
        /// Overlay still shown for the current edit control, kept so it can be hidden when the
        /// selection moves on before that control has loaded.
        /// </summary>
        private Tuple<LoadingDecorator, WaitWindowStatus> m_LastDecorator;
        private ConfigTreeItemBase m_LastSelectedItem;

        public ConfigModel()
        {
            RootItem = new ConfigRootItem(this);
            // Fills the toolbar with the default buttons bound to disabled placeholder commands
            // before anything is selected. Setting CurrentLock from its initial null counts as a
            // change and runs UpdateLockInfo, so the lock icon and button text are set from the
            // start.
            UpdateMenus(null);
            CurrentLock = string.Empty;
            LockInfoText = string.Empty;
        }

        public void Dispose()
        {
            // SystemConnection's events are static, so unsubscribing here stops them from
            // reaching, and keeping a reference to, a disposed model.
            CleanUpServerConfigItems();
            RootItem.Dispose();
            RootItem = null;
            m_LastDecorator = null;
            if (EditControl != null)
            {
                // Clearing Tag drops any overlay pair still stored there, and clearing DataContext
                // detaches the control from its tree item.
                EditControl.Tag = null;
                EditControl.DataContext = null;
                EditControl = null;
            }
            ToolbarItems.Clear();
        }

        public ISMEHelperService HelperService => this.GetService<ISMEHelperService>();

        public ConfigTreeItemBase RootItem { get; private set; }

        public FrameworkElement EditControl { get => GetProperty(() => EditControl); set => SetProperty(() => EditControl, value); }

        public string LockInfoText { get => GetProperty(() => LockInfoText); set => SetProperty(() => LockInfoText, value); }

        /// <summary>
        /// While true, UpdateEditControl shows no overlay and AskForSave asks nothing;
        /// UpdateProperties sets it while an item swaps its own edit control.
        /// </summary>
        public bool ProgramaticalNodeChange { get; set; }

        #region SelectedTreeItem

        public ConfigTreeItemBase SelectedTreeItem
        {
            get { return GetProperty(() => SelectedTreeItem); }
            set
            {
                if (SetProperty(() => SelectedTreeItem, value))
                {
                    if (m_LastSelectedItem != null)
                    {
                        // deregister propertyChanged when we are loosing the current item
                        m_LastSelectedItem.PropertyChanged -= this.UpdateProperties;
                    }
                    m_LastSelectedItem = value;
                    if (m_LastSelectedItem != null)
                    {
                        // register propertyChanged when we receive a new current item
                        m_LastSelectedItem.PropertyChanged += this.UpdateProperties;
                    }

                    // An overlay from the previous item's control that has not loaded yet is
                    // hidden here, because EditControlLoaded would hide it only once that control
                    // loads.
                    if (m_LastDecorator != null)
                    {
                        WaitWindow.HideDecorator(m_LastDecorator.Item1, m_LastDecorator.Item2);
                        m_LastDecorator = null;
                    }

                    UpdateEditControl(value);
                    UpdateMenus(value);
                    UpdateLockInfo();
                }
            }
        }

        private void UpdateEditControl(ConfigTreeItemBase item)
        {
            // The overlay is shown only for a user-driven change, only to a control that is not
            // loaded yet, and only when the helper service supplies a decorator. The decorator and
            // its status travel in the control's Tag so EditControlLoaded can find and hide them.
            // If reading the item's EditControl throws, the error is logged and the edit area is
            // emptied.
            var decorator = HelperService?.GetLoadingDecorator();
            FrameworkElement editControl = null;
            try
            {
                editControl = item?.EditControl;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }

            if (!this.ProgramaticalNodeChange && editControl != null && !editControl.IsLoaded && decorator != null)
            {
                editControl.Loaded += this.EditControlLoaded;

                var waitModel = new WaitWindowStatus() { WaitMessage = tr._(@"WaitWindow_LoadingEditControl") };
                var tag = new Tuple<LoadingDecorator, WaitWindowStatus>(decorator, waitModel);
                editControl.Tag = tag;

                WaitWindow.ShowDecorator(decorator, waitModel);
                m_LastDecorator = tag;
            }
            this.EditControl = editControl;
        }

        private void UpdateProperties(object sender, PropertyChangedEventArgs e)
        {
            switch (e?.PropertyName)
            {
                case nameof(ConfigTreeItemBase.EditControl):
                    {
                        // The item replaced its own edit control, so the new one is shown without
                        // an overlay. The flag's previous value is restored afterwards, so an
                        // outer setting is kept.
                        var oldValue = this.ProgramaticalNodeChange;
                        this.ProgramaticalNodeChange = true;
                        try
                        {
                            HelperService.Invoke(() =>
                            {
                                UpdateEditControl(sender as ConfigTreeItemBase);
                            });
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                        finally
                        {
                            this.ProgramaticalNodeChange = oldValue;
                        }
                    }
                    break;
                // A changed command rebuilds both toolbar and context menu, since the default
                // toolbar buttons bind to these commands.
                case nameof(ConfigTreeItemBase.SaveCommand):
                case nameof(ConfigTreeItemBase.RevertCommand):
                case nameof(ConfigTreeItemBase.RevertToDefaultCommand):
                case nameof(ConfigTreeItemBase.AcquireLockCommand):
                    {
                        UpdateMenus(sender as ConfigTreeItemBase);
                    }
                    break;
                case nameof(ConfigTreeItemBase.AdditionalToolbarItems):
                    {
                        UpdateToolbarItems(sender as ConfigTreeItemBase);
                    }
                    break;
                case nameof(ConfigTreeItemBase.ContextMenuItems):
                    {
                        UpdateContextMenuItems(sender as ConfigTreeItemBase);
                    }
                    break;
            }
        }

        private void UpdateMenus(ConfigTreeItemBase item)
        {
            UpdateToolbarItems(item);
            UpdateContextMenuItems(item);
        }

        /// <summary>
        /// With no item selected the default buttons are shown with disabled commands. An item can
        /// hide them through ShowDefaultToolbarItems and add its own entries, each mapped to an
        /// APIToolbarItemWrapper by the lambda.
        /// </summary>
        private void UpdateToolbarItems(ConfigTreeItemBase item)
        {
            ToolbarItems.Clear();
            if (item?.ShowDefaultToolbarItems ?? true)
            {
                ToolbarItems.AddCollection(GetDefaultToolbarItems(item));
            }
            if (item?.AdditionalToolbarItems != null)
            {
                ToolbarItems.AddCollection(new ProxyCollection<APIToolbarItemWrapper, IToolbarItemModel>(item.AdditionalToolbarItems, a => new APIToolbarItemWrapper(a)));
            }
        }

        private void UpdateContextMenuItems(ConfigTreeItemBase item)
        {
            // Clearing first means an item without context menu entries leaves the menu empty
            // instead of showing the previous item's entries.
            ContextMenuItems.Clear();
            if (item?.ContextMenuItems != null)
            {
                ContextMenuItems.AddCollection(new ProxyCollection<APIContextMenuItemWrapper, IContextMenuItemModel>(item.ContextMenuItems, a => new APIContextMenuItemWrapper(a)));
            }
        }

        /// <summary>
        /// Creates a new command on each read whose CanExecute is always false, so a default button
        /// with no matching item command is disabled.
        /// </summary>
        private DelegateCommand DummyCommand => new DelegateCommand(() => { }, () => false);

        /// <summary>
        /// Buttons come in the order lock, save, cancel, reset to defaults, each bound to the
        /// item's command or to the disabled placeholder.
        /// </summary>
        private IEnumerable<IToolbarItem> GetDefaultToolbarItems(ConfigTreeItemBase item)
        {
            var items = new List<IToolbarItem>();
            items.Add(new AcquireLockControlToolbarItem(this)
            {
                Command = item?.AcquireLockCommand ?? DummyCommand
            });
            items.Add(new ConfigControlToolbarItem(){ 
                Name = tr._(@"Shared_Save"), 
                IconName = @"SaveFile",
                Command = item?.SaveCommand ?? DummyCommand
            });
            items.Add(new ConfigControlToolbarItem()
            {
                Name = tr._(@"Shared_Cancel"),
                IconName = @"Undo",
                Command = item?.RevertCommand ?? DummyCommand
            });
            items.Add(new ConfigControlToolbarItem()
            {
                Name = tr._(@"Config_ResetToDefaults"),
                IconName = @"DefaultItem",
                Command = item?.RevertToDefaultCommand ?? DummyCommand
            });
            return items;
        }

        private void EditControlLoaded(object sender, RoutedEventArgs e)
        {
            var newControl = sender as FrameworkElement;
            // Unhooked at once, so the handler runs a single time per control.
            newControl.Loaded -= this.EditControlLoaded;
            var decorator = newControl.Tag as Tuple<LoadingDecorator, WaitWindowStatus>;
            if (decorator != null)
            {
                // Hiding is queued at Background priority, which runs after pending layout and
                // render work, so the overlay stays until the loaded control can be drawn.
                // m_LastDecorator is cleared only when it is this same pair, so an overlay from a
                // later selection is left alone.
                HelperService.ThreadDispatcher.BeginInvoke(new Action(() =>
                {
                    WaitWindow.HideDecorator(decorator.Item1, decorator.Item2);
                }), System.Windows.Threading.DispatcherPriority.Background);
                if (decorator == m_LastDecorator)
                    m_LastDecorator = null;

                newControl.Tag = null;
            }
        }

        /// <summary>
        /// Returns false when the user picks Cancel or when saving throws, and true otherwise,
        /// including when nothing changed or no prompt is due. Yes saves via PerformSave(true). No
        /// keeps the edits, except during shutdown, where they are rolled back. During shutdown a
        /// true result also disposes the item's edit control, and any failure there is only logged.
        /// </summary>
        public bool AskForSave(ConfigTreeItemBase item, bool inShutdown = false)
        {
            var result = true;

            if (!this.ProgramaticalNodeChange && item != null && item.HasChanged)
            {
                var messageBoxResult = HelperService.ShowMessage(tr._(@"Config_ConfigHasChanged"),
                    tr._(@"Shared_Hint"), MessageButton.YesNoCancel, MessageIcon.Warning, MessageResult.Cancel);

                if (messageBoxResult == MessageResult.Yes)
                {
                    try
                    {
                        item.PerformSave(true);
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);

                        result = false;

                        HelperService.ShowMessage(ex.Message, tr._(@"Shared_Error"), MessageButton.OK, MessageIcon.Error);
                    }
                }
                else if (messageBoxResult == MessageResult.No)
                {
                    if (inShutdown)
                        item.PerformRollback();
                }
                else if (messageBoxResult == MessageResult.Cancel)
                {
                    result = false;
                }
            }

            try
            {
                if (inShutdown)
                {
                    if (result)
                    {
                        item?.DisposeEditControl();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }

            return result;
        }

        #endregion

        #region CurrentLock

        public string CurrentLock { get => GetProperty(() => CurrentLock); set { if (SetProperty(() => CurrentLock, value)) { UpdateLockInfo(); } } }

        private void UpdateLockInfo()
        {
            // Example: CurrentLock "L1" with the selected item's LockId "L2" gives the locked icon
            // and release text, and because the ids differ, the info line is built from that
            // release text. With no current lock and LockId "L2", the icon becomes
            // "UnlockedItemQ".
            if (!string.IsNullOrEmpty(CurrentLock))
            {
                this.AcquireLockIconName = @"LockedItem";
                this.AcquireLockText = tr._(@"Config_ReleaseLock");
            }
            else
            {
                var iconName = @"UnlockedItem";
                if (this.SelectedTreeItem != null && !string.IsNullOrEmpty(this.SelectedTreeItem.LockId))
                    iconName += @"Q";

                this.AcquireLockIconName = iconName;
                this.AcquireLockText = tr._(@"Config_AcquireLock");
            }

            // string.Compare here is culture-sensitive and case-sensitive. When the item has no
            // LockId, or its LockId equals CurrentLock, the item's own UnlockedInfoText is shown
            // instead.
            if (SelectedTreeItem != null && !string.IsNullOrEmpty(SelectedTreeItem.LockId) && string.Compare(SelectedTreeItem.LockId, CurrentLock) != 0)
            {
                LockInfoText = tr._(@"Config_EditLockActive", AcquireLockText);
            }
            else
                LockInfoText = SelectedTreeItem?.UnlockedInfoText ?? string.Empty;
        }
        
        public string AcquireLockText { get => GetProperty(() => AcquireLockText); set => SetProperty(() => AcquireLockText, value); }

        public string AcquireLockIconName { get => GetProperty(() => AcquireLockIconName); set => SetProperty(() => AcquireLockIconName, value); }

        #endregion

        #region RootLoading

        public bool RootLoading { get => GetProperty(() => RootLoading); set => SetProperty(() => RootLoading, value); }

        #endregion

        #region ServerConfigItems

        private void SystemConnection_RootItemRemoved(object sender, DataEventArgs<BaseItem> e)
        {
            if (e != null && e.Data != null && e.Data.Connection != null)
                RemoveServerConfigItem(e.Data.Connection);
        }

        private void SystemConnection_RootItemAdded(object sender, DataEventArgs<BaseItem> e)
        {
            if (e != null && e.Data != null && e.Data.Connection != null)
                AddServerConfigItem(e.Data.Connection);
        }

        internal void InitServerConfigItems()
        {
            // CompareExchange lets only the first caller through, even when several threads call
            // at once.
            if (Interlocked.CompareExchange(ref m_initialized, 1, 0) == 0)
            {
                // Cloud connections are added before server connections; after that, the two
                // events keep the tree in step with connections added or removed later.
                foreach (var item in ConnectionManager.GetCloudConnections())
                {
                    AddServerConfigItem(item);
                }

                foreach (var item in ConnectionManager.GetServers())
                {
                    AddServerConfigItem(item);
                }

                SystemConnection.RootItemAdded += this.SystemConnection_RootItemAdded;
                SystemConnection.RootItemRemoved += this.SystemConnection_RootItemRemoved;
            }
        }

        private void CleanUpServerConfigItems()
        {
            SystemConnection.RootItemAdded -= this.SystemConnection_RootItemAdded;
            SystemConnection.RootItemRemoved -= this.SystemConnection_RootItemRemoved;
        }

        private void AddServerConfigItem(SystemConnection connection)
        {
            // Off the dispatcher thread, the work is queued with BeginInvoke and the method
            // returns at once, so the item appears later. With no helper service, the comparison
            // with false fails and the work runs on the calling thread.
            if (HelperService?.ThreadDispatcher.CheckAccess() == false)
            {
                HelperService.ThreadDispatcher.BeginInvoke(new Action(() =>
                {
                    this.AddServerConfigItemInternal(connection);
                }));

                return;
            }

            this.AddServerConfigItemInternal(connection);
        }

        private void AddServerConfigItemInternal(SystemConnection connection)
        {
            // Connections that are neither cloud nor server are ignored.
            if (connection.IsCloudConnection || connection.IsServerConnection)
            {
                var item = new ServerConfigItem(this, connection);
                this.RootItem.ChildItems.Add(item);
                item.Update(true);

                // Sort indexes are recomputed for every server item after each add. Cloud items
                // take 20 plus their position in the current cloud list, and server items follow
                // after all cloud ones. Example: with two cloud connections, the second cloud item
                // gets 21 and the first server item gets 22.
                var cloudConnections = new List<SystemConnection>(ConnectionManager.GetCloudConnections());
                var serverConnections = new List<SystemConnection>(ConnectionManager.GetServers());

                var cloudCount = cloudConnections.Count;
                var sortIndex = 20;
                foreach (var newItem in this.RootItem.ChildItems)
                {
                    if (newItem is ServerConfigItem serverItem)
                    {
                        if (serverItem.Connection.IsCloudConnection)
                        {
                            serverItem.UpdateSortIndex(sortIndex + cloudConnections.IndexOf(serverItem.Connection));
                        }
                        else if (serverItem.Connection.IsServerConnection)
                        {
                            serverItem.UpdateSortIndex(sortIndex + cloudCount + serverConnections.IndexOf(serverItem.Connection));
                        }
                    }
                }
            }
        }
        
        private void RemoveServerConfigItem(SystemConnection connection)
        {
            // Same thread handling as AddServerConfigItem.
            if (HelperService?.ThreadDispatcher.CheckAccess() == false)
            {
                HelperService.ThreadDispatcher.BeginInvoke(new Action(() =>
                {
                    this.RemoveServerConfigItemInternal(connection);
                }));

                return;
            }

            this.RemoveServerConfigItemInternal(connection);
        }

        private void RemoveServerConfigItemInternal(SystemConnection connection)
        {
            // Walks from the end and stops after the first item whose Id matches the connection's
            // Id, so at most one tree item is removed per call.
            for (var i = RootItem.ChildItems.Count - 1; i >= 0; i--)
            {
                if (RootItem.ChildItems[i] is ServerConfigItem serverItem)
                {
                    if (string.Compare(serverItem.Id, connection.Id) == 0)
                    {
                        RootItem.ChildItems.Remove(serverItem);
                        return;
                    }
                }
            }
        }

        #endregion
    }
}
