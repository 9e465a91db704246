/*
 * Edits which metadata fields one or more folders carry, in which order and with which flags and
 * defaults, together with an optional filename pattern and a flag to push the metadata to child
 * folders. The constructor takes a snapshot of the group's folders, works out read-only mode and
 * the connection, and calls ReloadData. ReloadData fills Fields and SelectedFields and records the
 * starting state in the m_Initial fields. HasChanges compares the current state against those
 * values, and CommitData writes the current state back into each folder that can save. Connection
 * notifications and the add and remove commands change Fields while the tab is open, under a lock
 * on Fields.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.FieldManagement.Models;
using TorroNix.FieldManagement.Views;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TorroNix;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    /// <summary>
    /// Implements IDisposable because it subscribes ItemNotifications to the connection through
    /// WeakEventManager, and Dispose removes that handler.
    /// </summary>
    internal class MetaFieldsTabModel : PropertiesTabModelBase, IDisposable
    {
        /// <summary>
        /// Set once in the constructor and never null; it is an empty array when the group or its
        /// Folders is null.
        /// </summary>
        private IFolderPropertyObjectModel[] m_Folders;
        private IParentWindow m_ParentWindow;
        private FolderGroupPropertiesObjectModel m_FolderGroup;
        /// <summary>
        /// Placeholder shown in FilenameRegex when the folders' patterns differ. CommitData and the
        /// FromFilename setter compare against this exact string, so it must stay the same
        /// translated text.
        /// </summary>
        private static string s_DifferentValues = tr._("<different>");

        /// <summary>
        /// Baseline field list from the last SetFields call; HasChanges compares counts and
        /// positions against it. Every reload resets it to empty first.
        /// </summary>
        private FolderField[] m_InitialFields;
        /// <summary>
        /// True when folders with differing lists were given their common parent's list; HasChanges
        /// then reports a change so that list is saved.
        /// </summary>
        private bool m_ApplyParentFields;
        private bool m_InitialFromFilename;
        private string m_InitialFilenameRegex;

        internal MetaFieldsTabModel(IParentWindow parentWindow, FolderGroupPropertiesObjectModel folderGroup)
        {
            m_ParentWindow = parentWindow;
            m_FolderGroup = folderGroup;
            m_Folders = folderGroup?.Folders?.ToArray() ?? Array.Empty<IFolderPropertyObjectModel>();
            // An empty folder list also ends up read-only, because FirstOrDefault returns null.
            // This must be assigned before Connection, whose setter subscribes to notifications
            // only when the tab is not read-only.
            IsReadOnly =
                m_Folders.FirstOrDefault()?.Connection == null ||
                m_Folders.Any(folder => !folder.CanSaveChanges);
            Connection = m_Folders.FirstOrDefault()?.Connection;
            // The option is shown when any folder reports at least one subfolder.
            ShowTransferToChilds = m_Folders.Any(folder => folder.FolderInfo.NumFolders > 0);
            // HasFolderConfiguration and OldFieldDefinition are always opposites, and which one is
            // true depends only on whether a connection exists.
            if (Connection != null)
            {
                HasFolderConfiguration = true;
                OldFieldDefinition = false;
            }
            else
            {
                HasFolderConfiguration = false;
                OldFieldDefinition = true;
            }
            Name = tr._("Meta data");
            // Both collections must exist before ReloadData, which clears and fills them. The
            // handler is attached first so the first selection already raises the selection
            // summary properties.
            SelectedFields = new ObservableCollection<MetaFieldModel>();
            Fields = new ObservableCollection<MetaFieldModel>();
            SelectedFields.CollectionChanged += SelectedFields_CollectionChanged;
            ReloadData();
        }

        #region Model

        /// <summary>
        /// The field list is compared only in single-list mode. With MultiFieldValues true, only
        /// the filename and transfer settings count as changes.
        /// </summary>
        internal override bool HasChanges
        {
            get
            {
                if (!MultiFieldValues)
                {
                    // Felder haben sich geändert ...
                    if (Fields.Any(@field => @field.HasChanges || @field.Added) || m_InitialFields.Length != Fields.Count || m_ApplyParentFields)
                    {
                        return true;
                    }

                    // Position hat sich geändert ...
                    for (int i = 0; i < Fields.Count; i++)
                    {
                        // A field at display index i must match the Position stored for its id.
                        // Example: initial A@0, B@1, now shown B, A gives B's stored 1 at index 0,
                        // a change. A new id gives null, also a change.
                        if (i != m_InitialFields.FirstOrDefault(a => a.FieldId == Fields[i].MetadataField.Id)?.Position)
                        {
                            return true;
                        }
                    }
                }
                // Filename Einstellungen...
                if (FromFilename)
                {
                    // With FromFilename on, any edit to the pattern counts. With it off, only
                    // switching from on to off counts, so pattern text edited while off is
                    // ignored.
                    if (m_InitialFilenameRegex != FilenameRegex)
                    {
                        return true;
                    }
                }
                else
                {
                    if (FromFilename != m_InitialFromFilename)
                    {
                        return true;
                    }
                }
                // Ticking the transfer box counts as a change by itself, because the commit hands
                // it to the folder group.
                if (TransferToChilds)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Fails only when FromFilename is on with an empty pattern. The pattern text itself is not
        /// checked here.
        /// </summary>
        internal override bool CheckData()
        {
            if (FromFilename)
            {
                if (String.IsNullOrEmpty(FilenameRegex))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A read-only tab reports success without writing anything. Otherwise the field list is
        /// written only in single-list mode, then the filename pattern for each folder that can
        /// save, then the transfer flag, and finally the base commit.
        /// </summary>
        internal override bool CommitData()
        {
            if (IsReadOnly)
            {
                return true;
            }
            if (!MultiFieldValues)
            {
                var fields = new List<FolderField>();
                // The lock is the same one taken by reloads and by the notification handlers,
                // which also change Fields.
                lock (Fields)
                {
                    // Positions are renumbered 0..n-1 from the display order. A field moved to the
                    // top therefore gets Position 0 whatever it had before.
                    int pos = 0;
                    foreach (var field in Fields)
                    {
                        var folderField = new FolderField();
                        folderField.FieldId = field.MetadataField.Id;
                        folderField.Position = pos;
                        folderField.Flags = field.Flags;
                        folderField.DefaultValue = field.DefaultValue;
                        fields.Add(folderField);
                        pos++;
                    }
                }
                foreach (var folder in m_Folders)
                {
                    if (folder.CanSaveChanges)
                    {
                        // Every folder gets its own copies of the FolderField objects, so the loop
                        // below sets this folder's id on its own entries only.
                        folder.FolderInfo.Fields = fields.Select(f => new FolderField { FieldId = f.FieldId, Position = f.Position, Flags = f.Flags, DefaultValue = f.DefaultValue }).ToArray();
                        foreach (var field in folder.FolderInfo.Fields)
                        {
                            field.FolderId = folder.FolderInfo.Id;
                        }
                    }
                }
            }
            // This loop sits outside the single-list branch, so the filename pattern is written
            // even when differing field lists are left untouched.
            foreach (var folder in m_Folders)
            {
                if (folder.CanSaveChanges)
                {
                    // Turning off FromFilename, or leaving the pattern empty, clears the pattern
                    // stored on the folder. Folders with differing patterns keep theirs while the
                    // "different" placeholder is left untouched.
                    if (FromFilename && !String.IsNullOrEmpty(FilenameRegex))
                    {
                        folder.FolderInfo.SetFilenameRegex(FilenameRegex);
                    }
                    else if (FilenameRegex != s_DifferentValues)
                    {
                        folder.FolderInfo.SetFilenameRegex(null);
                    }
                }
            }
            // The group may be null because the constructor accepts a null group.
            if (m_FolderGroup != null)
            {
                m_FolderGroup.PushMetadataToChilds = this.TransferToChilds;
            }
            return base.CommitData();
        }

        /// <summary>
        /// Fields are reloaded with setMultiValues true, so MultiFieldValues is worked out again
        /// from whether the folders agree. The filename settings are derived after that.
        /// </summary>
        internal override void ReloadData()
        {
            InternalReloadFieldsData(true);

            // FilenameRegex ermitteln...
            bool equalValues = true;
            if (m_Folders.Count() > 1)
            {
                // Each folder's pattern is compared with the first folder's, and a missing
                // FolderInfo compares as null. Example: patterns "a", "a", "b" give equalValues
                // false, so the placeholder is shown.
                equalValues = !m_Folders.Any(info => info?.FolderInfo?.GetFilenameRegex() != m_Folders.First()?.FolderInfo?.GetFilenameRegex());
            }
            m_InitialFilenameRegex = String.Empty;
            if (equalValues)
            {
                var folder = m_Folders.FirstOrDefault();
                if (folder != null)
                {
                    m_InitialFilenameRegex = folder.FolderInfo.GetFilenameRegex() ?? String.Empty;
                }
            }
            else
            {
                m_InitialFilenameRegex = s_DifferentValues;
            }
            // FromFilename starts on only when all folders share a non-empty pattern. When the
            // patterns differ it starts off and FilenameRegex holds the placeholder.
            m_InitialFromFilename = equalValues && !String.IsNullOrEmpty(m_InitialFilenameRegex);
            FromFilename = m_InitialFromFilename;
            FilenameRegex = m_InitialFilenameRegex;
        }

        /// <summary>
        /// setMultiValues is false when called from the MultiFieldValues setter, so the reload does
        /// not assign the property that triggered it.
        /// </summary>
        private void InternalReloadFieldsData(bool setMultiValues)
        {
            lock (Fields)
            {
                Fields.Clear();
                SelectedFields.Clear();

                m_InitialFields = Array.Empty<FolderField>();

                m_ApplyParentFields = false;
                // Offered only when more than one folder is selected and the tab is editable.
                HasMultiFieldValues = m_Folders.Count() > 1 && !IsReadOnly;

                bool equalValues = true;
                var folder = m_Folders.FirstOrDefault();
                // A single folder's list is loaded as it is. With several folders, a list is
                // loaded only if all lists match, or if single-list mode is on and all folders
                // share one parent id. Otherwise Fields stays empty.
                if (m_Folders.Count() == 1)
                {
                    SetFields(folder.FolderInfo.Fields);
                }
                else if (folder != null)
                {
                    // The first folder is compared with itself as well. FieldsEqual looks at id,
                    // flags and position only, not at default values.
                    equalValues = !m_Folders.Any(a => !FieldsEqual(folder.FolderInfo.Fields, a.FolderInfo.Fields));

                    if (equalValues)
                    {
                        // Felder müssen nicht übernommen werden alle sind gleich
                        SetFields(folder.FolderInfo.Fields);
                    }
                    else if (!MultiFieldValues)
                    {
                        // Every folder needs a non-empty parent id, AllEqual must hold over those
                        // ids, and the first folder's ParentFolderInfo must not be null.
                        if (m_Folders.All(a => !string.IsNullOrEmpty(a.ParentFolderInfo?.Id)))
                        {
                            if (m_Folders.AllEqual(a => a.ParentFolderInfo.Id) && folder.ParentFolderInfo != null)
                            {
                                // Alle haben einen gemeinsamen ParentFolder - Vererbung zum letzten ParentFoldet
                                SetFields(folder.ParentFolderInfo.Fields);
                                // Felder sollen übertragen werden - Feld auf Savebar 
                                m_ApplyParentFields = true;
                            }
                        }
                    }
                }
                // On the first load MultiFieldValues is still false, so the parent branch can run.
                // Setting MultiFieldValues to true here then reloads in multi mode inside the same
                // lock, which is allowed because Monitor locks are re-entrant. That reload clears
                // Fields and m_ApplyParentFields.
                if (setMultiValues)
                {
                    MultiFieldValues = !equalValues;
                }
                EqualFieldValues = equalValues;
            }
        }

        /// <summary>
        /// Does nothing without a connection, so Fields, the selection and the baseline stay empty.
        /// A null array is treated as empty. The first loaded field becomes selected, and the
        /// baseline keeps the array that was passed in.
        /// </summary>
        private void SetFields(FolderField[] fields)
        {
            if (Connection != null)
            {
                foreach (var field in fields ?? Array.Empty<FolderField>())
                {
                    // The last argument is false here, while AddFields passes true for fields the
                    // user adds.
                    Fields.Add(new MetaFieldModel(this, Connection.GetField(field.FieldId), field.Flags, field.DefaultValue, false));
                }
                if (Fields.Count > 0)
                {
                    SelectedFields.Add(Fields[0]);
                }
                m_InitialFields = fields ?? Array.Empty<FolderField>();
            }
        }

        public bool HasMultiFieldValues
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// True means the folders' differing lists are left as they are and cannot be edited. An
        /// actual change reloads the fields, and turning it on also clears TransferToChilds, which
        /// TransferToChildsEnabled allows only in single-list mode.
        /// </summary>
        public bool MultiFieldValues
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                if (SetValue(value))
                {
                    InternalReloadFieldsData(false);
                    if (value)
                    {
                        TransferToChilds = false;
                    }
                }
                // Raised even when SetValue reports no change.
                RaisePropertiesChanged("ShowMultiFieldValuesLabel", "CanAddFields", "HasChanges");
            }
        }

        public bool EqualFieldValues
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }
        

        /// <summary>
        /// Input is enabled only when the tab is editable, the differing-lists label is hidden, and
        /// at least one field is selected.
        /// </summary>
        public bool EnableFieldInput
        {
            get
            {
                return (!IsReadOnly && !ShowMultiFieldValuesLabel && SelectedFields.Count > 0);
            }
        }

        public bool ShowMultiFieldValuesLabel
        {
            get
            {
                return (!EqualFieldValues && MultiFieldValues);
            }
        }

        /// <summary>
        /// Turning this on while the placeholder is showing clears the text, so the placeholder
        /// cannot be committed as a pattern. CheckData then requires a real pattern.
        /// </summary>
        public bool FromFilename
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
                if (value && FilenameRegex == s_DifferentValues)
                {
                    FilenameRegex = String.Empty;
                }
                RaisePropertiesChanged("FilenameRegexEnabled");
            }
        }
        
        public string FilenameRegex
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public bool FilenameRegexEnabled
        {
            get
            {
                return FromFilename && !IsReadOnly;
            }
        }

        public bool TransferToChilds
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }
        
        public bool ShowTransferToChilds
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Returns false with no folder group, in multi mode, or when read-only.
        /// </summary>
        public bool TransferToChildsEnabled
        {
            get
            {
                if (!MultiFieldValues && !IsReadOnly)
                {
                    return (m_FolderGroup?.HasChildFolder ?? false);
                }
                return false;
            }
        }

        public bool HasFolderConfiguration
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        public bool OldFieldDefinition
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        public ObservableCollection<MetaFieldModel> SelectedFields
        {
            get
            {
                return GetValue<ObservableCollection<MetaFieldModel>>();
            }
            set
            {
                SetValue(value);
            }
        }

        public ObservableCollection<MetaFieldModel> Fields
        {
            get
            {
                return GetValue<ObservableCollection<MetaFieldModel>>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// The setter moves the notification handler from the old connection to the new one. It
        /// subscribes only when not read-only, and WeakEventManager holds the handler weakly so the
        /// subscription does not keep this model alive.
        /// </summary>
        SystemConnection m_connection;
        internal SystemConnection Connection
        {
            get
            {
                return m_connection;
            }
            private set
            {
                if (m_connection != null)
                {
                    WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.RemoveHandler(m_connection, nameof(m_connection.ItemNotifications), ItemNotifications);
                }
                m_connection = value;
                if (m_connection != null && !IsReadOnly)
                {
                    WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.AddHandler(m_connection, nameof(m_connection.ItemNotifications), ItemNotifications);
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Opens field management in multi-selection mode, blocking ids already listed so none is
        /// added twice. The result is read as soon as HostDialog returns.
        /// </summary>
        [Command]
        public void AddFields()
        {
            var fieldManagement = new FieldManagement.Views.FieldManagement();
            var model = new FieldManagementModel(new WpfParentWindow(fieldManagement), Connection, FieldManagementModel.ManagementViewMode.MultiSelection)
            {
                BlockedForSelection = Fields.Select(field => field.MetadataField.Id).ToArray()
            };
            fieldManagement.DataContext = model;
            m_ParentWindow.HostDialog(fieldManagement);

            if (model.SelectedResult)
            {
                // Uses the highest index among the selected fields. With nothing selected, or the
                // last field selected, new fields are appended. Otherwise they are inserted before
                // that field in order. Example: A, B, C with B selected gives A, X, Y, B, C.
                int selectedIndex = -1;
                if (SelectedFields.Count > 0)
                {
                    selectedIndex = SelectedFields.Select(sf => this.Fields.IndexOf(sf)).Max();
                }
                SelectedFields.Clear();
                bool append = selectedIndex == -1 || selectedIndex >= (Fields.Count - 1);
                // Lazy, so each id is resolved through Connection.GetField while the loop runs.
                // New fields start with flags 0, no default, and true as the last argument.
                IEnumerable<MetadataField> fields = model.SelectedItems.Select(id => Connection.GetField(id));
                foreach (var field in fields)
                {
                    var metaField = new MetaFieldModel(this, field, 0, null, true);
                    if (append)
                    {
                        Fields.Add(metaField);
                    }
                    else
                    {
                        Fields.Insert(selectedIndex, metaField);
                        selectedIndex += 1;
                    }
                    SelectedFields.Add(metaField);
                }
            }
        }

        /// <summary>
        /// Serves as the can-execute check for AddFields under the DevExpress Can naming for
        /// [Command] methods.
        /// </summary>
        public bool CanAddFields()
        {
            return (!MultiFieldValues && !IsReadOnly);
        }

        /// <summary>
        /// Removes every selected field, then selects whatever now sits at the last removed field's
        /// index, or the new last field. Example: A, B, C, D removing B then C leaves A, D and
        /// selects D. Any exception while reselecting is logged and the selection stays empty.
        /// </summary>
        [DevExpress.Mvvm.DataAnnotations.Command]
        public void RemoveFields()
        {
            int selectedIndex = 0;
            var fields = SelectedFields.ToArray();
            SelectedFields.Clear();
            foreach (var field in fields)
            {
                selectedIndex = Fields.IndexOf(field);
                Fields.Remove(field);
            }
            try
            {
                if (Fields.Count > 0)
                {
                    if (selectedIndex >= Fields.Count)
                    {
                        selectedIndex = Fields.Count - 1;
                    }
                    SelectedFields.Add(Fields[selectedIndex]);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        public bool CanRemoveFields()
        {
            return (SelectedFields.Count > 0 && !MultiFieldValues && !IsReadOnly);
        }

        /// <summary>
        /// Only Remove and Change notifications are handled; all other types are ignored.
        /// </summary>
        private void ItemNotifications(object sender, DMSItemNotificationEventArgs e)
        {
            foreach (var notification in e.Notifications)
            {
                switch (notification.Type)
                {
                    case DMSItemNotification.NotificationType.Remove:
                        ItemRemoved(notification);
                        break;
                    case DMSItemNotification.NotificationType.Change:
                        ItemChanged(notification);
                        break;
                }
            }
        }

        /// <summary>
        /// Only the first entry with the id is marked, so its MetadataField is flagged as needing
        /// an update.
        /// </summary>
        private void ItemChanged(DMSItemNotification e)
        {
            lock (Fields)
            {
                var field = Fields.FirstOrDefault(a => a.MetadataField.Id == e.ItemId);
                if (field != null)
                {
                    field.MetadataField.NeedsUpdate = true;
                }
            }
        }

        /// <summary>
        /// ToArray takes a copy so Fields can be changed inside the loop. Each field is removed
        /// from the selection before the list, which raises the selection summary properties.
        /// </summary>
        private void ItemRemoved(DMSItemNotification e)
        {
            lock (Fields)
            {
                foreach (var field in Fields.Where(a => a.MetadataField.Id == e.ItemId).ToArray())
                {
                    if (SelectedFields.Contains(field))
                    {
                        SelectedFields.Remove(field);
                    }
                    Fields.Remove(field);
                }
            }
        }
        #endregion

        #region Helper
        /// <summary>
        /// The comparison is order-sensitive and ignores DefaultValue and FolderId. Example: [A@0,
        /// B@1] against [B@0, A@1] is false. Two nulls are equal, and a single null is not.
        /// </summary>
        internal static bool FieldsEqual(FolderField[] a, FolderField[] b)
        {
            if (a == null && b == null)
            {
                return true;
            }
            if ((a == null && b != null) || (a != null && b == null))
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].FieldId != b[i].FieldId || a[i].Flags != b[i].Flags || a[i].Position != b[i].Position)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The summary properties are computed from SelectedFields, so they are raised again
        /// whenever the selection changes.
        /// </summary>
        private void SelectedFields_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The selection summary properties are read from SelectedFields, so they are raised
            // again whenever the selection changes.
            RaisePropertiesChanged("EnableFieldInput", "SelectedName", "SelectedType", "SelectedContinue", "SelectedOptional", "SelectedDefault", "HasChanges");
        }

        /// <summary>
        /// Returns empty for no selection. Otherwise it passes the translated &lt;different&gt;
        /// text to AllOrDefault as its fallback.
        /// </summary>
        public string SelectedName
        {
            get
            {
                if (SelectedFields.Count() == 0)
                {
                    return String.Empty;
                }
                return SelectedFields.AllOrDefault(tr._("<different>"), a => a.Name);
            }
        }

        public string SelectedType
        {
            get
            {
                if (SelectedFields.Count() == 0)
                {
                    return String.Empty;
                }
                return SelectedFields.AllOrDefault(tr._("<different>"), a => a.FieldType);
            }
        }

        /// <summary>
        /// Returns false for no selection and passes null as AllOrDefault's fallback. A null value
        /// in the setter writes nothing.
        /// </summary>
        public bool? SelectedOptional
        {
            get
            {
                if (SelectedFields.Count() == 0)
                {
                    return (bool?)false;
                }
                return SelectedFields.AllOrDefault((bool?)null, a => (bool?)a.Optional);
            }
            set
            {
                if (value != null)
                {
                    foreach (var selectedField in SelectedFields)
                    {
                        selectedField.Optional = value.Value;
                    }
                }
            }
        }
        public bool? SelectedContinue
        {
            get
            {
                if (SelectedFields.Count() == 0)
                {
                    return (bool?)false;
                }
                return SelectedFields.AllOrDefault((bool?)null, a => (bool?)a.Continue);
            }
            set
            {
                if (value != null)
                {
                    foreach (var selectedField in SelectedFields)
                    {
                        selectedField.Continue = value.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Each field's null or empty default becomes an empty string before comparison, so the two
        /// count as equal. The fallback is null. The setter writes the value, including null, to
        /// every selected field.
        /// </summary>
        public string SelectedDefault
        {
            get
            {
                if (SelectedFields.Count() == 0)
                {
                    return String.Empty;
                }
                return SelectedFields.AllOrDefault(null, a => !String.IsNullOrEmpty(a.DefaultValue) ? a.DefaultValue : String.Empty);
            }
            set
            {
                foreach (var selectedField in SelectedFields)
                {
                    selectedField.DefaultValue = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Only removes the notification handler; it does not close the connection.
        /// </summary>
        public void Dispose()
        {
            if (m_connection != null)
            {
                WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.RemoveHandler(m_connection, nameof(m_connection.ItemNotifications), ItemNotifications);
            }
        }
    }
}
