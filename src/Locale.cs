// Keys and values of the halt/progress parameters that the DMS copy job (CopyRecursive) exchanges with its progress window (CopyBgProgress).
namespace TorroNix
{
    /// <summary>
    /// The job and the progress window both refer to these names, so the two sides use the same
    /// strings.
    /// </summary>
    static class Locale
    {
        /// <summary>
        /// Several names share one key string. JobState and UserInputResult are both "action", and
        /// ItemPath and JobProgressDstPath are both "dstPath". Reading or writing under either name
        /// therefore reaches the same parameter.
        /// </summary>
        public static class Keys
        {
            public const string JobState = "action";
            public const string UserInputResult = "action";
            public const string ItemID = "newPath";
            public const string ItemParentID = "dest";
            public const string ItemName = "dstName";
            public const string ItemPath = "dstPath";
            public const string ItemCurVersion = "existing";
            public const string NewItemID = "src";
            public const string NewItemName = "newName";
            public const string JobItemVersion = "version";
            public const string JobWaitingError = "errText";
            /// <summary>
            /// These key strings are equal to MsgParams.CurrentPath, CurrentElement and SourcePath.
            /// A lookup with either set finds the same entry.
            /// </summary>
            public const string JobProgressCurPath = "srcPath";
            public const string JobProgressCurElem = "item";
            public const string JobProgressSrcPath = "srcName";
            public const string JobProgressDstPath = "dstPath";
            public const string JobProgressNumFiles = "num_files";
            public const string JobProgressNumFolders = "num_folders";
            public const string JobProgressNumLinks = "num_links";
            public const string JobProgressSize = "size";
            public const string JobProgressTotalFiles = "files";
            public const string JobProgressTotalFolders = "folders";
            public const string JobProgressTotalLinks = "links";
            public const string JobProgressTotalSize = "total_bytes";
        }

        /// <summary>
        /// These are values stored under the keys above: job states, waiting reasons and user
        /// answers. Equal strings compare equal, so a check for JobWaitingForUserInput also matches
        /// both permission waits, and a check for one link wait matches the other.
        /// </summary>
        public static class Jobs
        {
            /// <summary>
            /// EnumActionResultLinkCopy has the same string, so the two values compare equal.
            /// </summary>
            public const string EnumJobStateRunning = "copyFileTmp";
            public const string JobWaitingForUserInput = "conDest";
            public const string JobWaitingForItemNeedsPermission = "conDest";
            public const string JobWaitingForDstItemNeedsPermission = "conDest";
            public const string JobWaitingForFolderExists = "conName";
            public const string JobWaitingForUserInputCreateFolderError = "conData";
            public const string JobWaitingForUserInputCopyFileError = "conData";
            public const string JobWaitingForFileLink = "conMove";
            public const string JobWaitingForFolderLink = "conMove";
            public const string JobFolderParam = "existing";
            /// <summary>
            /// This shares its string with MsgParams.UpdateAll.
            /// </summary>
            public const string JobWaitingResultAlwaysUse = "apply_to_all";
            public const string EnumActionResultSkip = "skip";
            public const string EnumActionResultCancel = "abort";
            public const string EnumActionResultRename = "changeName";
            public const string EnumActionResultUpdate = "replace";
            public const string EnumActionResultRetry = "retry";
            public const string EnumActionResultLinkCopy = "copyFileTmp";
            /// <summary>
            /// Unlike its neighbours, this is a message text and not a parameter value.
            /// </summary>
            public const string JobWaitingError = "Unexpected answer to a question of the copy job.";
        }

        public static class Errors
        {
            public const string VersionNotAvail = "The requested version is no longer available.";
            /// <summary>
            /// This is a composite format string whose {0} takes the cause.
            /// </summary>
            public const string WriteError = "Error while reading the source: {0}";
        }
    }
}
