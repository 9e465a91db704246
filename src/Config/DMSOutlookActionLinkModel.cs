/*
 * Edits an Outlook action that saves mail to a DMS folder, and converts its settings to and from
 * the stored link form. CopyFrom loads an existing OutlookActionLinkModel. ParseLinkData resolves
 * the connection from the link URI and reads the folder id and four flag characters. InitFields
 * then loads the folder, the mail field list and the default mail metadata fields, and builds
 * mappings through GenerateFields. The mappings share the FieldData dictionary, which SaveFields
 * rebuilds. GenerateLinkData and GetActionLinkModel turn the current state back into link bytes
 * and an output model, while InitializationState gates the setter prompts, SaveFields and the
 * connect command.
 */
using Atapi;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.Mapping;
using MelnoTec.SME.GUI;
using TorroNix.Models;
using TorroNix.Views;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorroNix.Config
{
    /// <summary>
    /// Opt-in serialization writes only members marked JsonProperty, so Fields, MailFields,
    /// Connection, the commands and the initialization state are never persisted and must be
    /// rebuilt through InitFields.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class DMSOutlookActionLinkModel : BindableClass, IDMSActionLinkModel
    {
        /// <summary>
        /// Serves three purposes: it is written as the Action of the link payload, ParseLinkData
        /// requires it when reading, and it becomes the PlugInName of the output model.
        /// </summary>
        private const string c_ActionName = "save_to_folder";

        /// <summary>
        /// The defaults leave the model in the NoConnection state, so the flag setters skip their
        /// confirmation prompts until InitFields succeeds.
        /// </summary>
        public DMSOutlookActionLinkModel()
        {
            FieldData = new Dictionary<string, string>();
            Name = string.Empty;
            FileName = $"%sme_kurzbezeichnung%_%sme_barcode_nr%_%sme_archiv_raum%_%sme_archiv_schrank%_%sme_archiv_fach%";
            ApplyToMail = true;
            ApplyToAttachment = false;
            MultiFile = true;
            SaveAsMsg = false;
            ShowDestinationDialog = true;
            DoVersion = true;
            DoArchive = false;
            InitializationState = InitializationState.NoConnection;
            // m_FolderName starts as null, so this assignment differs from it, stores an empty
            // string and raises a change notification.
            FolderName = string.Empty;
            ConnectCommand = new DelegateCommand(PerformConnectCommand, CanPerformConnectCommand);
            SelectFolderCommand = new DelegateCommand(PerformSelectFolderCommand, CanPerformSelectFolderCommand);
        }

        [JsonProperty]
        public string Name { get => GetProperty(() => Name); set => SetProperty(() => Name, value); }

        [JsonProperty]
        public string ItemId { get => GetProperty(() => ItemId); set => SetProperty(() => ItemId, value); }

        [JsonProperty]
        public bool ShowDestinationDialog
        {
            get => GetProperty(() => ShowDestinationDialog);
            set
            {
                // The prompt and the removal apply only to a loaded model that has mappings; while
                // loading or disconnected, the flag is set silently.
                if (value && InitializationState == InitializationState.Successfull && Fields != null)
                {
                    if (HelperService?.Invoke()?.ShowMessage(tr._("The assigned field values will be removed. Do you want to continue?"), tr._("Destination dialog"), MessageButton.YesNo) != MessageResult.Yes)
                    {
                        // A non-Yes answer, including a missing helper service, returns here and
                        // leaves both the flag and FieldData unchanged.
                        return;
                    }

                    // Turning the dialog on removes the stored values of every mapped folder
                    // field, because GenerateFields will then produce no mappings for them.
                    foreach (var @field in Fields)
                    {
                        if (FieldData.ContainsKey(@field.FieldInfo.FieldName))
                        {
                            FieldData.Remove(@field.FieldInfo.FieldName);
                        }
                    }
                }

                // GenerateFields runs only when SetProperty reports an actual change, so assigning
                // the same value again does not rebuild the mappings.
                if (SetProperty(() => ShowDestinationDialog, value))
                {
                    GenerateFields();
                }
            }
        }

        public bool CanEditVersion { get => GetProperty(() => CanEditVersion); private set => SetProperty(() => CanEditVersion, value); }

        [JsonProperty]
        public bool DoVersion
        {
            get => GetProperty(() => DoVersion);
            set
            {
                SetProperty(() => DoVersion, value);
                // Keeps the rule that archiving requires versioning, so clearing DoVersion also
                // clears DoArchive.
                if (!value)
                {
                    DoArchive = false;
                }
            }
        }

        [JsonProperty]
        public bool DoArchive
        {
            get => GetProperty(() => DoArchive);
            set => SetProperty(() => DoArchive, value);
        }

        [JsonProperty]
        public bool AddDefaultMailMetaDataToDestinationFolder
        {
            get => GetProperty(() => AddDefaultMailMetaDataToDestinationFolder);
            set
            {
                // On switching off, answering anything other than Yes discards the stored values
                // of the default mail fields; Yes keeps them in FieldData. Unlike
                // ShowDestinationDialog, the flag is changed either way.
                if (!value && InitializationState == InitializationState.Successfull && Fields != null)
                {
                    if (HelperService?.Invoke()?.ShowMessage(tr._("Do you want to keep the values of the default mail fields?"), tr._("Default mail fields"), MessageButton.YesNo) != MessageResult.Yes)
                    {
                        foreach (var @field in m_DefaultMailMetaDataFields)
                        {
                            if (FieldData.ContainsKey(@field.Id))
                            {
                                FieldData.Remove(@field.Id);
                            }
                        }
                    }
                }

                if (SetProperty(() => AddDefaultMailMetaDataToDestinationFolder, value))
                {
                    GenerateFields();
                }
            }
        }

        [JsonProperty]
        public bool AssignCategory { get => GetProperty(() => AssignCategory); set => SetProperty(() => AssignCategory, value); }

        [JsonProperty]
        public string Category { get => GetProperty(() => Category); set => SetProperty(() => Category, value); }

        [JsonProperty]
        public string FileName { get => GetProperty(() => FileName); set => SetProperty(() => FileName, value); }

        [JsonProperty]
        public bool SaveAsMsg { get => GetProperty(() => SaveAsMsg); set => SetProperty(() => SaveAsMsg, value); }

        [JsonProperty]
        public Dictionary<string, string> FieldData { get => GetProperty(() => FieldData); private set => SetProperty(() => FieldData, value); }

        [JsonProperty]
        public bool MultiFile { get => GetProperty(() => MultiFile); set => SetProperty(() => MultiFile, value); }

        [JsonProperty]
        public bool MoveToFolder { get => GetProperty(() => MoveToFolder); set => SetProperty(() => MoveToFolder, value); }

        [JsonProperty]
        public string MoveToFolderName
        {
            get
            {
                return GetProperty(() => MoveToFolderName);
            }
            set
            {
                SetProperty(() => MoveToFolderName, value);
            }
        }

        [JsonProperty]
        public bool ApplyToMail { get => GetProperty(() => ApplyToMail); set => SetProperty(() => ApplyToMail, value); }

        [JsonProperty]
        public bool ApplyToAttachment { get => GetProperty(() => ApplyToAttachment); set => SetProperty(() => ApplyToAttachment, value); }

        public OfficeField[] MailFields { get => GetProperty(() => MailFields); set => SetProperty(() => MailFields, value); }

        public DMSFieldMapping[] Fields { get => GetProperty(() => Fields); set => SetProperty(() => Fields, value); }

        /// <summary>
        /// Combines the connection name with the stored folder text and adds no separator between
        /// them. With no connection and no folder text, the result is empty.
        /// </summary>
        public string FolderName
        {
            get
            {
                var name = string.Empty;
                if (Connection != null)
                {
                    name = $"{Connection.Name}";
                }

                if (!string.IsNullOrEmpty(m_FolderName))
                {
                    name += m_FolderName;
                }

                return name;
            }

            set
            {
                // The ordinal comparison suppresses the notification when the text is unchanged;
                // the raised name refers to the combined getter.
                if (string.Compare(m_FolderName, value) != 0)
                {
                    m_FolderName = value;
                    RaisePropertyChanged("FolderName");
                }
            }
        }

        public Func<ISMEHelperService> HelperService { get; set; }
        public SystemConnection Connection { get; set; }

        /// <summary>
        /// A lazy iterator, so the connection is first read when enumeration reaches the server
        /// check; the caller must pass a non-null connection. The two version fields are yielded
        /// for every connection, and server connections add mail fields depending on two
        /// permissions.
        /// </summary>
        internal static IEnumerable<string> GetDefaultMailMetaData(SystemConnection connection)
        {
            yield return OfficeField.MAPPING_VERSIONSDATUM;
            yield return OfficeField.MAPPING_VERSIONSHINWEIS;

            if (connection.ContentConnection is ServerConnection)
            {
                if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V2))
                {
                    yield return OfficeField.MAPPING_EMF_DELIVERY_DATE;
                }

                yield return OfficeField.MAPPING_EMF_BCC;
                yield return OfficeField.MAPPING_EMF_DELIVERY_TIME;
                yield return "eml our";
                yield return "eml our uhrzeit";

                if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V1))
                {
                    yield return "eml bcc";
                    yield return "eml cc";
                }
            }
        }

        private InitializationState m_InitializationState;
        internal InitializationState InitializationState
        {
            get => m_InitializationState;
            private set
            {
                // ShowConnectButton is recomputed on every assignment, but the state and Hint
                // notifications are raised only when the value actually changes.
                var changed = value != m_InitializationState;
                m_InitializationState = value;
                ShowConnectButton = m_InitializationState == InitializationState.NotConnected;
                if (changed)
                {
                    RaisePropertiesChanged(nameof(InitializationState));
                    RaisePropertiesChanged(nameof(Hint));
                }
            }
        }

        public bool ShowConnectButton { get => GetProperty(() => ShowConnectButton); set => SetProperty(() => ShowConnectButton, value); }

        public string Hint
        {
            get
            {
                // Successfull yields no hint; NoConnection and any unlisted state fall through to
                // the same message.
                switch (InitializationState)
                {
                    case InitializationState.NotConnected: return tr._("You have to connect to a server, to edit the action");
                    case InitializationState.NoFolderInfo: return tr._("Unable to load the selected destination folder data");
                    case InitializationState.Successfull: return null;
                    case InitializationState.NoConnection:
                    default:
                        return tr._("No output server selected");
                }
            }
        }

        public DelegateCommand SelectFolderCommand { get; private set; }
        public DelegateCommand ConnectCommand { get; private set; }

        private string m_FolderName = null;
        private MelnoTec.DMS.Connection.Types.MetaField[] m_FolderFields = new MelnoTec.DMS.Connection.Types.MetaField[] { };
        private MelnoTec.DMS.Connection.Types.MetaField[] m_DefaultMailMetaDataFields = new MelnoTec.DMS.Connection.Types.MetaField[] { };

        /// <summary>
        /// Resolves the state in order: no connection, not connected, folder not found, then
        /// loaded. Each early exit leaves Fields null, so stale mappings never survive a failed
        /// reload.
        /// </summary>
        internal void InitFields(SystemConnection connection)
        {
            Fields = null;
            if (connection == null)
            {
                InitializationState = Config.InitializationState.NoConnection;
                return;
            }

            if (!connection.Connected)
            {
                InitializationState = Config.InitializationState.NotConnected;
                return;
            }

            var folder = connection.GetFolder(ItemId);
            if (folder == null)
            {
                InitializationState = InitializationState.NoFolderInfo;
                return;
            }

            // The special no-folder id gets an empty folder text; every other id is shown as the
            // folder path, the separator and the folder name.
            if (string.Compare(ItemId, OfficeField.FIELD_VALUE_NAME_NO_FOLDER) != 0)
            {
                FolderName = $"{folder.Path}{DMSConnection.MAX_STRING_SEPERATOR}{folder.Name}";
            }
            else
            {
                FolderName = string.Empty;
            }

            // When the folder itself creates versions, DoVersion is forced on and locked;
            // otherwise the user may change it.
            if (!folder.CreateVersionCreate)
            {
                CanEditVersion = true;
            }
            else
            {
                CanEditVersion = false;
                DoVersion = true;
            }

            FieldListVersion = 0;
            // Version 2 applies when the configuration lacks the NO_MAILFIELDLIST_V2 permission,
            // version 1 when only NO_MAILFIELDLIST_V1 is absent. Otherwise, and for every
            // non-server connection, it stays 0.
            if (connection.ContentConnection is ServerConnection)
            {
                if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V2))
                {
                    FieldListVersion = 2;
                }
                else if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V1))
                {
                    FieldListVersion = 1;
                }
            }
            // MailFields and both MetaField arrays must be filled before GenerateFields, which
            // reads all three. A null result from GetFields becomes an empty array so that later
            // loops need no null checks.
            MailFields = OfficeField.GetMailFieldList(FieldListVersion).Where(a => a.FieldName != OfficeField.FIELD_VALUE_NAME_ATTACHMENT_NAME).ToArray();
            m_DefaultMailMetaDataFields = connection.GetFields(GetDefaultMailMetaData(connection).ToArray())?.ToArray() ?? new MelnoTec.DMS.Connection.Types.MetaField[] { };
            m_FolderFields = connection.GetFields(folder.Fields.Select(a => a.FieldId).ToArray())?.ToArray() ?? new MelnoTec.DMS.Connection.Types.MetaField[] { };
            GenerateFields();
            // Set last, so the Successfull state and its cleared hint appear only after the
            // mappings exist.
            InitializationState = InitializationState.Successfull;
        }

        public int FieldListVersion { get => GetProperty(() => FieldListVersion); set => SetProperty(() => FieldListVersion, value); }

        /// <summary>
        /// Builds mappings only when the destination dialog is off. Folder fields that are also
        /// default mail fields are left out while those fields are added automatically. Every
        /// mapping receives the same FieldData dictionary and MailFields array.
        /// </summary>
        private void GenerateFields()
        {
            var list = new List<DMSFieldMapping>();
            if (!ShowDestinationDialog && m_FolderFields != null)
            {
                foreach (var field in m_FolderFields)
                {
                    if (!AddDefaultMailMetaDataToDestinationFolder || !m_DefaultMailMetaDataFields.Any(a => a.Id == field.Id))
                    {
                        list.Add(new DMSFieldMapping(field, FieldData, MailFields));
                    }
                }
            }

            Fields = list.ToArray();
            // An empty result is stored as null, which the setters and SaveFields treat as having
            // no mappings.
            if (Fields.Length == 0)
            {
                Fields = null;
            }
        }

        /// <summary>
        /// Rebuilds FieldData from scratch, so any value whose field has no current mapping is
        /// dropped. For example, with the destination dialog on, only default mail field entries
        /// remain afterwards. The call does nothing unless the model loaded successfully.
        /// </summary>
        public void SaveFields()
        {
            if (InitializationState == InitializationState.Successfull)
            {
                FieldData.Clear();
                if (Fields != null)
                {
                    // Mappings with no selected field are skipped. Text mappings store their
                    // literal text, and the others store the field name in percent signs, so a
                    // field "subject" becomes "%subject%".
                    foreach (var item in Fields.Where(a => !string.IsNullOrEmpty(a.Field)))
                    {
                        if (item.IsText)
                        {
                            FieldData[item.FieldInfo.FieldName] = item.Text;
                        }
                        else
                        {
                            FieldData[item.FieldInfo.FieldName] = $"%{item.Field}%";
                        }
                    }
                }

                if (AddDefaultMailMetaDataToDestinationFolder)
                {
                    foreach (var field in m_DefaultMailMetaDataFields)
                    {
                        // A default field is stored only when DMSFieldMapping.GetField returns a
                        // non-empty name for its id; the value uses the same percent placeholder
                        // form.
                        var fieldValue = DMSFieldMapping.GetField(field.Id);
                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            FieldData[field.Id] = $"%{fieldValue}%";
                        }
                    }
                }
            }
        }

        internal byte[] GenerateLinkData()
        {
            var actionLink = new DMSActionLink();
            actionLink.Action = c_ActionName;
            // The four flags become one character each, in the order that ParseLinkData reads
            // them. For example, dialog off, versioning on, archive off and default metadata on
            // gives "0101".
            actionLink.Param = (ShowDestinationDialog ? "1" : "0") + (DoVersion ? "1" : "0") + (DoArchive ? "1" : "0") + (AddDefaultMailMetaDataToDestinationFolder ? "1" : "0");
            actionLink.Data = ItemId;
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(actionLink));
        }

        /// <summary>
        /// ParseLinkData runs first, and its flag setters may prompt and remove FieldData entries.
        /// FieldData is copied afterwards, so such removals do not affect the copied values.
        /// InitFields then loads the folder through the connection that the link resolved.
        /// </summary>
        internal void CopyFrom(MelnoTec.DMS.OutlookActionLinkModel other)
        {
            Name = other.Name;
            AssignCategory = other.AssignCategory;
            Category = other.Category;
            FileName = other.FileName;
            SaveAsMsg = other.SaveAsMsg;
            MoveToFolder = other.MoveToFolder;
            MoveToFolderName = other.MoveToFolderName;
            ApplyToMail = other.ApplyToMail;
            ApplyToAttachment = other.ApplyToAttachment;
            MultiFile = other.MultiFile;
            ParseLinkData(other.ActionLink);
            FieldData.Clear();
            foreach (var pair in other.FieldData)
            {
                FieldData[pair.Key] = pair.Value;
            }

            InitFields(Connection);
        }

        private void ParseLinkData(string link)
        {
            // Throws if the link URI matches no known connection or if the payload is not a
            // save-to-folder action. In that case, the property values already copied by CopyFrom
            // remain.
            ActionLink.SplitLink(link, out var uri, out _, out var payload);
            Connection = ConnectionManager.ConnectionForUri(uri, out _);
            if (Connection == null)
            {
                throw new Exception(tr._("Connection not found"));
            }

            var dataObject = JsonConvert.DeserializeObject<DMSActionLink>(Encoding.UTF8.GetString(payload));
            if (string.Compare(dataObject?.Action, c_ActionName) != 0)
            {
                throw new Exception(tr._("Unknown link"));
            }

            ItemId = dataObject.Data;
            ShowDestinationDialog = IsSet(dataObject.Param, 0);
            DoVersion = IsSet(dataObject.Param, 1);
            DoArchive = IsSet(dataObject.Param, 2);
            AddDefaultMailMetaDataToDestinationFolder = IsSet(dataObject.Param, 3);
        }

        /// <summary>
        /// Missing positions count as unset, so a short parameter "01" reads as dialog off,
        /// versioning on, and archive and default metadata off.
        /// </summary>
        private bool IsSet(string param, int index)
        {
            return !string.IsNullOrEmpty(param) && param.Length > index && param[index] == '1';
        }

        /// <summary>
        /// Only a confirmed dialog with exactly one selected item changes ItemId. The fields are
        /// then loaded through the selected item's own connection, while the Connection property is
        /// not reassigned. Exceptions during loading are logged.
        /// </summary>
        private void PerformSelectFolderCommand()
        {
            var fileDialog = new FileDialog("Destination folder");
            using var openFileDialogModel = new OpenFileDialogModel(fileDialog.Window, Connection, true, false) { MultiSelection = false };
            var res = FileDialog.Show(new WpfParentWindow(HelperService?.Invoke()?.CurrentWindow), fileDialog, openFileDialogModel);
            if (res == true)
            {
                try
                {
                    var selFolder = openFileDialogModel.SelItems?.ToArray();
                    if (selFolder != null && selFolder.Length == 1)
                    {
                        ItemId = selFolder[0].Id;
                        InitFields(selFolder[0].Connection);
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Folder browsing needs a live connection, because the dialog lists items from Connection.
        /// </summary>
        private bool CanPerformSelectFolderCommand()
        {
            return Connection != null && Connection.Connected;
        }

        /// <summary>
        /// Connects only when not already connected, then reruns InitFields so the state, the hint
        /// and the mappings reflect the result.
        /// </summary>
        private void PerformConnectCommand()
        {
            try
            {
                if (!Connection.Connected)
                {
                    Connection.Connect(false, true, false);
                }

                InitFields(Connection);
            }
            catch
            {
            }
        }

        private bool CanPerformConnectCommand()
        {
            // Matches the condition that shows the connect button, and it also requires a
            // connection to exist.
            return InitializationState == InitializationState.NotConnected && Connection != null;
        }

        /// <summary>
        /// Copies the general settings and adds the fixed plug-in name. SaveAttachments is always
        /// false, and FieldData is copied entry by entry into the output model's own dictionary
        /// after that dictionary is cleared.
        /// </summary>
        internal OutlookActionLinkModel GetActionLinkModel()
        {
            var actionLink = new OutlookActionLinkModel();
            actionLink.Name = Name;
            actionLink.PlugInName = c_ActionName;
            actionLink.AssignCategory = AssignCategory;
            actionLink.Category = Category;
            actionLink.FileName = FileName;
            actionLink.SaveAsMsg = SaveAsMsg;
            actionLink.MoveToFolder = MoveToFolder;
            actionLink.MoveToFolderName = MoveToFolderName;
            actionLink.ApplyToMail = ApplyToMail;
            actionLink.ApplyToAttachment = ApplyToAttachment;
            actionLink.SaveAttachments = false;
            actionLink.MultiFile = MultiFile;
            actionLink.FieldData.Clear();
            foreach (var pair in FieldData)
            {
                actionLink.FieldData[pair.Key] = pair.Value;
            }

            return actionLink;
        }

        /// <summary>
        /// A name is always required. The file name is required only when the action applies to the
        /// mail itself, so an attachment-only action may leave it empty.
        /// </summary>
        public void Check()
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new Exception(tr._("The name of the action link is required"));
            }
            else if (ApplyToMail)
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    throw new Exception(tr._("The file name of the mail is required"));
                }
            }
		}
    }
}
