/*
 * Builds a read-only properties tab for one or more selected file versions and exposes their size,
 * creation and import data, version label, metadata and attached files for binding. The
 * constructor takes each model's version, reads field positions from the parent folders, and fills
 * in size and metadata. For a non-empty selection it also sets up a read-only file group editor.
 * Icon, creation data and version label are filled only when exactly one version is selected. The
 * increment and decrement commands move that single object to a neighbouring version, and
 * RefreshVersionData then recomputes every derived value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
	internal class VersionPropertiesTabModel : PropertiesTabModelBase, IFileGroupEditParentModel
	{
		#region Constructors

		internal VersionPropertiesTabModel(IParentWindow pwin, IFileSystemPropertyObjectModel[] versions)
			: base()
		{
			this.Name = MelnoTec.Common.tr._("Versions", new object[0]);
			this.IsReadOnly = true;

			this.MetaListModel = new MetadataListModel(true);

			this.m_parentWindow = pwin;

			// Index 0 is the first input model, and later steps use it for the connection, the
			// parent folder and the group key.
			this.m_versions = versions.Select(a => a.Version).ToArray() ?? Array.Empty<VersionPropertiesObjectModel>();
			// Must run before UpdateMetadata, which sorts by m_metaFieldPositions and would throw
			// on a null dictionary.
			this.GetMetafieldSorting();
			this.UpdateFileSize();
			this.UpdateMetadata();
			if (this.m_versions?.Any() == true)
			{
				if (this.LastRootPath == null)
				{
					// The first version's parent folder is resolved through its connection, and
					// only an IActionItem supplies a GotoPath; otherwise LastRootPath stays null.
					var parentItem = this.m_versions[0].Connection.GetItem((this.m_versions[0].ParentFolder).Id);
					if (parentItem is IActionItem parentActionItem)
					{
						this.LastRootPath = parentActionItem.GotoPath;
					}
				}

				// The group editor exists only for a non-empty selection; without it
				// UpdateAttachedFiles can only log an error.
				this.FileGroupEditModel = new FileGroupEditModel(this);
				this.FileGroupEditModel.ReadOnly = true;
				this.FileGroupEditModel.Connection = this.m_versions[0].Connection;
				this.UpdateAttachedFiles();
			}

			if (this.IsSingleObjectSelected)
			{
				this.ItemImage = versions.First().FileIcon;
				this.UpdateCreationData();
				this.UpdateCurrentVersionDisplay();
			}
		}

		#endregion

		#region Bindables

		public bool IsSingleObjectSelected => this.SelectionSize == 1;

		/// <summary>
		/// An empty or null selection yields 0, so IsSingleObjectSelected is false and
		/// SelectedObject is null.
		/// </summary>
		public int SelectionSize => this.m_versions?.Length ?? 0;

		public VersionPropertiesObjectModel SelectedObject => this.m_versions?.Length == 1 ? this.m_versions[0] : null;

		public VersionInfo CurrentVersionInfo => this.SelectedObject?.SelectedVersion?.Info;

		public ImageSource ItemImage
		{
			get => this.GetValue<ImageSource>();
			set => this.SetValue(value);
		}

		public string FileSize
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public long FileSizeInByte
		{
			get => this.GetValue<long>();
			set => this.SetValue(value);
		}

		public string ImportTime
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string ImportedBy
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string ImportedOnBehalf
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string CreationTime
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string CreatedBy
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string CreatedOnBehalf
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public string CurrentVersionDisplay
		{
			get => this.GetValue<string>();
			set => this.SetValue(value);
		}

		public MetadataListModel MetaListModel { get; private set; }

		public bool HasAttachedFiles
		{
			get => this.GetValue<bool>();
			set => this.SetValue(value);
		}

		public FileGroupEditModel FileGroupEditModel { get; set; }

		public GotoPath LastRootPath { get; set; }

		public IParentWindow ParentWindow => this.m_parentWindow;

		#endregion

		#region Commands


		[DevExpress.Mvvm.DataAnnotations.Command]
		public void IncrementVersion()
		{
			if (this.CanIncrementVersion())
			{
				SelectedObject.SelectNextVersion();
				RefreshVersionData();
			}
		}

		public bool CanIncrementVersion()
		{
			return SelectedObject?.CanSelectNextVersion ?? false;
		}

		/// <summary>
		/// False when there is no single selection or no version list, because a null count
		/// compared with 1 is false.
		/// </summary>
		public bool MultipleVersionsAvailable => SelectedObject?.AvailableVersions?.Count > 1;

		[DevExpress.Mvvm.DataAnnotations.Command]
		public void DecrementVersion()
		{
			if (this.CanDecrementVersion())
			{
				SelectedObject.SelectPreviousVersion();
				RefreshVersionData();
			}
		}

		public bool CanDecrementVersion()
		{
			return SelectedObject?.CanSelectPreviousVersion ?? false;
		}

		#endregion

		#region Internal Methods

		private void UpdateCurrentVersionDisplay()
		{
			if (this.IsSingleObjectSelected)
			{
				// A working (checkout) version shows a translated label; any other version is
				// formatted using the fields that the connection's configuration lists for
				// display.
				this.CurrentVersionDisplay = this.SelectedObject.IsWorkingVersionSelected ? 
					MelnoTec.Common.tr._("Checkout version", new object[0]) : 
					MelnoTec.Common.CKVersion.ToString(this.CurrentVersionInfo.Version, 1, this.SelectedObject.Connection.Configuration.DisplayedVersionFields);
			}
			else
			{
				this.CurrentVersionDisplay = string.Empty;
			}
		}

		private void UpdateFileSize()
		{
			if (this.IsSingleObjectSelected)
			{
				this.FileSizeInByte = this.CurrentVersionInfo?.Size ?? 0L;
			}
			else
			{
				// Versions with no selected version or version info are skipped; for example,
				// sizes 100 and 200 plus one version without info give 300.
				this.FileSizeInByte = this.m_versions.Where(a => a.SelectedVersion != null && a.SelectedVersion.Info != null).Sum(a => a.SelectedVersion.Info.Size);
			}

			this.FileSize = MelnoTec.Common.UtilityFunctions.FormatSize((ulong)this.FileSizeInByte);
		}

		private void UpdateCreationData()
		{
			// Comparing with false sends a null SelectedObject (multi-selection) and a working
			// version into the branch that clears all fields.
			if (this.SelectedObject?.IsWorkingVersionSelected == false) 
			{
				if (CurrentVersionInfo?.Imported != null)
				{
					ImportTime = CurrentVersionInfo?.Imported?.ToLongDateString() + " " + CurrentVersionInfo?.Imported?.ToLongTimeString();
					ImportedBy = CurrentVersionInfo.ImportedBy;
					ImportedOnBehalf = CurrentVersionInfo.ImportedOnBehalfOf;
				}
				else
				{
					ImportTime = string.Empty;
					ImportedBy = string.Empty;
					ImportedOnBehalf = string.Empty;
				}

				// If CurrentVersionInfo is null these become a single space and nulls, not empty
				// strings.
				CreationTime = CurrentVersionInfo?.Created.ToLongDateString() + " " + CurrentVersionInfo?.Created.ToLongTimeString();
				CreatedBy = CurrentVersionInfo?.CreatedBy;
				CreatedOnBehalf = CurrentVersionInfo?.CreatedOnBehalfOf;
			}
			else
			{
				ImportTime = string.Empty;
				ImportedBy = string.Empty;
				ImportedOnBehalf = string.Empty;
				CreationTime = string.Empty;
				CreatedBy = string.Empty;
				CreatedOnBehalf = string.Empty;
			}
		}

		private void UpdateMetadata()
		{
			var metafields = new List<MetadataWrapper>();
			if (this.IsSingleObjectSelected)
			{
				if (this.SelectedObject?.FieldData?.Any() == true)
				{
					metafields = this.SelectedObject.FieldData.ToList();
				}
			}
			else
			{
				foreach (var scope in m_versions)
				{
					if (scope.HasMetadata && scope.SelectedVersion != null)
					{
						foreach (var fd in scope.FieldData)
						{
							// The first version holding a field id supplies the wrapper; later
							// versions with the same id add their value to it under their
							// SelectedVersionId.
							var entry = metafields.Where(a => a.Id.Equals(fd.Id)).FirstOrDefault();
							if (entry == null)
							{
								metafields.Add(fd);
							}
							else
							{
								entry.AddFileData(scope.SelectedVersionId, fd.FieldData, false);
							}
						}
					}
				}

				// versions lacking a field get empty entries
				if (metafields.Count > 0)
				{
					foreach (var fd in metafields)
					{
						// Pads every merged field so it has one entry per selected version; for
						// example, a field found on two of three versions gets an empty value for
						// the third.
						foreach (var scope in this.m_versions.Where(a => !fd.Files.Contains(a.SelectedVersionId)))
						{
							fd.AddFileData(scope.SelectedVersionId, string.Empty, false);
						}
					}
				}
			}

			// Fields with a known folder position come first in position order; the rest are
			// appended in merge order.
			var wrapperList = metafields.Where(f => m_metaFieldPositions.ContainsKey(f.Id)).OrderBy(x => m_metaFieldPositions[x.Id]).ToList();
			wrapperList.AddRange(metafields.Where(f => !m_metaFieldPositions.ContainsKey(f.Id)));

			// Only exact MetadataWrapper instances are reset to Black; subclasses keep their own
			// LabelColor.
			wrapperList.ForEach(a => a.LabelColor = a.GetType().IsSubclassOf(typeof(MetadataWrapper)) ? a.LabelColor : "Black");

			// An empty field list leaves LineItems null rather than an empty collection.
			this.MetaListModel.LineItems = wrapperList.Count > 0
				? new System.Collections.ObjectModel.ObservableCollection<TorroNix.PropertiesManagement.Models.Editors.MetadataWrapper>(wrapperList)
				: null;
		}

		private void UpdateAttachedFiles()
		{
			if (this.FileGroupEditModel != null)
			{
				if (this.IsSingleObjectSelected)
				{
					// A working version, or a missing object, clears the group data; otherwise the
					// selected version's group is loaded.
					if (SelectedObject?.IsWorkingVersionSelected ?? true)
					{
						this.FileGroupEditModel.InitGroupData(null, false);
					}
					else
					{
						this.FileGroupEditModel.InitGroupData(SelectedObject, true);
					}
				}
				else
				{
					if (this.m_versions?.Any() == true)
					{
						bool anyGroupData = this.m_versions.Any(a => a.SelectedVersionInfo != null && a.SelectedVersionInfo.GroupData != null && a.SelectedVersionInfo.GroupData.Length > 0);
						bool allGroupData = this.m_versions.All(a => a.SelectedVersionInfo != null && a.SelectedVersionInfo.GroupData != null && a.SelectedVersionInfo.GroupData.Length > 0);
						string key = this.m_versions[0].SelectedVersionInfo?.GroupData?.GetKey();
						// Group keys are compared only when every version has group data, taking
						// the first version's key as the reference.
						bool allGroupDataEqual = allGroupData && this.m_versions.Skip(1).All(a => key.Equals(a.SelectedVersionInfo.GroupData.GetKey()));
						// True when some versions have group data but not all of them have the
						// same data; for example, only one of two versions with data gives
						// any=true, equal=false, so the editor shows mixed values. When no version
						// has data, nothing is set.
						if (anyGroupData ^ allGroupDataEqual)
						{
							this.FileGroupEditModel.EqualMultiValues = false;
							this.FileGroupEditModel.MultiValues = true;
						}
						else if (allGroupDataEqual)
						{
							this.FileGroupEditModel.InitGroupData(this.m_versions[0], true);
						}
					}
				}

				// Mixed values count as attached files even when no items are loaded.
				this.HasAttachedFiles = (this.FileGroupEditModel.Items?.Any() == true) || this.FileGroupEditModel.MultiValues;
			}
			else
			{
				if (this.m_versions?.Any(a => a.SelectedVersionInfo != null && a.SelectedVersionInfo.GroupData != null && a.SelectedVersionInfo.GroupData.Length > 0) == true)
				{
					MelnoTec.Common.Logging.WriteError("Attached files exist but no file group model is available", Array.Empty<object>());
				}
			}
		}

		/// <summary>
		/// Field positions are not read again; the ones gathered at construction are reused.
		/// </summary>
		private void RefreshVersionData()
		{
			this.UpdateMetadata();
			this.UpdateFileSize();
			this.UpdateCreationData();
			this.UpdateCurrentVersionDisplay();
			this.UpdateAttachedFiles();
		}

		private void GetMetafieldSorting()
		{
			// When a field id appears in several folders, the folder met first wins; for example,
			// positions 3 and then 5 for the same id keep 3.
			if (this.m_metaFieldPositions == null)
			{
				this.m_metaFieldPositions = new Dictionary<string, int>();
			}

			foreach (var v in this.m_versions)
			{
				var finfo = v.ParentFolder?.FolderInfo;
				if (finfo?.Fields?.Any() == true)
				{
					foreach (var f in finfo.Fields)
					{
						if (!m_metaFieldPositions.ContainsKey(f.FieldId))
						{
							m_metaFieldPositions.Add(f.FieldId, f.Position);
						}
					}
				}
			}
		}

		#endregion

		#region Instance Fields

		private VersionPropertiesObjectModel[] m_versions;
		/// <summary>
		/// Maps field id to display position and is filled by GetMetafieldSorting.
		/// </summary>
		private Dictionary<string, int> m_metaFieldPositions;
		private IParentWindow m_parentWindow;
		#endregion
	}
}
