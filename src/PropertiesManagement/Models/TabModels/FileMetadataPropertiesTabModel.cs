using System;
using static MelnoTec.Common.tr;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
// ReSharper disable InvertIf
// ReSharper disable CollectionNeverUpdated.Local

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    /// <summary>
    /// View model for the file metadata property tab.
    /// </summary>
    internal class FileMetadataPropertiesTabModel : PropertiesTabModelBase
    {
        /// <summary>
        /// Parent window
        /// </summary>
        private IParentWindow m_parent;

        /// <summary>
        /// File object model
        /// </summary>
        private FilePropertiesObjectModel[] m_fileData;

        /// <summary>
        /// Metadata list model
        /// </summary>
        private MetadataListModel m_MetaListModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMetadataPropertiesTabModel"/> class.
        /// </summary>
        /// <param name="parent">
        /// The parent.
        /// </param>
        internal FileMetadataPropertiesTabModel(IParentWindow parent)
        {
            m_parent = parent;
            Name = _("Metadata");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMetadataPropertiesTabModel"/> class.
        /// </summary>
        /// <param name="parent">
        /// The parent control.
        /// </param>
        /// <param name="fileData">
        /// The file data.
        /// </param>
        internal FileMetadataPropertiesTabModel(IParentWindow parent, IFileSystemPropertyObjectModel[] fileData) : this(parent)
        {
            // Null entries and entries without a File are dropped, so every element of m_fileData
            // is non-null; an empty result makes the tab read-only instead of reloading.
            m_fileData = fileData?.Where(a => a != null && a.File != null).Select(a => a.File).ToArray();
            // The list model is created before IsReadOnly is set, because the IsReadOnly setter
            // forwards to MetaListModel only when it is non-null.
            MetaListModel = new MetadataListModel(false);
            if (m_fileData?.Any() != true)
            {
                MetaListModel.LineItems = null;
                IsReadOnly = true;
            }
            else
            {
                ReloadData();
            }

            // Checked after ReloadData as well, so files that carry no metadata also end up
            // read-only.
            if (MetadataList?.Any() != true)
            {
                IsReadOnly = true;
            }
        }

        /// <summary>
        /// Gets the MetaListModel view model controlling node data.
        /// </summary>
        public MetadataListModel MetaListModel
        {
            get
            {
                return m_MetaListModel;
            }

            private set
            {
                m_MetaListModel = value;
            }
        }

        /// <summary>
        /// Gets the metadata list.
        /// </summary>
        public ObservableCollection<MetadataWrapper> MetadataList
        {
            get
            {
                return MetaListModel.LineItems;
            }
        }

        /// <summary>
        /// Read-only mode also switches the list model to showing raw field data.
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                return base.IsReadOnly;
            }
            set
            {
                if (MetaListModel != null)
                {
                    MetaListModel.ShowRawFieldData = value;
                }

                base.IsReadOnly = value;
            }
        }

        /// <summary>
        /// NoLock can make the tab read-only without the IsReadOnly setter, so it switches the
        /// list model's raw display the same way.
        /// </summary>
        public override bool NoLock
        {
            get
            {
                return base.NoLock;
            }
            set
            {
                base.NoLock = value;
                if (MetaListModel != null)
                {
                    MetaListModel.ShowRawFieldData = IsReadOnly;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the model's data differs from the data
        /// used during the last reload or initialization call. This value is used to determine
        /// whether <see cref="PropertiesTabModelBase.CommitData"/> needs to be called or not.
        /// </summary>
        internal override bool HasChanges
        {
            get
            {
                // A read-only tab never reports changes, even if wrappers were edited, so
                // CommitData is not requested.
                return MetadataList?.Any(a => a.HasChanges) == true && !IsReadOnly;
            }
        }

        /// <summary>
        /// Checks the data (e.g. for valid input).
        /// </summary>
        /// <returns>
        /// true, if all data is valid and might be committed, false otherwise
        /// </returns>
        internal override bool CheckData()
        {
            // A null MetadataList, which happens when no files were given, counts as valid; only changed
            // rows are validated.
            return MetadataList?.All(a => !a.HasChanges || a.CanSave) != false;
        }

        /// <summary>
        /// Commits the data to the MelveVo.
        /// </summary>
        /// <returns>
        /// true if successful, false otherwise
        /// </returns>
        internal override bool CommitData()
        {
            if (IsReadOnly)
            {
                return true;
            }

            if (m_fileData?.Any() == true)
            {
                if (MetadataList?.Any() == true)
                {
                    // Every wrapper that can be saved is written, not only those with changes.
                    var modifiedValues = MetadataList.Where(a => a.CanSave)?.ToArray();
                    if (modifiedValues == null || !modifiedValues.Any())
                    {
                        return base.CommitData();
                    }

                    foreach (var metaWrapper in modifiedValues)
                    {
                        // SaveChanges is marshalled onto the parent window's thread when called
                        // from another thread; each save runs synchronously through Invoke.
                        if (m_parent.InvokeRequired)
                        {
                            m_parent.Invoke(new Action(() => metaWrapper.SaveChanges()));
                        }
                        else
                        {
                            metaWrapper.SaveChanges();
                        }
                    }

                    foreach (var fileProp in m_fileData)
                    {
                        // Only wrappers that include this file's id affect its FieldData; other
                        // files are skipped unchanged.
                        var files = modifiedValues.Where(a => a.Files.Contains(fileProp.Id));
                        if (files == null || !files.Any() || fileProp.FileInfo == null)
                        {
                            continue;
                        }

                        var fileModMeta = fileProp.FileInfo.FieldData?.Where(a => files.Any(b => b.Id.Equals(a.FieldId)));
                        // Keeps the entries for fields that were not edited. If no edited field
                        // had an entry, the whole original array is kept.
                        var oldModMeta = fileModMeta?.Any() == true ? fileProp.FileInfo.FieldData?.Where(a => !fileModMeta.Contains(a)) : fileProp.FileInfo?.FieldData;
                        var newFileDataList = oldModMeta != null && oldModMeta.Any() ? oldModMeta.ToList() : new List<FieldData>();

                        foreach (var singleMetaValue in files)
                        {
                            string newDataValue = singleMetaValue.FieldData;

                            // An empty new value adds no entry, so that field's old entry is
                            // removed from the file rather than stored as an empty string.
                            if (string.IsNullOrEmpty(newDataValue))
                            {
                                continue;
                            }

                            // Version and Flags are copied from the previous entry for the same
                            // field; a field that is new to the file gets a null version and zero
                            // flags.
                            var origFieldData = fileModMeta?.Where(a => singleMetaValue.Id.Equals(a.FieldId)).FirstOrDefault();
                            var newFieldData = new FieldData
                            {
                                Data = newDataValue,
                                FileId = fileProp.Id,
                                FieldId = singleMetaValue.Id,
                                Version = origFieldData != null ? origFieldData.Version : null,
                                Flags = origFieldData != null ? origFieldData.Flags : 0
                            };
                            newFileDataList.Add(newFieldData);
                        }

                        fileProp.FileInfo.FieldData = newFileDataList.ToArray();
                    }
                }
            }
 
            return base.CommitData();
        }

        /// <summary>
        /// Reloads the metadata of the files, ordered by the field positions of their parent folders.
        /// </summary>
        internal override void ReloadData()
        {
            // One file that cannot be modified, has no FileInfo or is archived makes the whole tab
            // read-only, because the values are shared across files.
            if (m_fileData.Any(a => a.Credentials == null || !a.Credentials.Contains(Credential.CanModify) || a.FileInfo == null || a.FileInfo.Archived != null))
            {
                IsReadOnly = true;
            }

            var tmpDictContainer = new Dictionary<int, List<MetadataWrapper>>();
            foreach (FilePropertiesObjectModel fle in m_fileData)
            {
                var folderInfo = fle.ParentFolder?.FolderInfo;
                // Rows from several files are merged by field id within the same position bucket;
                // the first file's wrapper becomes the shared row, and later files add their value
                // to it.
                foreach (MetadataWrapper wrapper in fle.FieldData)
                {
                    var folderField = folderInfo?.Fields.Where(a => a.FieldId.Equals(wrapper.Field.Id)).FirstOrDefault();
                    // Fields whose folder does not list them, or files without a parent folder,
                    // get int.MaxValue, so they sort after all positioned fields.
                    int iPos = folderField?.Position ?? int.MaxValue;
                    MetadataWrapper mw = null;
                    if (!tmpDictContainer.ContainsKey(iPos))
                    {
                        tmpDictContainer.Add(iPos, new List<MetadataWrapper>());
                    }
                    else
                    {
                        // The same field can land in different buckets when folders give it
                        // different positions, which produces separate rows.
                        mw = tmpDictContainer[iPos].Where(a => wrapper.Field.Id.Equals(a.Id)).FirstOrDefault();
                    }

                    if (mw == null)
                    {
                        tmpDictContainer[iPos].Add(wrapper);
                    }
                    else
                    {
                        mw.AddFileData(fle.Id, wrapper.FieldData, IsReadOnly);
                    }
                }
            }

            var valueCollection = new List<MetadataWrapper>();
            // The buckets are drained in ascending key order, so rows are sorted by folder
            // position and keep insertion order within a position.
            while (tmpDictContainer != null && tmpDictContainer.Any())
            {
                int miMinValue = tmpDictContainer.Keys.Min();
                valueCollection.AddRange(tmpDictContainer[miMinValue]);
                tmpDictContainer.Remove(miMinValue);
            }

            MetaListModel.LineItems = new ObservableCollection<MetadataWrapper>(valueCollection);
        }
    }
}
