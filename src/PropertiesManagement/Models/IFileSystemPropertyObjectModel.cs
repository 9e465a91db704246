/*
 * Contract for a file's properties model. It ties a connection and id to the file's editable name,
 * info, icon, type, parent folder, file and version models, and its attached files. Two separate
 * flags gate saving changes and saving info.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;

namespace TorroNix.PropertiesManagement.Models
{
    internal interface IFileSystemPropertyObjectModel
    {
        SystemConnection Connection { get; }

        string Id { get; }

        string FileName { get; set; }

        bool CanSaveChanges { get; }
        bool CanSaveInfo { get; }

        FileDataInfo FileInfo { get; }

        System.Windows.Media.ImageSource FileIcon { get; }

        string FileType { get; }

        IFolderPropertyObjectModel ParentFolder { get; }

        FilePropertiesObjectModel File { get; }

        VersionPropertiesObjectModel Version { get; }

        /// <summary>
        /// The getter returns a List rather than a read-only view, so callers can change the
        /// attached files in place.
        /// </summary>
        List<FilePropertiesObjectModel> AttachedFiles { get; }

        void UpdateAttachedFileData(bool syncToGroupData);

    }
}
