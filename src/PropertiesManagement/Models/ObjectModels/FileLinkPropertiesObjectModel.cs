using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.SystemItems;

using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
	internal class FileLinkPropertiesObjectModel 
		: PropertiesObjectModelBase
		, IFileSystemPropertyObjectModel
		, ICredentialPropertiesObjectModel
	{
		public FileLinkPropertiesObjectModel(FileLinkItem item) : base(item)
		{
		}

		public FileLinkPropertiesObjectModel(string id, SystemConnection connection = null) : base(id, connection)
		{
		}

		public override void Reload()
		{
			// Dropping the pending name makes FileName fall back to the stored entry name.
			_fileName = null;
			LoadAdditionalData();
		}

		public override void SaveChanges(MelnoTec.SME.GUI.Progress.IProgressParentWindow pgWin)
		{
			// Rename only when saving is allowed and the pending name really differs. A null
			// _fileName means the user never edited the name.
			if (CanSave && FSInfo != null && _fileName != null && _fileName != FSInfo.Name)
			{ //File name was set to a new value => change the name in DMS
				// The local entry is updated only after the server call succeeds, so if RenameEntry
				// throws, FSInfo still shows the old name.
				Connection.RenameEntry(FSInfo.Id, _fileName);
				FSInfo.Name = _fileName;
			}

			// Changes to the target file are saved even when the link itself cannot be saved.
			ReferencedFileModel?.SaveChanges(pgWin);
		}

		/// <summary>
		/// Saving is allowed only while the entry holds a lock with the IsLinked flag set. A
		/// missing lock means no saving.
		/// </summary>
		internal override bool CanSave => FSInfo?.Lock != null && (FSInfo.Lock.Flags & FileSystemLockFlags.IsLinked) != 0;

		internal override void LoadAdditionalData()
		{
			// The referenced file is loaded before the base, so data the base reads from it is
			// already current.
			ReferencedFileModel?.LoadAdditionalData();
			base.LoadAdditionalData();
		}

		/// <summary>
		/// The name of the link entry, or its id if no entry is loaded.
		/// </summary>
		public override string Name => FSInfo?.Name ?? this.Id;

		/// <summary>
		/// The type of the object (Link, File, Folder, ...).
		/// </summary>
		public override string Type => tr._("T_ShortcutFile");

		/// <summary>
		/// Build the path string for link objects
		/// </summary>
		public override string Path
		{
			get
			{
				// Shows the target's path when it is known; otherwise falls back to the link's own
				// path.
				if (string.IsNullOrEmpty(ReferencedFileModel?.Path))
					return base.Path;

				return ReferencedFileModel.Path;
			}
		}
		
		#region Properties
		/// <summary>
		/// ReferencedFile to the link object
		/// </summary>
		public FilePropertiesObjectModel ReferencedFileModel
		{
			get { return GetValue<FilePropertiesObjectModel>(() => ReferencedFileModel); }
			set { SetValue(value, () => ReferencedFileModel); }
		}

		/// <summary>
		/// The file system entry of the link object.
		/// </summary>
		public FileSystemEntry FSInfo
		{
			get { return GetValue<FileSystemEntry>(() => FSInfo); }
			set { SetValue(value, () => FSInfo); }
		}
		#endregion

		#region IFileSystemPropertyObjectModel Members
		/// <summary>
		/// Get/Set the file name.
		/// The text will be marked, when anything is changed and changes will be written at save.
		/// </summary>
		public string FileName
		{
			// An edited name wins over the entry name until Reload clears it.
			get { return _fileName ?? FSInfo?.Name; }
			set { _fileName = value; }
		}
		private string _fileName;

		public bool CanSaveChanges => CanSave;

		public bool CanSaveInfo => File != null && File.CanSaveChanges;


		public FileDataInfo FileInfo => ReferencedFileModel?.FileInfo;


		public ImageSource FileIcon => ReferencedFileModel?.FileIcon;

		/// <summary>
		/// The displayed type of the link, including the type of the referenced file if known.
		/// </summary>
		public string FileType
		{
			get
			{
				string type = ReferencedFileModel?.Type;

				if (string.IsNullOrEmpty(type))
					return tr._("T_Shortcut");

				return tr._("T_Shortcut") + " - " + type;
			}
		}

		public IFolderPropertyObjectModel ParentFolder => ReferencedFileModel?.ParentFolder;

		public FilePropertiesObjectModel File => ReferencedFileModel;

		public override bool HasMetadata => ReferencedFileModel?.HasMetadata == true;

		public List<FilePropertiesObjectModel> AttachedFiles => ReferencedFileModel?.AttachedFiles;

		#endregion

		#region ICredentialPropertiesObjectModel Members
		public CredRule[] CredRules 
		{ 
			// These members cast and dereference ReferencedFileModel without a null check, so they
			// require a referenced file to be set.
			get => ((ICredentialPropertiesObjectModel)ReferencedFileModel).CredRules;
			set => ((ICredentialPropertiesObjectModel)ReferencedFileModel).CredRules = value;
		}

		public bool CanChangeCredentials => ((ICredentialPropertiesObjectModel)ReferencedFileModel).CanChangeCredentials;

		public bool StopInheritance
		{ 
			get => ((ICredentialPropertiesObjectModel)ReferencedFileModel).StopInheritance;
			set => ((ICredentialPropertiesObjectModel)ReferencedFileModel).StopInheritance = value;
		}

		public bool? HideInaccessible
		{
			get => ((ICredentialPropertiesObjectModel)ReferencedFileModel).HideInaccessible;
			set => ((ICredentialPropertiesObjectModel)ReferencedFileModel).HideInaccessible = value;
		}
		#endregion

		#region IFileSystemPropertyObjectModel Members
		public VersionPropertiesObjectModel Version => ((IFileSystemPropertyObjectModel)File).Version;

		public void UpdateAttachedFileData(bool syncToGroupData)
		{
			((IFileSystemPropertyObjectModel)ReferencedFileModel).UpdateAttachedFileData(syncToGroupData);
		}
		#endregion
	}
}
