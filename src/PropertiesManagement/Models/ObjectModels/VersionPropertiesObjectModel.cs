/*
 * Presents one file's versions as a properties model: it keeps an ordered list of version
 * wrappers, one selected version, attached-file models per version and metadata fields, and
 * forwards file-level properties and saving to a referenced file model. Version data enters
 * through AddOrReplaceVersionInfo, called from the item constructor or from UpdateVersionInfo,
 * which keeps the list ordered with the working version (version zero) last and refreshes
 * attachments. LoadAdditionalData then fetches field definitions for all versions and builds the
 * goto path, so versions, Connection and ReferencedFileModel should be in place first.
 * SelectNextVersion and SelectPreviousVersion move the selection and re-filter the metadata it
 * exposes. VersionWrapper pairs a version info with its parsed version and orders wrappers by that
 * version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Atapi;
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.GUI.Converters;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.PropertiesManagement.Models.ObjectModels;

internal class VersionPropertiesObjectModel : PropertiesObjectModelBase, IFileSystemPropertyObjectModel
{
	#region Fields
	
	/// <summary>
	/// The wrappers of _fieldData whose field ids occur in the selected version, each carrying that
	/// version's data; FieldData returns this array.
	/// </summary>
	private MetadataWrapper[] _targetFieldData;
	/// <summary>
	/// One wrapper per distinct field id across all versions, filled by LoadVersionFields; the
	/// first version in list order that has a field supplies its wrapper.
	/// </summary>
	private MetadataWrapper[] _fieldData;

	/// <summary>
	/// Ascending by version with the working version moved to the end; null until the first
	/// AddOrReplaceVersionInfo call.
	/// </summary>
	private List<VersionWrapper> _versions;
	/// <summary>
	/// Keyed by VersionWrapper.VersionId; a null value means that version currently has no attached
	/// files.
	/// </summary>
	private Dictionary<string, FilePropertiesObjectModel[]> _attachedFiles;

	private FilePropertiesObjectModel _referencedFileModel;
	private VersionWrapper _selectedVersion;
	
	private GotoPath _gotoPath;

	#endregion
	
	#region Ctor

	/// <summary>
	/// The item's own version info becomes the first entry and therefore the selected version.
	/// </summary>
	public VersionPropertiesObjectModel(VersionItem item)
		: base(item)
	{
		this.AddOrReplaceVersionInfo(item.DataInfo);
	}

	/// <summary>
	/// No versions exist after this constructor until UpdateVersionInfo or AddOrReplaceVersionInfo
	/// is called.
	/// </summary>
	public VersionPropertiesObjectModel(string id, SystemConnection connection = null)
		: base(id, connection)
	{
	}

	#endregion

	#region Load & Save

	public override void Reload()
	{
		this.LoadAdditionalData();
	}

	public override void SaveChanges(IProgressParentWindow pgWin)
	{
		this.ReferencedFileModel?.SaveChanges(pgWin);
	}

	/// <summary>
	/// Saving goes entirely through the referenced file model, so with none assigned nothing can be
	/// saved.
	/// </summary>
	internal override bool CanSave => this.ReferencedFileModel?.CanSave ?? false;

	#endregion
	#region PropertiesObjectModelBase

	internal override void LoadAdditionalData()
	{
		this.LoadVersionFields();
		this.LoadGotoPath();
	}

	public override string Name
	{
		get
		{
			if (this.SelectedVersion == null)
			{
				return this.Id;
			}
			// Once a version is selected, ReferencedFileModel must be set, because its file name
			// follows the formatted version text.
			return $"{this.SelectedVersion.Version.ToString(channel: 1, what: this.Connection.Configuration.DisplayedVersionFields)} - {this.ReferencedFileModel.FileInfo.Name}";
		}
	}

	public override string Type => tr._("Jelly-DMS-Version");

	/// <inheritdoc />
	/// <remarks>
	/// <para>
	/// This always displays the path of <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.ReferencedFileModel" />.
	/// To access the version specific path, use <c>SelectedVersionInfo.Path</c>.
	/// </para>
	/// </remarks>
	public override string Path => this.ReferencedFileModel?.Path ?? base.Path;

	/// <inheritdoc />
	public override bool HasMetadata => this._versions?.Any((VersionWrapper a) => a.Info.FieldData != null) ?? false;

	/// <inheritdoc />
	public override MetadataWrapper[] FieldData => this._targetFieldData;

	#endregion
	#region IFileSystemPropertiesObjectModel & IItemPropertiesObjectModel

	public string MainId
	{
		get
		{
			if (string.IsNullOrWhiteSpace(this.Id))
			{
				return string.Empty;
			}
			// Id is the file id, IdSeparator and the version (see VersionItem); the file id is the
			// part before the separator.
			return this.Id.Substring(0, this.Id.IndexOf(VersionGroupItem.IdSeparator, StringComparison.Ordinal));
		}
	}

	/// <summary>
	/// A zero version marks the working version in this model.
	/// </summary>
	public bool HasWorkingVersion => this._versions?.Any((VersionWrapper a) => a.Version.IsZero) ?? false;

	public bool IsWorkingVersionSelected
	{
		get
		{
			// With no versions or no selection the working version counts as not selected.
			if (this._versions?.Any() != true || this.SelectedVersion == null)
			{
				return false;
			}
			return this.SelectedVersion.Version.IsZero;
		}
	}

	public FilePropertiesObjectModel ReferencedFileModel
	{
		get => this._referencedFileModel;
		set => this._referencedFileModel = value;
	}

	public VersionWrapper SelectedVersion
	{
		get => this._selectedVersion;
		private set => this._selectedVersion = value;
	}

	public string SelectedVersionId => this.SelectedVersion?.VersionId ?? string.Empty;

	public VersionInfo SelectedVersionInfo => this.SelectedVersion?.Info;

	public ReadOnlyCollection<VersionWrapper> AvailableVersions => this._versions.AsReadOnly();

	/// <summary>
	/// Fetches the <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.ReferencedFileModel" />'s highest known version and loads the corresponding version info.
	/// </summary>
	public void SyncToFileVersion()
	{
		// Without a referenced file, file info or known maximum version the selection is left as
		// it is.
		CKVersion fileItemHighest = this.ReferencedFileModel?.FileInfo?.GetMaxVersion();
		if (fileItemHighest == null)
		{
			return;
		}
		// A file that is not on its last version maps to the working version instead of its
		// highest version; if no wrapper matches, the selection stays unchanged and the metadata
		// is not refreshed.
		if (!this.ReferencedFileModel.FileInfo.OnLastVersion)
		{
			fileItemHighest = CKVersion.Zero;
		}
		VersionWrapper wrapper = this._versions?.Where((VersionWrapper a) => a.Version == fileItemHighest).FirstOrDefault();
		if (wrapper != null)
		{
			this.SelectedVersion = wrapper;
		}
	}

	/// <summary>
	/// Replaces this instance's info on the given version.
	/// Initializes <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersion" /> with the Working Version instance if not already initialized.
	/// </summary>
	/// <param name="version">The version info object to add.</param>
	/// <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersion" />
	internal void AddOrReplaceVersionInfo(VersionInfo version)
	{
		if (this._versions == null)
		{
			this._versions = new List<VersionWrapper>();
		}
		// Add or Replace given version info
		var newVersion = new VersionWrapper(version);
		// Existing entries are matched by version value, not by object or id.
		var old = this._versions.Where((VersionWrapper a) => a.Version == newVersion.Version).FirstOrDefault();
		if (old != null)
		{
			// Replacing in place keeps the list order that next and previous navigation rely on;
			// the cached attachments under the old VersionId are dropped so the refresh below
			// rebuilds them from the new group data.
			int idx = this._versions.IndexOf(old);
			this._versions.Remove(old);
			this._versions.Insert(idx, newVersion);
			_attachedFiles?.Remove(old.VersionId);
		}
		else
		{
			this._versions.Add(newVersion);
			// Sort orders by VersionWrapper.CompareTo; wherever the zero version lands, the next
			// step moves it to the end, so adding 3 to [1, 2, 0] gives [1, 2, 3, 0].
			this._versions.Sort();
			// Keep the Working Version as the last entry
			var zeroVersion = this._versions.Where((VersionWrapper a) => a.Version.IsZero).FirstOrDefault();
			if (zeroVersion != null)
			{
				this._versions.Remove(zeroVersion);
				this._versions.Add(zeroVersion);
			}
		}
		// Initialize SelectedVersion property when not set or when the item has replaced the selected one
		if (this.SelectedVersion == null || ReferenceEquals(this.SelectedVersion, old))
		{
			this.SelectedVersion = newVersion;
		}
		// Refresh attached files
		this.UpdateAttachedFileData(newVersion, true);
	}

	public void SelectNextVersion()
	{
		if (this.CanSelectNextVersion)
		{
			// The guard keeps index + 1 inside the list, so this moves toward the working version
			// at the end.
			this.SelectedVersion = this._versions[this._versions.IndexOf(this.SelectedVersion) + 1];
			// FieldData only follows the new selection after this refresh, which reads the
			// _fieldData built by LoadVersionFields.
			this.RefreshTargetMetadataFields();
		}
	}

	public bool CanSelectNextVersion
	{
		get
		{
			if (this.SelectedVersion != null && this._versions != null)
			{
				// The last entry, the working version when one exists, has no successor.
				return this._versions.IndexOf(this.SelectedVersion) < this._versions.Count - 1;
			}
			return false;
		}
	}

	public void SelectPreviousVersion()
	{
		if (this.CanSelectPreviousVersion)
		{
			this.SelectedVersion = this._versions[this._versions.IndexOf(this.SelectedVersion) - 1];
			this.RefreshTargetMetadataFields();
		}
	}

	public bool CanSelectPreviousVersion
	{
		get
		{
			if (this.SelectedVersion != null && this._versions != null)
			{
				// The first entry, the lowest version, has no predecessor.
				return this._versions.IndexOf(this.SelectedVersion) > 0;
			}
			return false;
		}
	}

	/// <summary>
	/// Fetches this version's version info and stores it in <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersion" />.
	/// If <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.ReferencedFileModel" /> is also initialized, <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersion" /> will be synced to the highest version of the referenced file.
	/// </summary>
	/// <param name="syncToFile">Not evaluated.</param>
	/// <exception cref="T:System.InvalidOperationException">Also thrown when <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.MainId" /> is null or whitespace or <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.Connection" /> is null</exception>
	public void UpdateVersionInfo(bool syncToFile = false)
	{
		if (string.IsNullOrWhiteSpace(this.MainId) || this.Connection == null)
		{
			throw new InvalidOperationException();
		}
		// All versions of the file are fetched, and each one goes through AddOrReplaceVersionInfo,
		// so repeated calls replace entries instead of duplicating them.
		var fetchVersions = this.Connection.GetVersions(new string[1] { this.MainId }, true);
		foreach (VersionInfo info in fetchVersions)
		{
			this.AddOrReplaceVersionInfo(info);
		}
		// The selection then follows the referenced file's version; without a referenced file this
		// step does nothing.
		this.SyncToFileVersion();
	}
	
	public GotoPath GotoPath
	{
		get => this._gotoPath;
		private set => this._gotoPath = value;
	}

	/// <summary>
	/// Generates the goto path depending on the file info and selected version of this object.<br />
	/// <br />
	/// - StructurePath will be split by '\' delimiter
	/// - ContentPath will be set to "<see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersionInfo" />.Id/<see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.SelectedVersionInfo" />.Version"
	/// - TryKeepTree will be set to true
	/// </summary>
	/// <seealso cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.GotoPath" />
	private void LoadGotoPath()
	{
		// When any input is missing, the previous GotoPath, possibly null, is kept.
		if (this.ReferencedFileModel?.FileInfo == null || this.Connection == null || this.SelectedVersion == null)
		{
			return;
		}
		GotoPath path = new GotoPath();
		// Assigns Server and tests it in one step; Connection was already checked non-null above,
		// so StructurePath is always set here.
		if ((path.Server = this.Connection) != null)
		{
			// Empty segments are dropped, so a GuidPath of "\a\b\" yields ["a", "b"].
			path.StructurePath = this.ReferencedFileModel.FileInfo.GuidPath.Split(new char[1] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
		}
		path.ContentPath = new string[2]
		{
			this.SelectedVersionInfo.Id,
			this.SelectedVersionInfo.Version
		};
		path.TryKeepTree = true;
		this.GotoPath = path;
	}

	#endregion
	#region Fields Handling

	/// <summary>
	/// Fetches and organizes all fields of <see cref="P:TorroNix.PropertiesManagement.Models.ObjectModels.VersionPropertiesObjectModel.AvailableVersions" />.
	/// </summary>
	private void LoadVersionFields()
	{
		// With no versions or no connection there are no field definitions to fetch.
		if (this._versions?.Any() != true || this.Connection == null)
		{
			this._fieldData = Array.Empty<MetadataWrapper>();
			return;
		}
		List<MetadataWrapper> modifiedFields = new List<MetadataWrapper>();
		foreach (VersionWrapper version in this._versions)
		{
			// Only versions that carry at least one field data entry are processed.
			if (!(version.Info?.FieldData?.Any() != true))
			{
				// Field ids already collected from earlier versions are skipped, so each
				// definition is fetched once; ToList starts all remaining fetches at once.
				List<Task<MetaField>> getFields = version.Info.FieldData.Where((FieldData a) => !modifiedFields.Any(delegate (MetadataWrapper c)
				{
					return c.Id == a.FieldId;
				})).Select((FieldData a) => this.Connection.GetFieldAsync(a.FieldId, false)).ToList();
				// Fetches are handled in the order they finish; WhenAny yields the first finished
				// task, and removing it shrinks the list until the loop ends.
				while (getFields.Any())
				{
					Task<Task<MetaField>> task = Task.WhenAny(getFields);
					Task<MetaField> field = null;
					try
					{
						// Wait blocks the calling thread until one fetch completes.
						task.Wait();
						field = task.Result;
					}
					catch (AggregateException ex)
					{
						if (ex.InnerExceptions?.Any() == true)
						{
							foreach (Exception exception in ex.InnerExceptions)
							{
								Logging.WriteException(exception);
							}
						}
					}
					catch (Exception ex2)
					{
						Logging.WriteException(ex2);
					}
					if (field != null)
					{
						getFields.Remove(field);
					}
					// Failed or cancelled fetches and fetches without a result are logged and
					// skipped, so their fields are missing from _fieldData.
					if (field?.Status != TaskStatus.RanToCompletion || field.Result == null)
					{
						if (field?.Exception != null)
						{
							Logging.WriteException(field.Exception);
						}
						Logging.WriteWarn(tr._("Unable to find definition for metadata type"));
						continue;
					}
					MetaField metaField = field.Result;
					// The data for the fetched field is taken from the version currently being
					// processed.
					FieldData fieldData = version.Info.FieldData.Where((FieldData a) => a.FieldId == metaField.Id).FirstOrDefault();
					if (fieldData == null)
					{
						Logging.WriteWarn(tr._("Unable to find definition for metadata type"));
						continue;
					}
					// The wrapper records this version's VersionId as the key for its data.
					MetadataWrapper wrapper = MetadataWrapper.Create(version.VersionId, metaField, fieldData.Data, true);
					wrapper.IsOptional = false;
					wrapper.IsDeleted = false;
					modifiedFields.Add(wrapper);
				}
			}
		}
		this._fieldData = modifiedFields.ToArray();
		// After all versions are collected, the exposed set is narrowed to the selected version.
		this.RefreshTargetMetadataFields();
	}

	private void RefreshTargetMetadataFields()
	{
		// A selection without field data exposes an empty array.
		if (this.SelectedVersion?.Info?.FieldData?.Any() != true)
		{
			this._targetFieldData = Array.Empty<MetadataWrapper>();
			return;
		}
		// The query is deferred and runs again for ToArray below; both passes yield the same
		// wrapper objects, so the changes made in the loop carry over.
		var fields = from a in this._fieldData
			where this.SelectedVersion.Info.FieldData.Any((FieldData c) => c.FieldId.Equals(a.Id))
			select a;
		foreach (MetadataWrapper field in fields)
		{
			// First cannot fail, because the query above only yields fields present in the
			// selected version.
			FieldData data = this.SelectedVersion.Info.FieldData.Where((FieldData a) => a.FieldId.Equals(field.Id)).First();
			// A wrapper that already holds exactly the selected version's data is left alone;
			// otherwise its data is replaced in place, so the shared wrappers in _fieldData always
			// show the last selected version.
			if (field.Files?.Length == 1 && this.SelectedVersion.VersionId.Equals(field.Files[0]))
			{
				continue;
			}
			field.ClearFileData();
			field.AddFileData(this.SelectedVersion.VersionId, data.Data);
		}
		this._targetFieldData = fields.ToArray();
	}

	#endregion
	#region Attachment Handling

	/// <summary>
	/// Applies the per-version refresh to every known version.
	/// </summary>
	public void UpdateAttachedFileData(bool syncToGroupData)
	{
		if (this._versions?.Any() != true)
		{
			return;
		}
		foreach (VersionWrapper version in this._versions)
		{
			this.UpdateAttachedFileData(version, syncToGroupData);
		}
	}

	private void UpdateAttachedFileData(VersionWrapper version, bool syncToGroupData)
	{
		if (this._attachedFiles == null)
		{
			this._attachedFiles = new Dictionary<string, FilePropertiesObjectModel[]>();
		}
		// Inserting a null placeholder makes sure the key exists, so the AttachedFiles getter does
		// not trigger a full resync again for this version.
		if (!this._attachedFiles.ContainsKey(version.VersionId))
		{
			this._attachedFiles.Add(version.VersionId, null);
		}
		// Syncing reconciles the cached models with GroupData: unknown subfile ids get new models,
		// models whose ids are gone are removed, and the rest are kept, so cached [A, B] with
		// group data [B, C] becomes [B, C].
		if (syncToGroupData)
		{
			if (version.Info?.GroupData?.Any() != true)
			{
				this._attachedFiles[version.VersionId] = null;
				return;
			}
			List<FilePropertiesObjectModel> init = this._attachedFiles[version.VersionId]?.ToList() ?? new List<FilePropertiesObjectModel>();
			GroupData[] groupData = version.Info.GroupData;
			foreach (GroupData group in groupData)
			{
				if (!init.Any((FilePropertiesObjectModel a) => a.Id.Equals(group.SubfileId)))
				{
					init.Add(new FilePropertiesObjectModel(group.SubfileId, this.Connection));
				}
			}
			// The loop runs over a copy because init is modified inside it.
			FilePropertiesObjectModel[] current = init.ToArray();
			FilePropertiesObjectModel[] array = current;
			foreach (FilePropertiesObjectModel file in array)
			{
				if (!version.Info.GroupData.Any((GroupData a) => a.SubfileId.Equals(file.Id)))
				{
					init.Remove(file);
				}
			}
			this._attachedFiles[version.VersionId] = init.ToArray();
		}
		// An empty attachment list is stored as null, like a missing one.
		if (this._attachedFiles[version.VersionId]?.Any() != true)
		{
			this._attachedFiles[version.VersionId] = null;
			return;
		}
		FilePropertiesObjectModel[] array2 = this._attachedFiles[version.VersionId];
		foreach (FilePropertiesObjectModel file2 in array2)
		{
			// A model without a system item first loads it; an existing one only refreshes its
			// file info.
			if (file2.SystemItem == null)
			{
				file2.UpdateFileItem();
			}
			else
			{
				file2.UpdateFileInfo();
			}
		}
	}

	#endregion
	#region IFilePropertiesObjectModel-Bindings

	public string FileName
	{
		// These bindings forward to ReferencedFileModel, which must be assigned before any of them
		// is read.
		get => this.ReferencedFileModel.FileName;
		set => this.ReferencedFileModel.FileName = value;
	}

	public bool CanSaveChanges => this.ReferencedFileModel.CanSaveChanges;

	public bool CanSaveInfo => this.ReferencedFileModel.CanSaveInfo;

	public FileDataInfo FileInfo => this.ReferencedFileModel.FileInfo;

	public ImageSource FileIcon => this.ReferencedFileModel.FileIcon;

	/// <summary>
	/// The type text of the version is reported here, not the file's type.
	/// </summary>
	public string FileType => this.Type;

	public IFolderPropertyObjectModel ParentFolder => this.ReferencedFileModel.ParentFolder;

	public FilePropertiesObjectModel File => this.ReferencedFileModel;

	public VersionPropertiesObjectModel Version => this;

	public List<FilePropertiesObjectModel> AttachedFiles
	{
		get
		{
			if (this.SelectedVersion == null)
			{
				return null;
			}
			// A version missing from the cache triggers a sync of all versions; the result is a
			// new list each time, so changing it does not change the cache.
			if (!this._attachedFiles.ContainsKey(this.SelectedVersionId))
			{
				this.UpdateAttachedFileData(syncToGroupData: true);
			}
			return this._attachedFiles[this.SelectedVersionId]?.ToList();
		}
	}

	#endregion
}

public class VersionWrapper : IComparable
{
	#region Fields
	
	private VersionInfo _info;
	private CKVersion _version;
	
	#endregion
	
	public VersionWrapper(VersionInfo info)
	{
		this.Info = info;
		// The version is parsed once from the info's version string and then drives ordering and
		// lookups.
		this.Version = new CKVersion(info.Version);
	}
	
	#region Properties

	public VersionInfo Info
	{
		get => this._info;
		set => this._info = value;
	}

	public CKVersion Version
	{
		get => this._version;
		set => this._version = value;
	}

	public string VersionId
	{
		get
		{
			if (this.Info == null)
			{
				return string.Empty;
			}
			// For example, id "F1" with version "3" gives "F1?v=3"; this key links attachments and
			// metadata data to a version.
			return this.Info.Id + "?v=" + this.Info.Version;
		}
	}
	
	#endregion
	#region IComparable implementation

	/// <summary>
	/// Accepts another wrapper or a bare CKVersion and compares by version; null throws
	/// ArgumentNullException and any other type throws ArgumentException.
	/// </summary>
	public int CompareTo(object obj)
	{
		if (obj == null)
		{
			throw new ArgumentNullException();
		}
		if (!(obj is VersionWrapper))
		{
			if (obj is CKVersion other)
			{
				return this.Version.CompareTo(other);
			}
			throw new ArgumentException();
		}
		VersionWrapper version = obj as VersionWrapper;
		return this.Version.CompareTo(version.Version);
	}
	#endregion
}
