/*
 * Builds the configuration-tree nodes for settings pushed to clients. A parent node owns a named
 * server lock, loads every configuration part from the connection and hands the parts to three
 * fixed group nodes. Each group keeps an ordered list of configuration wrappers, each with its own
 * credential objects. A group compares a JSON snapshot of that list to report unsaved changes.
 * Groups pass save, rollback and lock requests up to the parent, which saves all groups in one
 * call. A small push-config group and manager at the end define a file-types list whose default
 * holds two entries.
 */
using TorroNix.Models;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.Common.Base;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.App.Connect.Data;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.ClientPlugin.Helpers;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.DTO;
using MelnoTec.DMS.Connection.Sessions.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Models;
using MelnoTec.SME.GUI.Views;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace TorroNix.Config {
    /// <summary>
    /// Tree node for one settings group. It edits the list of configurations whose GroupId matches
    /// its parameters' Id, and it can only be changed while the parent's lock is held.
    /// </summary>
    class PushedGlobalSettingsGroupItem : ConfigTreeItemBase {
        private SystemConnection m_Connection;
        private PushedGlobalSettingsItemParameters m_Parameters;
        /// <summary>
        /// Tree children created by the parameters' CreateChild, one per wrapper whose CreateChild
        /// result was not null.
        /// </summary>
        private ObservableCollection<IDynTreeItem> m_ChildItems;
        /// <summary>
        /// Ordered configurations of this group. A wrapper's index here becomes its position
        /// through UpdatePositions.
        /// </summary>
        private ObservableCollection<ConfigurationPartConfigWrapper> m_Configs = new ObservableCollection<ConfigurationPartConfigWrapper>();
        /// <summary>
        /// Credential objects supplied by the last SetData call. AddSubItem resolves stored
        /// credential ids against this array.
        /// </summary>
        private ICredentialObject[] m_CredObjects;
        /// <summary>
        /// JSON of m_Configs taken after each load, clear or GetData. HasChanged compares against
        /// it.
        /// </summary>
        private string m_InitialState = string.Empty;

        public PushedGlobalSettingsGroupItem(PushedGlobalSettingsParentItem parent, PushedGlobalSettingsItemParameters parameters)
            : base(parent, parent.Id + ".global." + parameters.Id, parameters.DisplayName) {
            m_Connection = parent.Connection;
            m_Parameters = parameters;
            m_ChildItems = new ObservableCollection<IDynTreeItem>();
            
            IconName = parameters.IconName;

            // The parent's LockId is shared, so every group follows the parent's single named
            // lock.
            this.LockId = parent.LockId;

            // Each command's can-execute check requires HasLock, so editing is disabled until the
            // parent acquires the lock.
            this.AddConfigCommand = new DelegateCommand(AddConfig, CanAddConfig);
            this.RemoveConfigCommand = new DelegateCommand(RemoveConfig, CanRemoveConfig);
            this.MoveUpCommand = new DelegateCommand(MoveUp, CanMoveUp);
            this.MoveDownCommand = new DelegateCommand(MoveDown, CanMoveDown);

            this.AddCredObjectCommand = new DelegateCommand(AddCredObject, CanAddCredObject);
            this.RemoveCredObjectCommand = new DelegateCommand(RemoveCredObject, CanRemoveCredObject);

            // Add, move and reset changes to m_Configs renumber positions and re-sort the tree
            // children through this handler.
            m_Configs.CollectionChanged += Configs_CollectionChanged;
        }

        /// <summary>
        /// Returns every value of the GlobalConfigType enum as an Array.
        /// </summary>
        public static Array ConfigTypes {
            get { return Enum.GetValues(typeof(GlobalConfigType)); }
        }

        internal SystemConnection Connection {
            get { return m_Connection; }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // ToArray takes a snapshot first, so disposing a child that changes the collection
                // cannot break the loop.
                foreach (var item in m_ChildItems.OfType<IDisposable>().ToArray())
                    item.Dispose();

                m_ChildItems.Clear();
            }

            base.Dispose(disposing);
        }

        public override int SortIndex {
            get { return m_Parameters.SortIndex; }
        }

        public override ObservableCollection<IDynTreeItem> ChildItems {
            get { return m_ChildItems; }
        }

        public override System.Windows.FrameworkElement EditControl {
            // A new view is created on each read, bound to this group as its DataContext.
            get { return new Views.ManageConfigurationParts { DataContext = this }; }
        }

        public override bool HasChanged {
            // Without the lock this is always false. With the lock, any change to names, order,
            // JSON or credentials changes the serialized string and makes this true.
            get { return HasLock && !(string.Compare(m_InitialState, GetStateString()) == 0); }
        }

        /// <summary>
        /// Empties both lists and then takes the snapshot, so the empty state counts as unchanged.
        /// m_Configs.Clear raises a Reset, which runs UpdatePositions on the empty lists.
        /// </summary>
        internal void ClearData() {
            m_Configs.Clear();
            m_ChildItems.Clear();

            m_InitialState = GetStateString();
        }

        internal System.Collections.Generic.IEnumerable<ConfigurationPart> GetData() {

            // Child editors must write their state into the configuration parts before they are
            // read. The snapshot is then reset, so the group reads as unchanged once its data has
            // been handed to the save.
            UpdateConfigurations();
            m_InitialState = GetStateString();

            // Returns exactly one part whose GroupId is this group's Id, with the configs in their
            // current list order.
            return new ConfigurationPart[] {
                new ConfigurationPart() {
                    GroupId = m_Parameters.Id,
                    Configs = m_Configs.Select(a => a.ConfigPart).ToArray()
                }
            };
        }

        /// <summary>
        /// Replaces all content. Only parts whose GroupId equals this group's Id are used; their
        /// configs are appended in input order. A null array leaves the group empty.
        /// </summary>
        internal void SetData(ICredentialObject[] credObjects, ConfigurationPart[] configurationParts) {
            ClearData();

            m_CredObjects = credObjects;
            if (configurationParts != null) {
                foreach (var part in configurationParts) {
                    if (part.GroupId.Equals(m_Parameters.Id)) {
                        foreach (var cfg in part.Configs)
                            AddSubItem(cfg);
                    }
                }
            }
            
            // The first configuration is selected, or null when nothing loaded. The snapshot comes
            // last, so loading never counts as a change.
            SelectFirst();
            m_InitialState = GetStateString();
        }

        private void SelectFirst() {
            if (m_Configs.Count > 0)
                SelectedConfig = m_Configs[0];
            else
                SelectedConfig = null;
        }

        /// <summary>
        /// Writes each wrapper's list index as its position (0, 1, 2 ...). When updateTree is true,
        /// the tree children are rebuilt in ascending SortIndex order.
        /// </summary>
        private void UpdatePositions(bool updateTree) {
            for (int i = 0; i < m_Configs.Count; i++)
                m_Configs[i].SetPosition(i);

            if (updateTree) {
                var items = new List<ConfigTreeItemBase>(m_ChildItems.Select(a => a as ConfigTreeItemBase));

                // The tree collection is cleared and refilled from the sorted copy, because
                // ObservableCollection has no in-place sort.
                items.Sort((a, b) => a.SortIndex.CompareTo(b.SortIndex));

                m_ChildItems.Clear();

                foreach (var item in items)
                    m_ChildItems.Add(item);
            }
        }

        private void UpdateConfigurations() {
            // Each tree child is cast to PushedGlobalSettingsConfigItem, and SaveData writes its
            // edits back.
            foreach (var child in m_ChildItems)
                ((PushedGlobalSettingsConfigItem)child).SaveData();

            // The credential ids of each config are rebuilt from the wrapper's current credential
            // objects, so removals and additions reach the saved part.
            foreach (var wrapper in m_Configs)
                wrapper.ConfigPart.CredentialIds = wrapper.CredObjects.Select(a => a.Id).ToArray();
        }
        
        /// <summary>
        /// Wraps a stored config and attaches the credential objects whose ids it lists. Ids with
        /// no matching object in m_CredObjects are dropped from the wrapper.
        /// </summary>
        private ConfigurationPartConfigWrapper AddSubItem(ConfigurationPartConfig config) {
            var wrapper = new ConfigurationPartConfigWrapper(config);

            foreach (var id in config.CredentialIds) {
                var credObj = m_CredObjects.FirstOrDefault(a => a.Id.Equals(id));

                if (credObj != null)
                    wrapper.CredObjects.Add(credObj);
            }

            // CreateChild returns null for a group Id it does not handle. The wrapper is then kept
            // in the list without a tree node.
            wrapper.TreeItem = m_Parameters.CreateChild(this, wrapper);

            if(wrapper.TreeItem != null)
                this.ChildItems.Add(wrapper.TreeItem);

            // Adding to m_Configs fires the change handler, which renumbers positions and re-sorts
            // the tree.
            m_Configs.Add(wrapper);

            return wrapper;
        }

        /// <summary>
        /// Remove actions are ignored by the change handler, so positions and tree order are
        /// refreshed here explicitly after removal.
        /// </summary>
        private void RemoveSubItem(ConfigurationPartConfigWrapper wrapper) {
            if(wrapper.TreeItem != null)
                this.ChildItems.Remove(wrapper.TreeItem);

            m_Configs.Remove(wrapper);

            UpdatePositions(true);
        }

        /// <summary>
        /// Serializes the whole wrapper collection with Newtonsoft.Json. Any serialized property of
        /// a wrapper therefore takes part in change detection.
        /// </summary>
        private string GetStateString() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(m_Configs);
        }

        public ConfigurationPartConfigWrapper SelectedConfig {
            get { return this.GetProperty(() => SelectedConfig); }
            set { this.SetProperty(() => SelectedConfig, value); }
        }

        public ObservableCollection<ConfigurationPartConfigWrapper> Configurations {
            get { return m_Configs; }
        }

        public DelegateCommand AddConfigCommand { get; private set; }

        /// <summary>
        /// Asks for a name in a dialog that knows the existing display names and the allowed-name
        /// criteria. A confirmed dialog creates a config with the group's DefaultConfig JSON and no
        /// credential ids, and selects it.
        /// </summary>
        private void AddConfig() {
            var values = new List<QueryStringValuesProperties>();

            values.Add(new QueryStringValuesProperties() {
                ValueName = tr._("Configuration name"),
                ExistingValues = m_Configs.Select(a => a.ConfigPart.DisplayName).ToArray(),
                Criteria = QueryStringValuesProperties.IsAllowedDisplayName
            });

            var dialog = new QueryStringDialog() {
                DialogTitle = tr._("Add new configuration"),
                Values = values.ToArray(),
            };

            if (this.HelperService.HostDialog(dialog) == true) {
                var cfg = new MelnoTec.DMS.Connection.ConfigurationPartConfig(){
                    DisplayName = values[0].NewValue,
                    JsonString = m_Parameters.DefaultConfig,
                    CredentialIds = new string[0]
                };

                SelectedConfig = this.AddSubItem(cfg);
            }
        }

        private bool CanAddConfig() {
            return HasLock;
        }

        public DelegateCommand RemoveConfigCommand { get; private set; }

        /// <summary>
        /// After removal the selection moves to the first remaining config, or to null when the
        /// list is empty.
        /// </summary>
        private void RemoveConfig() {
            this.RemoveSubItem(this.SelectedConfig);
            SelectFirst();
        }

        private bool CanRemoveConfig() {
            return HasLock && this.SelectedConfig != null;
        }

        public DelegateCommand MoveUpCommand { get; private set; }

        /// <summary>
        /// CanMoveUp guarantees an index above 0. For three configs with index 2 selected, Move(2,
        /// 1) swaps it with the one before and fires a Move change that renumbers positions.
        /// </summary>
        private void MoveUp() {
            int index = m_Configs.IndexOf(this.SelectedConfig);
            m_Configs.Move(index, index - 1);
        }

        private bool CanMoveUp() {
            return HasLock && this.SelectedConfig != null && m_Configs.IndexOf(this.SelectedConfig) > 0;
        }

        public DelegateCommand MoveDownCommand { get; private set; }

        /// <summary>
        /// CanMoveDown guarantees an index below Count - 1, so index + 1 stays in range.
        /// </summary>
        private void MoveDown() {
            int index = m_Configs.IndexOf(this.SelectedConfig);
            m_Configs.Move(index, index + 1);
        }

        private bool CanMoveDown() {
            return HasLock && this.SelectedConfig != null && m_Configs.IndexOf(this.SelectedConfig) < m_Configs.Count - 1;
        }


        private void Configs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Remove actions are skipped here because RemoveSubItem renumbers after it has also
            // removed the tree node.
            if (e != null && e.Action != NotifyCollectionChangedAction.Remove)
                UpdatePositions(true);
        }

        public DelegateCommand AddCredObjectCommand { get; private set; }
        /// <summary>
        /// Opens an entity picker over the credential objects from the last load. The picked object
        /// is added to the selected config only if not already present, and it becomes the selected
        /// credential either way.
        /// </summary>
        private void AddCredObject() {
            if (this.SelectedConfig != null) {
                var win = new MelnoTec.SME.GUI.Views.EntityPickerWindow();
                var vm = new MelnoTec.SME.GUI.Models.EntityPickerModel() {
                    CredObjects = m_CredObjects
                };

                win.DataContext = vm;
                // Without a helper service the window has no owner and is shown with its own
                // ShowDialog.
                win.Owner = this.HelperService?.CurrentWindow;

                var result = this.HelperService != null ? this.HelperService.HostDialog(win) : win.ShowDialog();

                if (result == true) {
                    var obj = vm.SelectedObject;

                    if (obj != null) {
                        if (!this.SelectedConfig.CredObjects.Contains(obj))
                            this.SelectedConfig.CredObjects.Add(obj);

                        this.SelectedConfig.SelectedCredObject = obj;
                    }
                }
            }
        }
        private bool CanAddCredObject() {
            return HasLock && this.SelectedConfig != null;
        }

        public DelegateCommand RemoveCredObjectCommand { get; private set; }
        /// <summary>
        /// Removes the selected credential from the selected config, then selects the first
        /// remaining credential, or null when none remain.
        /// </summary>
        private void RemoveCredObject() {
            if (this.SelectedConfig != null && this.SelectedConfig.SelectedCredObject != null) {
                var list = this.SelectedConfig.CredObjects;

                list.Remove(this.SelectedConfig.SelectedCredObject);

                if (list.Count > 0)
                    this.SelectedConfig.SelectedCredObject = list[0];
                else
                    this.SelectedConfig.SelectedCredObject = null;
            }
        }
        private bool CanRemoveCredObject() {
            return HasLock && this.SelectedConfig != null && this.SelectedConfig.SelectedCredObject != null;
        }


        /// <summary>
        /// Parameterless overload that passes false, so errors are shown rather than thrown.
        /// </summary>
        private void PerformSave() {
            PerformSave(false);
        }

        /// <summary>
        /// Saving is done by the parent, which saves all groups together. With allowException
        /// false, any error is shown as a save error instead of propagating.
        /// </summary>
        public override void PerformSave(bool allowException) {
            try {
                if (this.Parent is PushedGlobalSettingsParentItem parent)
                    parent.PerformSave(allowException);
            }
            catch (Exception ex) {
                if (allowException)
                    throw;
                else
                    this.ShowSaveError(ex.Message);
            }
        }

        /// <summary>
        /// Rollback reloads from the server through the parent, which resets every group, not just
        /// this one.
        /// </summary>
        public override void PerformRollback() {
            if (this.Parent is PushedGlobalSettingsParentItem parent)
                parent.PerformRollback();
        }

        /// <summary>
        /// Returns false when the parent is not a PushedGlobalSettingsParentItem.
        /// </summary>
        public override bool PerformReleaseLock() {
            return this.Parent is PushedGlobalSettingsParentItem parent && parent.PerformReleaseLock();
        }

        public override void PerformAquireLock() {
            if (this.Parent is PushedGlobalSettingsParentItem parent)
                parent.PerformAquireLock();
        }

        /// <summary>
        /// Uses the parent's text when the parent is a PushedGlobalSettingsParentItem, otherwise
        /// the base text.
        /// </summary>
        public override string UnlockedInfoText {
            get {
                if (this.Parent is PushedGlobalSettingsParentItem parent)
                    return parent.UnlockedInfoText;
                else
                    return base.UnlockedInfoText;
            }
        }
    }


    /// <summary>
    /// Describes one group: its Id, label, icon, tree sort order and the JSON used for new configs.
    /// </summary>
    class PushedGlobalSettingsItemParameters {

        public PushedGlobalSettingsItemParameters() {}

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string IconName { get; set; }
        public int SortIndex { get; set; }
        public string DefaultConfig { get; set; }

        /// <summary>
        /// Picks the tree-node type from the group Id. Each of the three known ids maps to its own
        /// item type; any other Id returns null.
        /// </summary>
        internal PushedGlobalSettingsConfigItem CreateChild(PushedGlobalSettingsGroupItem parent, ConfigurationPartConfigWrapper wrapper) {
            PushedGlobalSettingsConfigItem item = null;
            if (this.Id.Equals(SDMSPushedGlobalSettings.GroupLocalMenu)) {
                return new PushedLocalConfigGeneralItem(parent, wrapper);
            }
            else if (this.Id.Equals(SDMSPushedGlobalSettings.GroupFileTypes)) {
                return new PushedLocalConfigFileTypesItem(parent, wrapper);
            }
            else if (this.Id.Equals(SDMSPushedGlobalSettings.GroupPhone)) {
                return new PushedLocalConfigPhoneItem(parent, wrapper);
            }

            return item;
        }

    }


    /// <summary>
    /// Root node of the pushed settings. It holds the named lock, creates the three group nodes and
    /// coordinates loading, saving and rollback for all of them.
    /// </summary>
    class PushedGlobalSettingsParentItem : ConfigTreeItemBase, IDisposable {
        internal const string GlobalSettingsSettings_GUID = "6938040E-8AE5-4011-95AA-0F77B1B683CD";
        internal const string GlobalSettingsFileType_GUID = "0EB70C63-5702-4D43-A80B-B0E4E34966CF";
        internal const string GlobalSettingsPhone_GUID = "8A265D0B-C2DE-41CC-BB72-4CB7F50D56F6";
        internal const string OfficeAddinSettings_GUID = "572EE7C4-0B04-4C6A-82F6-01E2CF775CFF";

        private SystemConnection m_Connection;
        private ObservableCollection<IDynTreeItem> m_ChildItems;

        /// <summary>
        /// Lock handle from AcquireNamedLock. It is null while the lock is not held by this node.
        /// </summary>
        private EntryLock m_Lock;

        /// <summary>
        /// The children are added before LoadPushedSettings runs, because loading fills each
        /// existing group. The first load passes false, so the tree selection is not changed.
        /// </summary>
        public PushedGlobalSettingsParentItem(ServerConfigItem parent)
            : base(parent, parent.Id + ".pushedgs", tr._("DMSAdmin Bindings")) {
            m_ChildItems = new ObservableCollection<IDynTreeItem>();

            m_Connection = parent.Connection;
            IconName = "CategorizeHS";

            // Shared lock name; every child group copies this LockId.
            this.LockId = "../config/pushedsettings";

            // Group sort indexes 1 to 3 set the order of the groups under this node. Each group
            // starts new configs with an empty JSON string.
            this.ChildItems.Add(new PushedGlobalSettingsGroupItem(this, new PushedGlobalSettingsItemParameters() {
                Id = SDMSPushedGlobalSettings.GroupLocalMenu,
                DisplayName = tr._("Local Menu"),
                IconName = "AlignLefHS",
                SortIndex = 1,
                DefaultConfig = String.Empty
            }));
            this.ChildItems.Add(new PushedGlobalSettingsGroupItem(this, new PushedGlobalSettingsItemParameters() {
                Id = SDMSPushedGlobalSettings.GroupFileTypes,
                DisplayName = tr._("Supported File Types"),
                IconName = "File_TypeHS",
                SortIndex = 2,
                DefaultConfig = String.Empty
            }));
            this.ChildItems.Add(new PushedGlobalSettingsGroupItem(this, new PushedGlobalSettingsItemParameters() {
                Id = SDMSPushedGlobalSettings.GroupPhone,
                DisplayName = tr._("Phone"),
                IconName = "PhoneHS",
                SortIndex = 3,
                DefaultConfig = String.Empty
            }));


            LoadPushedSettings(false);
        }


        /// <summary>
        /// Returns true when the connection's permissions contain NO_QUERY_SELECTED_CONFIGPARTS.
        /// LoadPushedSettings then passes null as the group ids instead of the three ids.
        /// </summary>
        internal static bool QueryAllConfigurationParts(SystemConnection m_Connection) {
            return Enumerable.Contains(m_Connection.Configuration.Permissions, DMSConnection.NO_QUERY_SELECTED_CONFIGPARTS);
        }

        public SystemConnection Connection {
            get { return m_Connection; }
        }


        /// <summary>
        /// Child groups are disposed before the lock handle is disposed and cleared.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                foreach (var item in m_ChildItems.OfType<IDisposable>().ToArray())
                    item.Dispose();

                m_ChildItems.Clear();

                if (m_Lock != null) {
                    m_Lock.Dispose();
                    m_Lock = null;
                }
            }

            base.Dispose(disposing);


        }


        public override ObservableCollection<IDynTreeItem> ChildItems {
            get { return m_ChildItems; }
        }

        /// <summary>
        /// Fixed sort index of this node among its siblings.
        /// </summary>
        public override int SortIndex {
            get { return 100; }
        }

        /// <summary>
        /// Acts as a toggle. Without the lock it acquires the lock and reloads. With the lock it
        /// offers to save pending edits of the selected node when that node is this one or lies
        /// below it, then releases.
        /// </summary>
        public override void PerformAquireLock() {
            if (!this.HasLock) {
                try {
                    // A leftover handle is released first, so a fresh acquire does not overwrite
                    // it.
                    if (m_Lock != null)
                        PerformReleaseLock();

                    m_Lock = m_Connection.AcquireNamedLock(this.LockId);

                    base.PerformAquireLock();

                    // Always update when LockState changed
                    LoadPushedSettings(true);
                }
                catch (Exception ex) {
                    // After any failure the lock is released again and the cause is shown. A
                    // Locked result reports its SubMessage as the other user's name.
                    PerformReleaseLock();
                    var dmsEx = ex as DMSException;

                    if (dmsEx != null && dmsEx.Type == MelnoTec.DMS.Connection.Types.RequestResultType.Locked) {
                        ShowError(tr._("There is already another admin manager open.\n\nUser name: {0}", dmsEx.SubMessage));
                    }
                    else {
                        ShowError(tr._("Loading the pushed settings failed. Keeping manager locked for rollback.\n\nError: {0}", ex.Message));
                    }
                }
            }
            else {
                // If the user cancels the save prompt, the method returns and the lock stays held.
                // If changes remain after the prompt, they are rolled back before release.
                var curTreeItem = this.Model.SelectedTreeItem;

                if (IsCandidateOrCandidateIsChild(curTreeItem) && curTreeItem.HasChanged) {
                    if (!this.Model.AskForSave(curTreeItem))
                        return;

                    if (curTreeItem.HasChanged)
                        curTreeItem.PerformRollback();
                }

                PerformReleaseLock();
            }
        }

        /// <summary>
        /// Returns false and shows the error when releasing fails; m_Lock is then left unchanged.
        /// </summary>
        public override bool PerformReleaseLock() {
            try {
                if (m_Lock != null) {
                    m_Lock.Release(false);
                    m_Lock = null;
                }

                return base.PerformReleaseLock();
            }
            catch (Exception ex) {
                ShowError(tr._("Releasing lock failed.\n\nError: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Rollback is a full reload from the server that also reselects the previously selected
        /// node.
        /// </summary>
        public override void PerformRollback() {
            LoadPushedSettings(true);
        }

        /// <summary>
        /// Gathers one configuration part from each group, in child order, and sends them in a
        /// single SetConfigurationParts call. GetData resets each group's snapshot before the call,
        /// even if the call then fails.
        /// </summary>
        public override void PerformSave(bool allowException) {
            try {
                var list = new List<ConfigurationPart>();

                foreach (var item in m_ChildItems) {
                    list.AddRange(((PushedGlobalSettingsGroupItem)item).GetData());
                }

                m_Connection.SetConfigurationParts(list.ToArray());
            }
            catch (Exception ex) {
                if (allowException)
                    throw;
                else
                    this.ShowSaveError(ex.Message);
            }
        }

        /// <summary>
        /// Each child is cast to PushedGlobalSettingsGroupItem and emptied, with its snapshot
        /// reset.
        /// </summary>
        private void ClearList() {
            foreach (var item in m_ChildItems) {
                ((PushedGlobalSettingsGroupItem)item).ClearData();
            }
        }

        /// <summary>
        /// The selected node's Id is read before the selection moves to this node, so it can be
        /// found again after the groups rebuild their children.
        /// </summary>
        private void LoadPushedSettings(bool selectParent) {
            var nodeId = this.Model.SelectedTreeItem?.Id;
            try {
                if (selectParent) {
                    // The flag marks the selection change as made by code. The finally block
                    // clears it on every path, including when selectParent is false.
                    Model.ProgramaticalNodeChange = true;
                    Model.SelectedTreeItem = this;
                }

                ClearList();
                // Credential objects are loaded once and shared by all groups, so config
                // credential ids resolve against the same set.
                var credObjects = new SystemConnectionCredentialProvider(m_Connection).GetCredentialObjects().ToArray();
                var groupIds = QueryAllConfigurationParts(m_Connection) ? null : new string[] {
                    SDMSPushedGlobalSettings.GroupLocalMenu,
                    SDMSPushedGlobalSettings.GroupFileTypes,
                    SDMSPushedGlobalSettings.GroupPhone
                };

                var configParts = m_Connection.GetConfigurationParts(groupIds);
                foreach (var item in m_ChildItems) {
                    ((PushedGlobalSettingsGroupItem)item).SetData(credObjects, configParts);
                }

                // Ensure correct reselecting of a possibly loaded node
                if (selectParent && !String.IsNullOrEmpty(nodeId)) {
                    // Groups create new child nodes on load, so the previous node is looked up by
                    // Id in the new tree. The selection stays on this node when no match is found.
                    var newTreeItem = FindTreeItem(this.ChildItems, nodeId) as ConfigTreeItemBase;

                    if (newTreeItem != null)
                        Model.SelectedTreeItem = newTreeItem;
                }
            }
            finally {
                Model.ProgramaticalNodeChange = false;
            }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first item whose Id equals nodeId, or
        /// null when there is none.
        /// </summary>
        private IDynTreeItem FindTreeItem(ObservableCollection<IDynTreeItem> items, string nodeId) {
            IDynTreeItem nodeItem = null;

            if (items != null) {
                foreach (var item in items) {
                    if (string.Compare(nodeId, item.Id) == 0)
                        return item;

                    nodeItem = FindTreeItem(item.ChildItems, nodeId);

                    if (nodeItem != null)
                        return nodeItem;
                }
            }

            return nodeItem;
        }

        /// <summary>
        /// Fixed text shown while the shared lock is not held; the groups return this text as well.
        /// </summary>
        public override string UnlockedInfoText {
            get { return tr._("pushed global settings list is currently locked by someone else\nnew and modified entries can only be saved after acquire of the lock"); }
        }
    }
}

namespace TorroNix.Config {

    /// <summary>
    /// Push-config group with one PreferOpen value, whose entries are handled by
    /// PreferOpenValueConverter.
    /// </summary>
    class PushedLocalConfigFileTypesConfigGroup : PushGroup {
        public PushedLocalConfigFileTypesConfigGroup(PushGroup parent, string name) : base(parent, name) {
            // The default list comes from splitting "doc;docx" on ';', which gives the two entries
            // "doc" and "docx".
            PreferOpen = new JsonConfigPushValue<ObservableCollection<string>>(this, "PreferOpen", new ObservableCollection<string>("doc;docx".Split(new char[] { ';' })), new PreferOpenValueConverter());
        }

        public JsonConfigPushValue<ObservableCollection<string>> PreferOpen { get; }
    }

    /// <summary>
    /// Push-config manager that places the file-types group under its root group.
    /// </summary>
    class PushedLocalConfigFileTypesConfigManager : PushConfigManager {
        readonly PushedLocalConfigFileTypesConfigGroup general;

        internal PushedLocalConfigFileTypesConfigManager() {
            // The group is registered under Consts.XML_FILETYPES as its name.
            general = new PushedLocalConfigFileTypesConfigGroup(this.RootGroup, Consts.XML_FILETYPES);
        }

        public PushedLocalConfigFileTypesConfigGroup General {
            get { return general; }
        }
    }
}
