/*
 * Builds the property-sheet model for one file: its data record, metadata fields, credential
 * rules, linked latest version and attached sub-files. Changes are written back through the
 * connection. Reload loads the credential rules and then the field list, and after that
 * resynchronises the attached files. LoadFieldData merges two sets of fields: those the parent
 * folder defines, and any values the file carries for fields the folder lacks. Each field
 * definition is fetched asynchronously and handled in completion order. Saving writes the file
 * record only when the lock and the Modify credential allow it, and writes only non-inherited
 * credential rules, and only when they were changed.
 */
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using static MelnoTec.Common.tr;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    /// <summary>
    /// Class that contains additional information about a file and its properties that cannot be found in the standard file properties.
    /// </summary>
    internal class FilePropertiesObjectModel : PropertiesObjectModelBase, IFileSystemPropertyObjectModel, ICredentialPropertiesObjectModel
    {
        /// <summary>
        /// Rules set directly on the file. Null means no rules were loaded, which also makes
        /// CredRules null and CanChangeCredentials false.
        /// </summary>
        private List<CredRule> credRules;
        /// <summary>
        /// Kept apart from the direct rules so the CredRules setter can replace the direct ones
        /// without touching these.
        /// </summary>
        private List<CredRule> inheritedCredRules;
        /// <summary>
        /// Set by the CredRules setter; SaveChanges only sends rules to the connection when this is
        /// true.
        /// </summary>
        private bool credRulesChanged;
        /// <summary>
        /// Filled by LoadFieldData; while null, FieldData falls back to the base implementation.
        /// </summary>
        private MetadataWrapper[] fieldData;
        /// <summary>
        /// Raw flag; the CanChangeCredentials getter also requires credRules to be loaded.
        /// </summary>
        private bool canChangeCredentials;

        /// <summary>Creates an instance of <see cref="FilePropertiesObjectModel"/> from the given system item.</summary>
        public FilePropertiesObjectModel(FileItem item) : base(item) { }

        /// <summary>Creates an instance of <see cref="FilePropertiesObjectModel"/></summary>
        public FilePropertiesObjectModel(string id, SystemConnection connection) : base(id, connection) { }

        /// <summary>
        /// Refetches the system item by Id and takes its data record, keeping the previous FileInfo
        /// when the item is not a FileItem. Throws when Id is blank or there is no connection.
        /// </summary>
        public void UpdateFileItem()
        {
            if (string.IsNullOrWhiteSpace(Id) || Connection == null)
            {
                throw new InvalidOperationException();
            }
            SystemItem = Connection.GetItem(Id);
            FileInfo = (SystemItem as FileItem)?.DataInfo ?? FileInfo;
        }
        #region ObjectModel implementation

        /// <summary>
        /// Credential rules load first because LoadFieldData reads CanSaveChanges, and that
        /// property depends on the Credentials set by LoadCredentialRules.
        /// </summary>
        internal override void LoadAdditionalData()
        {
            LoadCredentialRules();
            LoadFieldData();
        }
        public override void Reload()
        {
            LoadAdditionalData();
            // Passing true rebuilds the attached-file list from FileInfo.GroupData before each
            // attached model is refreshed.
            UpdateAttachedFileData(true);
        }


        /// <summary>
        /// The file record is written and the item refreshed only when CanSaveChanges is true.
        /// Credential rules are sent without inherited entries.
        /// </summary>
        public override void SaveChanges(IProgressParentWindow pgWin)
        {
            if (CanSaveChanges)
            {
                Connection.ModifyFile(FileInfo);
                Connection.UpdateItems(new string[1] { FileInfo.Id });
            }

            if (CanChangeCredentials && credRulesChanged)
            {
                Connection.SaveCredRules(Id, CredRules.Where(a => !a.Inherited).ToArray());
            }
        }

        internal override bool CanSave
        {
            get
            {
                // Saving needs all three: a lock on the file, the MayDelocked flag on that lock,
                // and Modify among the loaded credentials.
                return FileInfo?.Lock != null && FileInfo.Lock.Flags.HasFlag(FileLockFlags.MayDelocked) && Credentials.Contains(Credential.Modify);
            }
        }

        public override string Name => FileInfo?.Name ?? Id;

        public override string Type => _("File");

        public override string Path => FileInfo?.Path ?? base.Path;

        /// <summary>
        /// True when access is not denied and either the file carries field values, or the file is
        /// not archived and its parent folder defines fields. A null FileInfo gives false.
        /// </summary>
        public override bool HasMetadata => FileInfo?.AccessDenied == false && (
            FileInfo?.FieldData?.Any() == true ||
            FileInfo?.Archived.HasValue != true && (ParentFolder?.FolderInfo?.Fields?.Any() ?? false));

        public override MetadataWrapper[] FieldData => fieldData ?? base.FieldData;

        private void LoadFieldData()
        {
            // Leaving fieldData null makes FieldData fall back to the base value.
            if(FileInfo?.FieldData == null && !HasMetadata)
            {
                fieldData = null;
                return;
            }

            // True for archived files or when changes cannot be saved. It is used as the editable
            // flag for every wrapper; on folder fields a Filing flag also makes a field editable.
            var showOptionalFieldsAsEditable = FileInfo.Archived != null || !CanSaveChanges;

            // Used as a set of field ids already placed, so the second pass skips fields the
            // folder already supplied.
            var uniqueFieldIds = new Dictionary<string, object>();

            var res = new List<MetadataWrapper>();

            // Folder-defined fields are only merged for files that are not archived.
            if(FileInfo.Archived == null && ParentFolder != null && ParentFolder.FolderInfo != null)
            {
                var folderFields = ParentFolder.FolderInfo.Fields;
                // All definition lookups start at once and are collected below as each one
                // finishes.
                var allFields = folderFields.Select(a => Connection.GetFieldAsync(a.FieldId, false)).ToList();
                // Task.WhenAny completes with the first finished task even when that task faulted.
                // A failed lookup is therefore removed here and then skipped by the status check
                // with a warning. The wrappers end up in completion order, not folder order.
                while(allFields.Any())
                {
                    var finishedTask = Task.WhenAny(allFields);
                    Task<MetaField> task = null;
                    try
                    {
                        finishedTask.Wait();
                        task = finishedTask.Result;
                    }
                    catch(AggregateException ex)
                    {
                        if(ex.InnerExceptions?.Any() == true)
                        {
                            foreach(var inner in ex.InnerExceptions)
                            {
                                Logging.WriteException(inner);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Logging.WriteException(ex);
                    }

                    if(task != null)
                    {
                        allFields.Remove(task);
                    }
                    if(task?.Status != TaskStatus.RanToCompletion || task.Result == null)
                    {
                        Logging.WriteWarn(_("Retrieved <null> from service"));
                        continue;
                    }

                    // Maps the returned definition back to its folder entry by id so the folder's
                    // flags can be read.
                    var folderField = folderFields.Where(a => a.FieldId == task.Result.Id).First();
                    // The file's stored value for this field, if any; when there is none the
                    // wrapper is created with null data.
                    var fd = FileInfo.FieldData?.Where(a => a.FieldId == folderField.FieldId).FirstOrDefault();

                    var editable = showOptionalFieldsAsEditable || folderField.Flags.HasFlag(FolderFieldFlags.Filing);
                    var wrapper = MetadataWrapper.Create(FileInfo.Id, task.Result, fd?.Data, editable);
                    wrapper.IsOptional = folderField.Flags.HasFlag(FolderFieldFlags.Optional);
                    wrapper.IsDeleted = false;
                    // Continue is set to the inverse of the folder's Continue flag.
                    wrapper.Continue = !folderField.Flags.HasFlag(FolderFieldFlags.Continue);

                    // A folder listing the same field twice records the id once, though both
                    // wrappers are still added to res.
                    if(!uniqueFieldIds.ContainsKey(wrapper.Field.Id))
                    {
                        uniqueFieldIds.Add(wrapper.Field.Id, null);
                    }
                    res.Add(wrapper);
                }
            }

            // Second pass: values stored on the file for fields the folder did not supply. For
            // archived files the first pass is skipped, so this covers every stored value.
            if(FileInfo.FieldData != null)
            {
                var tasks = new List<Task<MetaField>>();
                foreach(var fd in FileInfo.FieldData)
                {
                    if(!uniqueFieldIds.ContainsKey(fd.FieldId))
                    {
                        tasks.Add(Connection.GetFieldAsync(fd.FieldId, false));
                    }
                }

                while(tasks.Any())
                {
                    var finishedTask = Task.WhenAny(tasks);
                    Task<MetaField> task = null;

                    try
                    {
                        finishedTask.Wait(1000);
                        task = finishedTask.Result;
                    }
                    catch(AggregateException ex)
                    {
                        if(ex.InnerExceptions?.Any() == true)
                        {
                            foreach(var inner in ex.InnerExceptions)
                            {
                                Logging.WriteException(inner);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Logging.WriteException(ex);
                    }

                    if(task != null)
                    {
                        tasks.Remove(task);
                    }
                    if(task?.Status != TaskStatus.RanToCompletion || task.Result == null)
                    {
                        Logging.WriteWarn(_("Retrieved <null> from service"));
                        continue;
                    }

                    var fd = FileInfo.FieldData.Where(a => a.FieldId == task.Result.Id).FirstOrDefault();
                    var wrapper = MetadataWrapper.Create(FileInfo.Id, task.Result, fd?.Data, showOptionalFieldsAsEditable);
                    // Such values exist on the file but lack a folder definition, so they are
                    // flagged optional and deleted.
                    wrapper.IsOptional = true;
                    wrapper.IsDeleted = true;

                    uniqueFieldIds.Add(fd.FieldId, null);
                    res.Add(wrapper);
                }
            }
            // Replaces any earlier result wholesale.
            this.fieldData = res.ToArray();
        }

        #endregion

        #region IFileSystemPropertyObjectModel implementation

        /// <summary>A <see cref="FileDataInfo"/> object containing all additional information about the current file.</summary>
        public FileDataInfo FileInfo
        {
            get { return GetValue<FileDataInfo>(); }
            set { SetValue(value); }
        }


        /// <summary>
        /// Queries the file record by Id; FileInfo becomes null when the connection returns none.
        /// Throws under the same conditions as UpdateFileItem.
        /// </summary>
        public void UpdateFileInfo()
        {
            if (string.IsNullOrWhiteSpace(Id) || Connection == null)
            {
                throw new InvalidOperationException();
            }
            FileInfo = Connection.GetFiles(Id).FirstOrDefault();
        }

        public VersionPropertiesObjectModel LinkedVersionModel
        {
            get { return GetValue<VersionPropertiesObjectModel>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// With no FileInfo, only an existing linked model is refreshed. With a MaxVersion, a model
        /// is created if needed and refreshed. Otherwise the link is dropped.
        /// </summary>
        public void UpdateLinkedVersion()
        {
            if (FileInfo == null)
            {
                LinkedVersionModel?.UpdateVersionInfo(false);
                return;
            }

            if (!string.IsNullOrWhiteSpace(FileInfo.MaxVersion))
            {
                // The linked version is addressed as file id, IdSeparator and maxVersion, for example
                // "42 3". An existing model is reused even if MaxVersion has changed since it was created.
                LinkedVersionModel ??= new VersionPropertiesObjectModel(FileInfo.Id + VersionGroupItem.IdSeparator + FileInfo.MaxVersion, Connection);
                LinkedVersionModel.UpdateVersionInfo(false);
                return;
            }
            LinkedVersionModel = null;
        }

        /// <summary>The file's name.</summary>
        public string FileName
        {
            get { return FileInfo?.Name; }
            // Writes into the current record only; throws when no FileInfo is loaded.
            set
            {
                if (FileInfo != null)
                {
                    FileInfo.Name = value;
                }
                else throw new InvalidOperationException();
            }
        }

        /// <summary>True if the changes made to the file's content and metadata can be saved.</summary>
        public bool CanSaveChanges => CanSave;

        /// <summary>True if the changes made to the file's format, icon, extension and name can be saved.</summary>
        public bool CanSaveInfo => CanSave;

        /// <summary>The file's icon.</summary>
        public ImageSource FileIcon => FileInfo == null ? null : MainActions.IconWrapper.getSystemIconForExtension(System.IO.Path.GetExtension(FileInfo.Name));

        /// <summary>The file's format description.</summary>
        public string FileType => FileInfo == null ? string.Empty : FileTypeNames.GetExtensionTypeName(FileInfo.Name);
        #endregion

        #region IFilePropertyObjectModel implementation
        /// <summary>
        /// Consulted by HasMetadata, LoadFieldData and LoadCredentialRules; it must be set before
        /// loading for folder fields and CanChangeCredentials to take effect.
        /// </summary>
        public IFolderPropertyObjectModel ParentFolder
        {
            get { return GetValue<IFolderPropertyObjectModel>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// File and Version expose this model and its linked version through the shared
        /// file/version interface.
        /// </summary>
        public FilePropertiesObjectModel File => this;
        public VersionPropertiesObjectModel Version => LinkedVersionModel;
        #endregion

        #region ICredentialPropertiesObjectModel

        /// <summary>
        /// Both lists are cleared first, so a null result from the connection leaves CredRules
        /// null.
        /// </summary>
        private void LoadCredentialRules()
        {
            credRules = null;
            inheritedCredRules = null;

            // The two extra outputs of GetCredRules are discarded.
            var allCredRules = Connection.GetCredRules(Id, out var _, out var _);
            if (allCredRules != null)
            {
                credRules = new List<CredRule>(allCredRules.Where(a => !a.Inherited));
                inheritedCredRules = new List<CredRule>(allCredRules.Where(a => a.Inherited));
            }

            LoadCredentials(Connection.GetCredentials(Id));

            // The right to edit rules comes from the parent folder's ChangeAccessRights
            // credential, not the file's own. Without a parent it is false.
            CanChangeCredentials = (ParentFolder?.PropertiesObjectModel?.SystemItem as ICredentialItem)?.Credentials?.Contains(Credential.ChangeAccessRights) == true;
        }

        /// <summary>A array containing all <see cref="CredRule"/>s concerning this file.</summary>
        public CredRule[] CredRules
        {
            get
            {
                if (credRules == null)
                {
                    return null;
                }
                // Direct rules come first; Union drops entries equal to an earlier one. For
                // example, 2 direct and 3 inherited rules give up to 5 entries.
                return credRules.Union(inheritedCredRules).ToArray();
            }

            // Ignored until rules are loaded. Inherited entries in value are dropped, so callers
            // can pass back the array the getter returned.
            set
            {
                if (credRules == null)
                {
                    return;
                }
                credRules.Clear();
                credRules.AddRange(value.Where(a => !a.Inherited));
                credRulesChanged = true;
            }
        }

        internal Credential[] Credentials { get; private set; }
        private void LoadCredentials(Credential[] credentials) => Credentials = credentials;

        public bool CanChangeCredentials
        {
            get { return canChangeCredentials && credRules != null; }
            set { canChangeCredentials = value; }
        }

        #endregion

        #region Inheritance
        /// <summary>
        /// Files have no inheritance switch: reads always give false and writes are ignored.
        /// </summary>
        public bool StopInheritance { get => false; set { } }
        #endregion

        #region Hide inaccessible sub-objects
        /// <summary>
        /// Not applicable to files: reads always give null and writes are ignored.
        /// </summary>
        public bool? HideInaccessible { get => null; set { } }
        #endregion


        /// <summary>
        /// One model per sub-file listed in FileInfo.GroupData.
        /// </summary>
        public List<FilePropertiesObjectModel> AttachedFiles { get; internal set; }

        /// <summary>
        /// With syncToGroupData, the list is reconciled against GroupData: missing sub-files are
        /// added, stale ones removed, and existing models kept. Every remaining model is then
        /// refreshed.
        /// </summary>
        public void UpdateAttachedFileData(bool syncToGroupData)
        {
            if (syncToGroupData)
            {
                if (FileInfo?.GroupData?.Any() != true)
                {
                    AttachedFiles = null;
                    return;
                }

                if (AttachedFiles == null)
                {
                    AttachedFiles = new List<FilePropertiesObjectModel>();
                }

                foreach (var data in FileInfo.GroupData)
                {
                    if (!AttachedFiles.Any(a => a.Id.Equals(data.SubfileId)))
                    {
                        AttachedFiles.Add(new FilePropertiesObjectModel(data.SubfileId, Connection));
                    }
                }

                // Iterates over a copy so entries can be removed from the list during the loop.
                foreach (var fileModel in AttachedFiles.ToArray())
                {
                    if (!FileInfo.GroupData.Any(a => a.SubfileId.Equals(fileModel.Id)))
                    {
                        AttachedFiles.Remove(fileModel);
                    }
                }
            }

            if (AttachedFiles?.Any() != true)
            {
                return;
            }

            // Models created above have no SystemItem yet, so they load the full item; existing
            // ones refresh only their record. Both then refresh their linked version.
            foreach (var fileModel in AttachedFiles)
            {
                // update versions of an attached mask / sheet
                if (fileModel.SystemItem == null)
                {
                    fileModel.UpdateFileItem();
                }
                else
                {
                    fileModel.UpdateFileInfo();
                }
                fileModel.UpdateLinkedVersion();
            }
        }
    }
}
