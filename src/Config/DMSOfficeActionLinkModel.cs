/*
 * Holds the settings of one save-to-folder link for Office documents, bound to a WPF view. A
 * stored link is loaded with CopyFrom, which parses the action link to find the connection and
 * folder; InitFields then reads the folder's metadata and sets InitializationState, which drives
 * Hint, ShowConnectButton and both commands. GenerateFields builds field mappings over the
 * FieldData dictionary, SaveFields writes the mappings back into it, and GenerateLinkData and
 * GetActionLinkModel turn the settings into their stored forms.
 */
using TorroNix.Models;
using TorroNix.SystemItems;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using TorroNix.Config;

namespace TorroNix.Config
{
    /// <summary>
    /// Opt-in serialization: only properties marked JsonProperty are written, so DocFields, Fields,
    /// Connection, InitializationState and the commands are not stored.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class DMSOfficeActionLinkModel : BindableClass, IDMSActionLinkModel
    {
        /// <summary>
        /// Action identifier of this link type; GenerateLinkData writes and ParseLinkData expects
        /// the same text as a literal.
        /// </summary>
        private const string c_ActionName = "save_to_folder";

        /// <summary>
        /// Raw folder path as set; the FolderName getter decorates it with the connection name.
        /// </summary>
        private string m_FolderName;

        /// <summary>
        /// Metadata fields of the selected folder, filled by InitFields and turned into mappings by
        /// GenerateFields; starts empty so GenerateFields never iterates null.
        /// </summary>
        private MetaField[] m_FolderFields = new MetaField[0];

        private InitializationState m_InitializationState;

        /// <summary>
        /// Defaults: all three Office applications, checkout and versioning on, archiving off,
        /// destination dialog shown, and no connection yet, so Hint asks for a storage selection
        /// and both commands start disabled.
        /// </summary>
        public DMSOfficeActionLinkModel()
        {
            this.FieldData = new Dictionary<string, string>();
            this.Name = string.Empty;
            this.FileName = "<Dateiname>.<Erweiterung>";
            this.CreateCheckout = true;
            this.ApplyToWord = true;
            this.ApplyToExcel = true;
            this.ApplyToPowerPoint = true;
            this.ShowDestinationDialog = true;
            this.DoVersion = true;
            this.DoArchive = false;
            this.InitializationState = InitializationState.NoConnection;
            this.FolderName = string.Empty;
            this.ConnectCommand = new DelegateCommand(PerformConnectCommand, CanPerformConnectCommand);
            this.SelectFolderCommand = new DelegateCommand(PerformSelectFolderCommand, CanPerformSelectFolderCommand);
        }

        /// <summary>
        /// Lazily yields default mail metadata field names: file name and extension for every
        /// connection, the rest only for a ServerConnection. When HasPermission reports
        /// NO_MAILFIELDLIST_V2 the path is left out, and when it reports NO_MAILFIELDLIST_V1 the
        /// last two user/domain fields are left out.
        /// </summary>
        internal static IEnumerable<string> GetDefaultMailMetaData(SystemConnection connection)
        {
            yield return MelnoTec.DMS.FieldList.DateiName;
            yield return MelnoTec.DMS.FieldList.DateinameErweiterung;

            if (connection.ContentConnection is ServerConnection)
            {
                if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V2))
                {
                    yield return MelnoTec.DMS.FieldList.DateiPfad;
                }

                yield return MelnoTec.DMS.FieldList.Dateidatum;
                yield return MelnoTec.DMS.FieldList.Dateizeit;
                yield return MelnoTec.DMS.FieldList.WindowsBenutzerName;
                yield return MelnoTec.DMS.FieldList.Domaene;

                if (!Helper.HasPermission(connection.Configuration, DMSConnection.NO_MAILFIELDLIST_V1))
                {
                    yield return MelnoTec.DMS.FieldList.WindowsBenutzerDom;
                    yield return MelnoTec.DMS.FieldList.DomaeneUser;
                }
            }
        }

        [JsonProperty]
        public string Name
        {
            get
            {
                return GetProperty(() => this.Name);
            }
            set
            {
                SetProperty(() => this.Name, value);
            }
        }

        [JsonProperty]
        public string ItemId
        {
            get
            {
                return GetProperty(() => this.ItemId);
            }
            set
            {
                SetProperty(() => this.ItemId, value);
            }
        }

        [JsonProperty]
        public bool ShowDestinationDialog
        {
            get
            {
                return GetProperty(() => this.ShowDestinationDialog);
            }
            set
            {
                // Switching the dialog on while mappings exist drops their field values, so the
                // user must confirm; on any answer but Yes the setter returns and the property
                // keeps its old value.
                if (value && this.InitializationState == InitializationState.Successfull && this.Fields != null)
                {
                    if (HelperService?.Invoke()?.ShowMessage(tr._("Durch Änderung dieser Eigenschaft werden die in diesem Advanced Action Link konfigurierten Feldwerte verworfen.\r\n\r\nSind Sie sicher, dass Sie diese Änderung vornehmen wollen?"), tr._("Advanced Action Link bearbeiten"), MessageButton.YesNo) != MessageResult.Yes)
                    {
                        return;
                    }

                    // Only entries belonging to the current mappings are removed; other keys in
                    // FieldData stay.
                    foreach (DMSFieldMapping item in this.Fields)
                    {
                        if (this.FieldData.ContainsKey(item.FieldInfo.FieldName))
                        {
                            this.FieldData.Remove(item.FieldInfo.FieldName);
                        }
                    }
                }

                // Mappings are rebuilt only when the value really changed; with the dialog on,
                // GenerateFields yields no mappings and Fields becomes null.
                if (SetProperty(() => this.ShowDestinationDialog, value))
                {
                    this.GenerateFields();
                }
            }
        }

        /// <summary>
        /// Set only by InitFields: false when the folder versions on create, which also forces
        /// DoVersion to true.
        /// </summary>
        public bool CanEditVersion
        {
            get
            {
                return GetProperty(() => this.CanEditVersion);
            }

            private set
            {
                SetProperty(() => this.CanEditVersion, value);
            }
        }

        [JsonProperty]
        public bool DoVersion
        {
            get
            {
                return GetProperty(() => this.DoVersion);
            }
            set
            {
                SetProperty(() => this.DoVersion, value);

                // Archiving depends on versioning, so turning versioning off also clears
                // DoArchive; turning it on leaves DoArchive as it was.
                if (value == false)
                {
                    this.DoArchive = false;
                }
            }
        }

        [JsonProperty]
        public bool DoArchive
        {
            get
            {
                return GetProperty(() => this.DoArchive);
            }
            set
            {
                SetProperty(() => this.DoArchive, value);
            }
        }

        [JsonProperty]
        public string FileName
        {
            get
            {
                return GetProperty(() => this.FileName);
            }
            set
            {
                SetProperty(() => this.FileName, value);
            }
        }

        /// <summary>
        /// Field values keyed by field name and passed to every DMSFieldMapping built in
        /// GenerateFields; SaveFields stores text values as is and field references in double
        /// quotes.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, string> FieldData
        {
            get
            {
                return GetProperty(() => this.FieldData);
            }

            private set
            {
                SetProperty(() => this.FieldData, value);
            }
        }

        [JsonProperty]
        public bool ApplyToWord
        {
            get
            {
                return GetProperty(() => this.ApplyToWord);
            }
            set
            {
                SetProperty(() => this.ApplyToWord, value);
            }
        }

        [JsonProperty]
        public bool ApplyToExcel
        {
            get
            {
                return GetProperty(() => this.ApplyToExcel);
            }
            set
            {
                SetProperty(() => this.ApplyToExcel, value);
            }
        }

        [JsonProperty]
        public bool ApplyToPowerPoint
        {
            get
            {
                return GetProperty(() => this.ApplyToPowerPoint);
            }
            set
            {
                SetProperty(() => this.ApplyToPowerPoint, value);
            }
        }

        [JsonProperty]
        public bool CreateCheckout
        {
            get
            {
                return GetProperty(() => this.CreateCheckout);
            }
            set
            {
                SetProperty(() => this.CreateCheckout, value);
            }
        }

        /// <summary>
        /// Office document fields for the current field list version, set by InitFields and offered
        /// to each mapping.
        /// </summary>
        public OfficeField[] DocFields
        {
            get
            {
                return GetProperty(() => this.DocFields);
            }
            set
            {
                SetProperty(() => this.DocFields, value);
            }
        }

        /// <summary>
        /// Current mappings, or null when there are none, before InitFields succeeds, or while the
        /// destination dialog is on.
        /// </summary>
        public DMSFieldMapping[] Fields
        {
            get
            {
                return GetProperty(() => this.Fields);
            }
            set
            {
                SetProperty(() => this.Fields, value);
            }
        }

        public string FolderName
        {
            get
            {
                // Shown as " > " plus the connection name, followed directly by the stored folder
                // path; empty when neither is set.
                string name = string.Empty;
                if (this.Connection != null)
                {
                    name = $" > {this.Connection.Name}";
                }

                if (!string.IsNullOrEmpty(m_FolderName))
                {
                    name += m_FolderName;
                }

                return name;
            }

            set
            {
                // Notifies only on an actual change; string.Compare treats null and empty as
                // different, so switching between them still notifies.
                if (string.Compare(m_FolderName, value) != 0)
                {
                    m_FolderName = value;
                    RaisePropertyChanged(nameof(this.FolderName));
                }
            }
        }

        /// <summary>
        /// Supplies the helper service for message boxes and the owner window; may be null, and
        /// every use goes through null-conditional calls.
        /// </summary>
        public Func<ISMEHelperService> HelperService { get; set; }

        /// <summary>
        /// Storage connection the link points to; set from the parsed link in ParseLinkData and
        /// used by both commands.
        /// </summary>
        public SystemConnection Connection { get; set; }

        internal InitializationState InitializationState
        {
            get
            {
                return m_InitializationState;
            }

            private set
            {
                // ShowConnectButton is refreshed on every set, while Hint and InitializationState
                // are announced only on change, because Hint is computed from the state.
                var stateChanged = value != m_InitializationState;

                m_InitializationState = value;

                this.ShowConnectButton = m_InitializationState == InitializationState.NotConnected;

                if (stateChanged == true)
                {
                    this.RaisePropertiesChanged(
                        nameof(this.Hint));
                    this.RaisePropertiesChanged(
                        nameof(this.InitializationState));
                }
            }
        }

        public bool ShowConnectButton
        {
            get
            {
                return GetProperty(() => this.ShowConnectButton);
            }

            set
            {
                SetProperty(() => this.ShowConnectButton, value);
            }
        }

        public string Hint
        {
            get
            {
                // No hint is shown once initialization succeeded; states not listed fall back to
                // the select-storage text.
                switch (this.InitializationState)
                {
                    case InitializationState.NoConnection:
                    default:
                        return tr._("Bitte wählen Sie zuerst eine Dokumentenablage aus.");

                    case InitializationState.NotConnected:
                        return tr._("Um die Felder zur Dokumentenablage übernehmen zu können, müssen Sie sich mit dieser verbinden und anschließend die Dokumentenablage neu auswählen.");

                    case InitializationState.NoFolderInfo:
                        return tr._("Durch Änderung der Verbindung ist der Ordner nicht mehr verfügbar. Bitte wählen Sie den Zielordner erneut aus.");

                    case InitializationState.Successfull:
                        return null;
                }
            }
        }

        /// <summary>
        /// Opens the folder picker; enabled only while the connection is connected.
        /// </summary>
        public DelegateCommand SelectFolderCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Connects and reloads the fields; enabled only in the NotConnected state with a
        /// connection set.
        /// </summary>
        public DelegateCommand ConnectCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Derives the folder state from the connection in a fixed order: no connection, not
        /// connected, folder missing, then success. Fields is cleared first so an early return
        /// never leaves mappings from a previous folder.
        /// </summary>
        internal void InitFields(SystemConnection connection)
        {
            this.Fields = null;

            if (connection == null)
            {
                this.InitializationState = InitializationState.NoConnection;
                return;
            }

            if (connection.Connected == false)
            {
                this.InitializationState = InitializationState.NotConnected;
                return;
            }

            // Looks up the folder by the stored ItemId; null means the connection no longer knows
            // it.
            var folderInfo = connection.GetFolder(this.ItemId);
            if (folderInfo == null)
            {
                this.InitializationState = InitializationState.NoFolderInfo;
                return;
            }

            // For the item id DMSConnection.MMKOELN no folder path is shown; any other id shows
            // path and name joined by a backslash.
            if (string.Compare(this.ItemId, MelnoTec.DMS.Connection.DMSConnection.MMKOELN) != 0)
            {
                this.FolderName = folderInfo.Path + "\\" + folderInfo.Name;
            }
            else
            {
                this.FolderName = string.Empty;
            }

            // A folder that versions on create forces DoVersion on and locks the checkbox;
            // otherwise the user decides.
            if (folderInfo.CreateVersionCreate == false)
            {
                this.CanEditVersion = true;
            }
            else
            {
                this.CanEditVersion = false;
                this.DoVersion = true;
            }

            // The version must be set before DocFields, which is read for exactly this version.
            this.FieldListVersion = 1;

            this.DocFields = MelnoTec.DMS.OfficeField.GetDocumentFieldList(this.FieldListVersion).ToArray();

            // Resolves the folder's field ids to metadata; a null result becomes an empty array,
            // giving no mappings.
            this.m_FolderFields = connection.GetFields(folderInfo.Fields.Select(a => a.FieldId).ToArray())?.ToArray() ?? new MetaField[0];

            this.GenerateFields();

            this.InitializationState = InitializationState.Successfull;
        }

        public int FieldListVersion
        {
            get
            {
                return GetProperty(() => this.FieldListVersion);
            }

            set
            {
                SetProperty(() => this.FieldListVersion, value);
            }
        }

        /// <summary>
        /// Builds one mapping per folder field, but only when the destination dialog is off. An
        /// empty result is stored as null so callers can test Fields for null alone.
        /// </summary>
        private void GenerateFields()
        {
            var fields = new List<DMSFieldMapping>();

            if (this.ShowDestinationDialog == false && this.m_FolderFields != null)
            {
                foreach (var mf in this.m_FolderFields)
                {
                    fields.Add(new DMSFieldMapping(mf, this.FieldData, this.DocFields));
                }
            }

            this.Fields = fields.ToArray();

            if (this.Fields.Length == 0)
            {
                this.Fields = null;
            }
        }

        /// <summary>
        /// Rewrites FieldData from the mappings only after a successful InitFields; in any other
        /// state loaded values stay untouched. Mappings with an empty Field are skipped; a non-text
        /// mapping with Field abc is stored as "abc" including the quotes, while a text mapping
        /// stores its Text as is.
        /// </summary>
        public void SaveFields()
        {
            if (this.InitializationState == InitializationState.Successfull)
            {
                this.FieldData.Clear();

                if (this.Fields != null)
                {
                    foreach (DMSFieldMapping fm in this.Fields.Where(a => !string.IsNullOrEmpty(a.Field)))
                    {
                        if (fm.IsText)
                        {
                            this.FieldData[fm.FieldInfo.FieldName] = fm.Text;
                        }
                        else
                        {
                            this.FieldData[fm.FieldInfo.FieldName] = "\"" + fm.Field + "\"";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the link as UTF-8 JSON with the item id as data and a four-character flag
        /// string: dialog, version, archive, then a fixed 0. For example dialog on, versioning on
        /// and archiving off give 1100.
        /// </summary>
        internal byte[] GenerateLinkData()
        {
            var dmsActionLink = new DMSActionLink();
            dmsActionLink.Action = "save_to_folder";
            dmsActionLink.Param = (this.ShowDestinationDialog ? "1" : "0") + (this.DoVersion ? "1" : "0")  + (this.DoArchive ? "1" : "0") + "0";
            dmsActionLink.Data = this.ItemId;
            return Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(dmsActionLink));
        }

        /// <summary>
        /// Loads settings from a stored model. ParseLinkData runs first because it sets Connection
        /// and ItemId, which InitFields needs at the end; when it throws, the values copied before
        /// it stay changed.
        /// </summary>
        internal void CopyFrom(OfficeActionLinkModel other)
        {
            this.Name = other.Name;
            this.FileName = other.FileName;
            this.CreateCheckout = other.CreateCheckout;
            this.ApplyToWord = other.Application.HasFlag(OfficeApplication.Word);
            this.ApplyToExcel = other.Application.HasFlag(OfficeApplication.Excel);
            this.ApplyToPowerPoint = other.Application.HasFlag(OfficeApplication.PowerPoint);

            this.ParseLinkData(other.ActionLink);

            // FieldData is replaced, not merged: keys absent from the source are dropped.
            this.FieldData.Clear();
            foreach (var item in other.FieldData)
            {
                this.FieldData[item.Key] = item.Value;
            }

            this.InitFields(this.Connection);
        }

        private void ParseLinkData(string link)
        {
            // Splits the stored link into the connection URI and the JSON payload; the middle part
            // is not used.
            ActionLink.SplitLink(link, out Uri uri, out string _, out byte[] data);

            this.Connection = ConnectionManager.ConnectionForUri(uri, out string _);
            if (this.Connection == null)
            {
                throw new Exception(tr._("Eine der in diesem Export definierten Dokumentenablagen konnte nicht gefunden werden."));
            }

            var dmsActionLink = Newtonsoft.Json.JsonConvert.DeserializeObject<DMSActionLink>(Encoding.UTF8.GetString(data));
            // A null payload object also fails this comparison and throws.
            if (string.Compare(dmsActionLink?.Action, "save_to_folder") != 0)
            {
                throw new Exception(tr._("Für dieses Exportmodul wurde kein DMS-spezifischer Aktionslink verwendet."));
            }

            this.ItemId = dmsActionLink.Data;
            // Flags are read by position, matching GenerateLinkData; the fourth character is
            // ignored.
            this.ShowDestinationDialog = IsSet(dmsActionLink.Param, 0);
            this.DoVersion = IsSet(dmsActionLink.Param, 1);
            this.DoArchive = IsSet(dmsActionLink.Param, 2);
        }

        /// <summary>
        /// True only when param has a '1' at index; null, empty or short strings give false, so for
        /// "10" index 2 reads as false.
        /// </summary>
        private bool IsSet(string param, int index)
        {
            return !string.IsNullOrEmpty(param)
                && param.Length > index
                && param[index] == '1';
        }

        private void PerformSelectFolderCommand()
        {
            FileDialog dialog = new FileDialog("Zielordner auswählen");
            using (var model = new OpenFileDialogModel(dialog.Window, this.Connection, true, false) { MultiSelection = false })
            {
                if (FileDialog.Show(new WpfParentWindow(this.HelperService?.Invoke()?.CurrentWindow), dialog, model) == true)
                {
                    try
                    {
                        // Only a single selected item is accepted; the fields are reloaded through
                        // that item's own connection.
                        BaseItem[] list = model.SelItems?.ToArray();
                        if (list != null && list.Length == 1)
                        {
                            this.ItemId = list[0].Id;
                            this.InitFields(list[0].Connection);
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors while applying the selection are logged, not shown.
                        Logging.WriteException(e);
                    }
                }
            }
        }

        private bool CanPerformSelectFolderCommand()
        {
            return this.Connection != null && this.Connection.Connected == true;
        }

        private void PerformConnectCommand()
        {
            // Connects only when needed, then reloads; any failure is swallowed and the state
            // stays as last set.
            try
            {
                if (!this.Connection.Connected)
                {
                    this.Connection.Connect(false, true, false);
                }

                this.InitFields(this.Connection);
            }
            catch
            {
                // Ignore...
            }
        }

        private bool CanPerformConnectCommand()
        {
            return this.InitializationState == InitializationState.NotConnected
                    && this.Connection != null;
        }

        /// <summary>
        /// Builds the stored model from these settings: the three application switches become
        /// combined flags, for example Word and Excel give Word | Excel, and FieldData is copied
        /// key by key.
        /// </summary>
        internal OfficeActionLinkModel GetActionLinkModel()
        {
            var newModel = new OfficeActionLinkModel();
            newModel.Name = this.Name;
            newModel.PlugInName = "MelveVo";
            newModel.FileName = this.FileName;
            newModel.FieldData.Clear();

            newModel.Application = OfficeApplication.Undefined;
            if (this.ApplyToWord)
            {
                newModel.Application |= OfficeApplication.Word;
            }
            if (this.ApplyToExcel)
            {
                newModel.Application |= OfficeApplication.Excel;
            }
            if (this.ApplyToPowerPoint)
            {
                newModel.Application |= OfficeApplication.PowerPoint;
            }

            newModel.CreateCheckout = this.CreateCheckout;

            foreach (var item in this.FieldData)
            {
                newModel.FieldData[item.Key] = item.Value;
            }

            return newModel;
        }

        /// <summary>
        /// The name is checked first, so an empty name is reported even when the file name is empty
        /// too.
        /// </summary>
        public void Check()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new Exception(tr._("Bitte geben Sie einen neue Link-Bezeichnung an."));
            }

            if (string.IsNullOrEmpty(this.FileName))
            {
                throw new Exception(tr._("Bitte geben Sie einen neuen Dateinamen an."));
            }
        }
    }
}
