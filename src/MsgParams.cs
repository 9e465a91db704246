// Keys (MsgParams) and values (MsgParamValues) of the halt/progress parameters that the upload job (CopyFSRecursive) exchanges with its progress window (CopyBgProgress).
namespace TorroNix
{
    /// <summary>
    /// Several keys are the same string, so they address one parameter: ConflictType and
    /// ConflictSolution, CurrentItemId and ExistingItemId, PathSource and DestinationFolderID, and
    /// DestinationFolderName and DestinationPath. Many strings also equal Locale.Keys entries; for
    /// example, NumFiles and Locale.Keys.JobProgressNumFiles are both "num_files".
    /// </summary>
    static class MsgParams
    {
        public const string ConflictType = "action";
        public const string ConflictSolution = "action";
        public const string UpdateAll = "apply_to_all";
        /// <summary>
        /// This key shares its string with Locale.Keys.ItemCurVersion and
        /// Locale.Jobs.JobFolderParam.
        /// </summary>
        public const string UpdateAllEnabled = "existing";
        public const string Action = "type";
        public const string CurrentItemId = "newPath";
        public const string ExistingItemId = "newPath";
        public const string CurrentItemName = "name";
        public const string NewItemName = "newName";
        public const string FullPath = "path";
        public const string Size = "size";
        public const string Modified = "modified";
        public const string UploadType = "upload_type";
        public const string PathSource = "dest";
        public const string DestinationFolderID = "dest";
        public const string DestinationItemId = "dstName";
        public const string DestinationFolderName = "dstPath";
        public const string ConflictDescription = "errInfo";
        public const string CurrentPath = "srcPath";
        public const string CurrentElement = "item";
        public const string SourcePath = "srcName";
        public const string DestinationPath = "dstPath";
        public const string NumFiles = "num_files";
        public const string NumFolders = "num_folders";
        public const string TotalFiles = "files";
        public const string TotalFolders = "folders";
        public const string TotalSize = "total_bytes";
    }

    /// <summary>
    /// These values compare equal in groups: both ElementType values share one string, and
    /// TypeUnknown, TypeUpload and TypeUpdate share another. A check for one name in a group
    /// matches every name in it.
    /// </summary>
    static class MsgParamValues
    {
        public const string ElementTypeFolder = "conTmpCopy";
        public const string ElementTypeFolderIN = "conTmpCopy";
        public const string TypeUnknown = "conFolder";
        public const string TypeUpload = "conFolder";
        public const string TypeUpdate = "conFolder";
        public const string TypeLogin = "conDest";
        public const string TypeOCR = "conOcr";
        public const string ActionCreate = "folder";
        public const string ActionUpload = "file";
        /// <summary>
        /// The four conflict answers use the same strings as Locale.Jobs' action results.
        /// </summary>
        public const string ConflictSkip = "skip";
        public const string ConflictRetry = "retry";
        public const string ConflictRename = "changeName";
        public const string ConflictUpdate = "replace";
        /// <summary>
        /// This equals Locale.Jobs.EnumJobStateRunning.
        /// </summary>
        public const string NameUpdateProgress = "copyFileTmp";
    }
}
