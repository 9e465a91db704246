/*
 * Wraps one server-side config item as a node in the configuration tree. It mirrors the item's
 * child items as nested nodes of the same type and hands toolbar, context menu, edit control,
 * save/revert commands and lock handling to the item's control wrapper. m_itemControl is the
 * shared hub: SetControlWrapper replaces it, rebuilds the commands and drops the cached edit
 * control, and it runs again whenever the item reports a Name change. Weak event subscriptions
 * made in the constructor watch the item's lock and property changes and the model's CurrentLock,
 * and Dispose removes them.
 */
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using DevExpress.Mvvm;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace TorroNix.Config
{
    internal class ServerPluginConfigItem : ConfigTreeItemBase
    {
        /// <summary>
        /// Keeps ChildItems in step with the item's ChildItems. It matches children by the composed
        /// id, creates missing nodes with this node as parent, and passes existing ones to their
        /// own Update, so refreshes recurse down the tree.
        /// </summary>
        private LinkedCollectionsTreeItem<IConfigItem, ServerPluginConfigItem> m_collection;
        /// <summary>
        /// Source of the commands, toolbar items, context menu and edit control; while null, the
        /// base defaults apply and every command is null.
        /// </summary>
        private IConfigItemControlWrapper m_itemControl;
        /// <summary>
        /// Zero means unset and SortIndex falls back to the base value.
        /// </summary>
        private int m_SortIndex;
        private IConfigItem m_cItem;
        private string m_ServerId;

        /// <summary>
        /// Created on first read of EditControl and cleared by DisposeEditControl.
        /// </summary>
        private FrameworkElement m_controlItem = null;

        /// <summary>
        /// The node id joins server id and item id with a backslash, e.g. "S1" and "Mail" give
        /// "S1\Mail". The child matcher builds the same key, so existing nodes are reused across
        /// updates.
        /// </summary>
        public ServerPluginConfigItem(ConfigTreeItemBase parent, string serverId, IConfigItem item)
            : base(parent, $"{serverId}\\{item.Id}", item.Name)
        {
            m_ServerId = serverId;
            // Starts empty; the Update call below fills it from the item's children.
            m_collection = new LinkedCollectionsTreeItem<IConfigItem, ServerPluginConfigItem>(new List<IConfigItem>(),
                (i, c) =>
                {
                    return $"{m_ServerId}\\{i.Id}" == c.Id;
                },
                i => new ServerPluginConfigItem(this, m_ServerId, i),
                (i, c) => c.Update(i));

            m_cItem = item;

            if (item != null)
            {
                IconName = item.ImageName;
                m_SortIndex = item.SortIndex;
                SetControlWrapper(item.ControlWrapper);
            }

            // Refreshes the wrapper before Update builds the child nodes from item.ChildItems.
            LoadItems();

            Update(item);

            // The weak managers do not let the sources keep this node alive, but Dispose still
            // removes each handler with the same arguments. The Item_LocksChanged method group
            // binds to the EventArgs overload for the item and to the PropertyChangedEventArgs
            // overload for the Model.
            WeakEventManager<ObservableCollection<IDynTreeItem>, NotifyCollectionChangedEventArgs>.AddHandler(m_collection.Collection, "CollectionChanged", Collection_CollectionChanged);
            WeakEventManager<IConfigItem, EventArgs>.AddHandler(m_cItem, "LocksChanged", Item_LocksChanged);
            // An empty property name subscribes to every property change of the item.
            PropertyChangedEventManager.AddHandler(m_cItem, Item_SelectedChanged, string.Empty);
            PropertyChangedEventManager.AddHandler(Model, Item_LocksChanged, string.Empty);
        }

        /// <summary>
        /// Disposes the old edit control first, so the next EditControl read builds it from the new
        /// wrapper. The command lambdas read m_itemControl when they run. Save and revert can run
        /// only while this node holds the lock and has changes; revert-to-default needs only the
        /// lock.
        /// </summary>
        private void SetControlWrapper(IConfigItemControlWrapper a)
        {
            DisposeEditControl();
            m_itemControl = a;

            if (m_itemControl != null)
            {
                if (m_itemControl.SaveCommand != null)
                    SaveCommand = new DelegateCommand(() => PerformCommand(m_itemControl.SaveCommand), () => HasLock && m_itemControl.HasChanges && m_itemControl.SaveCommand.CanExecute(null));
                else
                    SaveCommand = null;

                if (m_itemControl.RevertCommand != null)
                    RevertCommand = new DelegateCommand(() => PerformCommand(m_itemControl.RevertCommand), () => HasLock && m_itemControl.HasChanges && m_itemControl.RevertCommand.CanExecute(null));
                else
                    RevertCommand = null;

                if (m_itemControl.RevertToDefaultCommand != null)
                    RevertToDefaultCommand = new DelegateCommand(() => PerformCommand(m_itemControl.RevertToDefaultCommand), () => HasLock && m_itemControl.RevertToDefaultCommand.CanExecute(null));
                else
                    RevertToDefaultCommand = null;

                // Lock commands exist only when the wrapper names a lock id; an empty id counts as
                // no lock.
                if (!String.IsNullOrEmpty(m_itemControl.LockId))
                {
                    LockId = m_itemControl.LockId;
                    AcquireLockCommand = new DelegateCommand(PerformAquireLock);
                }
                else
                {
                    LockId = null;
                    AcquireLockCommand = null;
                }
            }
            else
            {
                SaveCommand = null;
                RevertCommand = null;
                RevertToDefaultCommand = null;
                LockId = null;
                AcquireLockCommand = null;
            }

            // Toolbar items come from the wrapper, so bindings must re-read them after a swap.
            RaisePropertiesChanged(nameof(AdditionalToolbarItems));
        }

        /// <summary>
        /// Raise property changed of <see cref="ChildItems"/>. No check needed.
        /// </summary>
        private void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(ChildItems));
        }

        /// <summary>
        /// Removes the same four subscriptions the constructor added.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                WeakEventManager<ObservableCollection<IDynTreeItem>, NotifyCollectionChangedEventArgs>.RemoveHandler(m_collection.Collection, "CollectionChanged", Collection_CollectionChanged);
                WeakEventManager<IConfigItem, EventArgs>.RemoveHandler(m_cItem, "LocksChanged", Item_LocksChanged);
                PropertyChangedEventManager.RemoveHandler(m_cItem, Item_SelectedChanged, string.Empty);
                PropertyChangedEventManager.RemoveHandler(Model, Item_LocksChanged, string.Empty);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ShowDefaultToolbarItems and ContextMenuItems below also prefer the wrapper when one is
        /// set.
        /// </summary>
        public override ObservableCollection<IToolbarItemModel> AdditionalToolbarItems
        {
            get
            {
                if (m_itemControl != null)
                    return m_itemControl.AdditionalToolbarItems;

                return base.AdditionalToolbarItems;
            }
        }

        public override bool ShowDefaultToolbarItems
        {
            get
            {
                if (m_itemControl != null)
                    return m_itemControl.ShowDefaultToolbarItems;

                return base.ShowDefaultToolbarItems;
            }
        }

        public override ObservableCollection<IContextMenuItemModel> ContextMenuItems
        {
            get
            {
                if (m_itemControl != null)
                    return m_itemControl.ContextMenuItems;

                return base.ContextMenuItems;
            }
        }

        /// <summary>
        /// Marshals LoadItems to the dispatcher thread when called from another thread. With no
        /// HelperService, the null bool? negates to null, the ?? turns it into false, and LoadItems
        /// runs inline.
        /// </summary>
        private void Item_LocksChanged(object sender, EventArgs e)
        {
            if (!HelperService?.ThreadDispatcher.CheckAccess() ?? false)
                HelperService.ThreadDispatcher.BeginInvoke(new System.Action(() => LoadItems()));
            else
                LoadItems();
        }

        /// <summary>
        /// HasLock and IsReadOnly changes refresh the name and icon from the item. A Name change
        /// rebinds the control wrapper, which also disposes the current edit control.
        /// </summary>
        private void Item_SelectedChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ConfigTreeItemBase.HasLock):
                case "IsReadOnly":
                    {
                        if (!HelperService?.ThreadDispatcher.CheckAccess() ?? false)
                            HelperService.ThreadDispatcher.BeginInvoke(new System.Action(() =>
                            {
                                Name = m_cItem.Name;
                                IconName = m_cItem.ImageName;
                            }));
                        else
                        {
                            Name = m_cItem.Name;
                            IconName = m_cItem.ImageName;
                        }
                    }
                    return;
                case nameof(Name):
                    {
                        SetControlWrapper(m_cItem?.ControlWrapper);
                    }
                    return;
            }

        }

        /// <summary>
        /// Refreshes only the wrapper; child nodes are rebuilt by Update.
        /// </summary>
        private void LoadItems()
        {
            m_itemControl?.Update();
        }

        /// <summary>
        /// Reconciles the child nodes against cItem.ChildItems. Children that match get Update in
        /// turn, and unmatched items get new nodes.
        /// </summary>
        internal void Update(IConfigItem cItem)
        {
            m_collection.ChangeCollection(cItem.ChildItems);
        }

        /// <summary>
        /// Overload for the model's PropertyChanged: the editor becomes editable exactly when this
        /// node holds the lock after the model's CurrentLock changes.
        /// </summary>
        private void Item_LocksChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_itemControl != null)
            {
                // Other model property changes are ignored.
                if (e.PropertyName.Equals(nameof(ConfigModel.CurrentLock)))
                    m_itemControl.IsEditable = HasLock;
            }
        }

        public override ObservableCollection<IDynTreeItem> ChildItems => m_collection.Collection;

        public override FrameworkElement EditControl
        {
            get
            {
                // Built once per wrapper. If there is no wrapper the result stays null, and the
                // next read tries again.
                if (m_controlItem == null)
                {
                    if (m_itemControl != null)
                    {
                        // Control zuweisen
                        m_controlItem = m_itemControl.CreateControl();
                    }
                }

                return m_controlItem;
            }
        }

        /// <summary>
        /// The cached control is cleared only when a wrapper exists to dispose it.
        /// </summary>
        public override void DisposeEditControl()
        {
            if (m_itemControl != null)
            {
                m_itemControl.DisposeControl();
                m_controlItem = null;
            }

            base.DisposeEditControl();
        }

        public override int SortIndex
        {
            get
            {
                // Zero counts as unset: an item SortIndex of 0 yields base.SortIndex, and 5 yields
                // 5.
                if (m_SortIndex == 0)
                    return base.SortIndex;
                else
                    return m_SortIndex;
            }
        }

        public override bool HasChanged
        {
            get { return m_itemControl != null && m_itemControl.HasChanges; }
        }

        /// <summary>
        /// Führt einen Rollback der Änderungen an den übergeordneten Modells auf gespeicherten Zustand aus.
        /// </summary>
        public override void PerformRollback()
        {
            // Reads the field into a local once, then runs the wrapper's revert command through
            // PerformCommand, which shows any error itself.
            var wrapper = m_itemControl;
            if (wrapper != null)
            {
                PerformCommand(wrapper.RevertCommand);
            }
        }

        /// <summary>
        /// Speichert alle Änderungen an den übergeordneten Modellen (ohne lock/unlock).
        /// </summary>
        /// <param name="allowException">gibt an, ob eine Exception weitergegeben wird</param>
        public override void PerformSave(bool allowException)
        {
            try
            {
                var wrapper = m_itemControl;
                if (wrapper != null)
                {
                    // Execute throws straight through to the catch below; PerformCommand would
                    // catch and show the error itself.
                    if (allowException)
                        wrapper.SaveCommand?.Execute(null);
                    else
                        PerformCommand(wrapper.SaveCommand);
                }
            }
            catch (Exception ex)
            {
                // When exceptions are passed on, the command runs directly so its errors reach
                // this catch; otherwise PerformCommand catches and shows them itself.
                if (allowException)
                    throw;
                ShowSaveError(ex.Message);
            }
        }

        public void PerformCommand(ICommand command)
        {
            try
            {
                command?.Execute(null);
            }
            catch (Exception ex)
            {
                // Unwrap makes the message shown come from the exception Unwrap returns; a null
                // command does nothing.
                ShowError(DmsManagerConfigDialog.GetMsg(DmsManagerConfigDialog.Section.ConfigItem, 2, ex.Unwrap().Message));
            }
        }

        /// <summary>
        /// Toggles the lock. Without it, this acquires the lock; with it, it settles unsaved edits
        /// and then releases the lock.
        /// </summary>
        public override void PerformAquireLock()
        {
            if (!HasLock)
            {
                try
                {
                    var wrapper = m_itemControl;
                    if (wrapper != null)
                    {
                        // The wrapper's lock action runs before the base acquisition, so if it
                        // throws, the base step is skipped.
                        if (wrapper.AcquireLockCommand != null)
                            wrapper.AcquireLockCommand();
                    }

                    base.PerformAquireLock();
                }
                catch (Exception ex)
                {
                    // Releases whatever was taken before the error, then reports it.
                    PerformReleaseLock();

                    // A lock held elsewhere first gets a message with the DMS sub-message, then
                    // the general failure message is shown as well.
                    if (ex is DMSException dms && dms.Type == MelnoTec.DMS.Connection.Types.RequestResultType.NOT_POSSIBLE_DUE_TO_OTHER_LOCK)
                    {
                        ShowError(DmsManagerConfigDialog.GetMsg(DmsManagerConfigDialog.Section.ConfigItem, 3, m_cItem.Name, dms.SubMessage));
                    }

                    ShowError(DmsManagerConfigDialog.GetMsg(DmsManagerConfigDialog.Section.ConfigItem, 1, m_cItem.Name, ex.Message));
                }
            }
            else //Nur wenn wir ein Lock haben können auch Änderungen vorhanden sein
            {
                // Prüfen ob ein ungespeichertes Item aktiv ist
                ConfigTreeItemBase selected = Model.SelectedTreeItem;
                // Applies when the selected node is this node or one below it and it has unsaved
                // changes. If AskForSave returns false, the method returns and the lock stays
                // held. Changes still pending after the prompt are rolled back before the release.
                if (IsCandidateOrCandidateIsChild(selected) && selected.HasChanged)
                {
                    // Body ist entweder ausgewählt oder ein Unterelement muss ausgewählt sein
                    if (!Model.AskForSave(selected, false))
                    {
                        return;
                    }

                    if (selected.HasChanged)
                        selected.PerformRollback();
                }

                // Tab-spezifische Freigabe
                PerformReleaseLock();
            }
        }

        /// <summary>
        /// Runs the wrapper's release action, then the base release. Any exception becomes an error
        /// message and a false result.
        /// </summary>
        public override bool PerformReleaseLock()
        {
            try
            {
                var wrapper = m_itemControl;
                if (wrapper != null)
                {
                    if (wrapper.ReleaseLockCommand != null)
                        wrapper.ReleaseLockCommand();
                }

                return base.PerformReleaseLock();
            }
            catch (Exception ex)
            {
                ShowError(DmsManagerConfigDialog.GetMsg(DmsManagerConfigDialog.Section.ConfigItem, 4, m_cItem.Name, ex.Message));
                return false;
            }
        }
    }
}
