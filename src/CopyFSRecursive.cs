/*
 * Copies a tree of source entries (directories and files) into a destination container, driven by
 * the recursive job base through BeginIteration, EnterContainer, IterateChild and LeaveContainer.
 * A list of destination items works as a stack: entering a directory creates or reuses a folder
 * under Tail and pushes it, and leaving a directory pops it again, so files always land in the
 * folder matching their source directory. Name clashes, failed creations or uploads, OCR questions
 * and missing create rights are put to the user through Job.WaitForResume, and the reply is read
 * from Job.Params. A reply carrying the UpdateAll key is stored in one of the Default*Action
 * properties, and later cases of the same kind use it without asking. Counters for folders, files
 * and bytes are updated as work proceeds and sent out through UpdateProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelnoTec.Common;
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System.Text.RegularExpressions;
using static MelnoTec.Common.UtilityFunctions;
using static MelnoTec.Common.Logging;
using static MelnoTec.Common.ExceptionExtensions;
using static TorroNix.BgJobs;

namespace TorroNix
{
    /// <summary>
    /// Copy a hierarchical structure from the local FS or an FWH to a DMS
    /// </summary>
    class CopyFSRecursive : RecursiveFSJob
    {
        #region member variables

        /// <summary>
        /// Stack of destination containers. Index 0 is the root target given to the constructor.
        /// Each successful EnterContainer appends the created or reused folder and LeaveContainer
        /// removes the last element, so the last element is always the folder receiving the current
        /// entries.
        /// </summary>
        List<BaseItem> m_destination = new List<BaseItem>();
        /// <summary>
        /// Credentials cache for each container while iterating through the tree
        /// </summary>
        public Dictionary<string, Credential[]> m_credCache = new Dictionary<string, Credential[]>();

     
        /// <summary>
        /// Backing fields for SourcePath and DestinationPath; within this class they are only read
        /// to fill the progress message in UpdateProgress.
        /// </summary>
        string m_sourcePath = string.Empty;
  
        string m_destinationPath = string.Empty;
    
        /// <summary>
        /// Bytes counted so far. The read callbacks of uploads and updates raise it, skipped files
        /// add their full size, and the bytes of a failed attempt are subtracted again before a
        /// retry.
        /// </summary>
        long m_size;
     
        /// <summary>
        /// Incremented at the very start of CopyFolder and CopyFile, so skipped and failed entries
        /// are counted too.
        /// </summary>
        int m_numFolders;
     
        int m_numFiles;
    
        /// <summary>
        /// Set from outside through TotalSize; it is part of the progress maximum computed in
        /// UpdateProgress.
        /// </summary>
        long m_totalSize;
    
        /// <summary>
        /// When true, CopyFileIntern uploads into CommonConstants.TempUploadDir instead of the
        /// destination folder's id.
        /// </summary>
        bool m_tmpUpload;
   
        int m_totalFolders;
     
        int m_totalFiles;
 
        /// <summary>
        /// Remembered conflict decisions. NotSet, the enum's zero value and therefore the initial
        /// value, means the user is asked. This one serves folder clashes with a non-folder item
        /// and file clashes where CanUpdate is false.
        /// </summary>
        ConflictAction m_defaultAction;
        /// <summary>
        /// Used for file clashes where the existing file passes CanUpdate.
        /// </summary>
        ConflictAction m_defaultUpdAction;

        /// <summary>
        /// Used only when a folder clashes with an existing folder.
        /// </summary>
        ConflictAction m_defaultFolderUpdAction;
  
        /// <summary>
        /// Only ever assigned Skip, which makes CheckDestination return false without prompting.
        /// </summary>
        ConflictAction m_defaultCredAction;
  
        ConflictAction m_defaultOCRAction;
    
        /// <summary>
        /// Set when a failed upload is skipped together with UpdateAll. From then on, every failing
        /// upload in CopyFileIntern ends without another prompt.
        /// </summary>
        bool m_abort;
        /// <summary>
        /// May be null. Metadata is then requested with the null-conditional call and no extension
        /// metadata is passed.
        /// </summary>
        IFSExtension m_extension;
        /// <summary>
        /// Passed unchanged to UploadNewFile and UpdateFile on the connection.
        /// </summary>
        readonly IProgressStatus m_progress;
        bool m_autoOCR;

        #endregion

        #region class lifecycle

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyFSRecursive"/> class.
        /// </summary>
        /// <param name="destination">Destination container item</param>
        /// <param name="extension"></param>
        public CopyFSRecursive(IProgressStatus progress, BaseItem destination, IFSExtension extension)
        {
            m_extension = extension;
            Types = new Type[]
            {
                typeof (System.IO.DirectoryInfo),
                typeof (System.IO.FileInfo)
            };
            // Seeds the stack with the root so that Tail is valid before any container is entered.
            // BeginIteration checks the type of this element.
            m_destination.Add(destination);
            m_progress = progress;
        }

        #endregion

        #region public members

        /// <summary>
        /// Credential cache for the iterated entities
        /// </summary>
        public Dictionary<string, Credential[]> CredentialCache => m_credCache;

        /// <summary>
        /// Path of the currently processed source container
        /// </summary>
        public string CurrentPath
        {
            get
            {
                // Joins every entry of the base's Path, each prefixed with "/". For example,
                // entries with paths "a" and "b" give "/a/b". An empty Path yields an empty
                // string.
                string path = string.Empty;
                foreach (UploadFile entry in Path)
                    path = path + "/" + entry.Path;
                return path;
            }
        }

        /// <summary>
        /// Path of the current destination container
        /// </summary>
        public string CurrentDestinationPath
        {
            get
            {
                // Same joining over the destination stack names, root included. For example,
                // "Archive" then "Docs" gives "/Archive/Docs". This string is shown in the login
                // prompt of CheckDestination.
                string path = string.Empty;
                foreach (BaseItem item in m_destination)
                    path = path + "/" + item.Name;
                return path;
            }
        }

        /// <summary>
        /// Current destination container
        /// </summary>
        public BaseItem Tail
        {
            // Indexing with Count - 1 throws ArgumentOutOfRangeException on an empty list. It
            // relies on the root pushed in the constructor staying at the bottom of the stack.
            get { return m_destination[m_destination.Count - 1]; }
        }

        #endregion

        #region private members



        /// <summary>
        /// Get the credentials of a destination item and update the cache
        /// </summary>
        /// <param name="destination">Destination item</param>
        /// <returns>Array with credentials</returns>
        Credential[] GetCredentials(BaseItem destination)
        {
            // Credentials are fetched from the connection once per item id and then served from
            // the cache. CheckDestination removes an entry before a retry so that the next call
            // fetches it again.
            if (!CredentialCache.ContainsKey(destination.Id))
                CredentialCache[destination.Id] = destination.Connection.GetCredentials(destination.Id);
            return CredentialCache[destination.Id];
        }


        /// <summary>
        /// Create a new folder
        /// </summary>
        /// <param name="parent">Destination parent folder</param>
        /// <param name="src">Source folder</param>
        /// <returns>Item of new container</returns>
        public BaseItem CopyFolder(BaseItem parent, UploadFile src)
        {
            // Counted before any conflict handling, so a skipped or failed folder still raises
            // NumFolders and the progress value.
            NumFolders++;
            try
            {
                BaseItem existingEntry;
                string newName;
                bool invalidName;
                string srcName = src.FileName;
                // Returns false when the name clashes or is not a valid file system name. newName
                // then holds the proposed replacement and existingEntry the clashing item, if one
                // was found.
                var execute = CanCreateEntry(parent, src.FileName, false, out existingEntry, out newName, out invalidName);

                // True only when the clashing item is a folder. A clashing file, or an invalid
                // name with no clash, leaves it false, so such a case can never be resolved by
                // reusing the existing entry.
                bool isFolder = false;
                if (existingEntry as FolderItem != null)
                    isFolder = true;
   

                if (!execute)
                {
                    ConflictAction action = ConflictAction.NotSet;
                    // A folder-on-folder clash prefers DefaultFolderUpdAction. Every other clash
                    // falls back to DefaultAction. Only when neither applies is the user asked.
                    if (isFolder && DefaultFolderUpdAction != ConflictAction.NotSet)
                        action = DefaultFolderUpdAction;
                    else if (DefaultAction != ConflictAction.NotSet)
                        action = DefaultAction;
                    else
                    {
                        // The conflict type tells the dialog whether the name was invalid or
                        // merely taken. The remaining values describe the source entry and the
                        // proposed new name.
                        var args = new Dictionary<string, string>();
                        if(invalidName)
                            args[MsgParams.ConflictType] = MsgParamValues.ElementTypeFolderIN;
                        else
                            args[MsgParams.ConflictType] = MsgParamValues.ElementTypeFolder;

                        args[MsgParams.CurrentItemId] = existingEntry?.Id;
                        args[MsgParams.PathSource] = parent.Id;
                        args[MsgParams.CurrentItemName] = src.FileName;
                        args[MsgParams.FullPath] = src.FullPath;
                        args[MsgParams.Action] = MsgParamValues.ActionCreate;
                        args[MsgParams.Size] = src.Size.ToString();
                        if (src.Modified.HasValue)
                            args[MsgParams.Modified] = src.Modified.Value.ToString();
                        args[MsgParams.UploadType] = src.UploadType.ToString("G");
                        // Offering UpdateAll only makes sense when there is an existing folder the
                        // content could be merged into.
                        if (isFolder)
                            args[MsgParams.UpdateAllEnabled] = true.ToString();

                        args[MsgParams.NewItemName] = newName;
                        // The user's answer is read afterwards from Job.Params, which replaces the
                        // request dictionary.
                        Job.WaitForResume(args);

                        args = Job.Params;
                        // Only Skip, Rename and Update are accepted. A missing or other value
                        // throws InvalidParameters, which the handlers below log and rethrow.
                        if (!args.ContainsKey(MsgParams.ConflictSolution) ||
                            (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                            args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRename &&
                            args[MsgParams.ConflictSolution] != MsgParamValues.ConflictUpdate))
                            throw new Exception(LocalizedStrings.InvalidParameters);
                        else
                        {
                            if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictSkip)
                                action = ConflictAction.Skip;
                            else if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictUpdate)
                                action = ConflictAction.Update;
                            else
                                action = ConflictAction.Rename;
                            // Only the presence of the UpdateAll key matters, not its value. The
                            // choice becomes the default for the same kind of clash.
                            if (args.ContainsKey(MsgParams.UpdateAll))
                            {
                                if (isFolder)
                                    DefaultFolderUpdAction = action;
                                else
                                    DefaultAction = action;
                            }
                        }
                    }

                    // Skip returns null, so EnterContainer refuses the container and none of its
                    // children are copied. Update on a folder returns the existing folder, so
                    // children are merged into it. Every other case, including Update against a
                    // clashing file, creates the folder under the proposed newName.
                    if (action == ConflictAction.Skip) 
                        return null;
                    else if(action == ConflictAction.Update && isFolder)
                    {
                        return existingEntry;
                    }
                    else
                        srcName = newName;
                }
                // Also reached directly when there is no conflict, with the source's own file
                // name.
                return CopyFolderIntern(parent, src, srcName);
            }
            catch (DMSException e)
            {
                // Both handlers only log and rethrow with a bare throw, which keeps the original
                // stack trace. The more specific DMSException clause has to come first.
                Logging.WriteException(e);
                throw;
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                throw;
            }
        }

        /// <summary>
        /// Commit a new folder to the DMS
        /// </summary>
        /// <param name="parent">Destination parent</param>
        /// <param name="src">Source</param>
        /// <param name="name">New folder name</param>
        /// <returns></returns>
        public BaseItem CopyFolderIntern(BaseItem parent, UploadFile src, string name)
        {
            // The new folder starts with the given name. The version and OCR flags are copied from
            // the parent below when they are available.
            FolderInfo fInfo = new FolderInfo();
            fInfo.Name = name;

            //Get metadata to create folder with the values of the parent folder
            try
            {
                // If the parent's folder info is null or reading it throws, the exception is only
                // logged and the folder is created with FolderInfo's default settings.
                FolderInfo pInfo = Helper.GetFolderInfo(parent);
                if (pInfo != null)
                {
                    fInfo.CreateVersionCreate = pInfo.CreateVersionCreate;
                    fInfo.CreateVersionCheckin = pInfo.CreateVersionCheckin;
                    fInfo.AutomaticOCR = pInfo.AutomaticOCR;
                }
            }
            catch (Exception e) 
            {
                Logging.WriteException(e);
            }

            string id;
            // Loops until creation succeeds, which breaks out, or the user skips or cancels, which
            // returns null. Each failure is shown with the exception message, and Retry repeats
            // the same request.
            while (true)
            {
                string message = string.Empty;
                try
                {
                    id = parent.Connection.CreateFolder(parent.Id, fInfo, src.Options);
                    // The parent's UI state is copied to the new id right after creation. An
                    // exception from either call leads to the prompt below.
                    Helper.CopyUIState(parent, id);
                    //exit iteration
                    break;
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    //Job error handling
                    message = e.Message;
                }

                // Built only after a failure, because success leaves the loop first. TypeUnknown
                // marks a general error, and ConflictDescription carries the exception text.
                var sendArgs = new Dictionary<string, string>();
                sendArgs[MsgParams.ConflictType] = MsgParamValues.TypeUnknown;
                sendArgs[MsgParams.FullPath] = src.FullPath;
                sendArgs[MsgParams.Size] = src.Size.ToString();
                if (src.Modified.HasValue)
                    sendArgs[MsgParams.Modified] = src.Modified.Value.ToString();
                sendArgs[MsgParams.UploadType] = src.UploadType.ToString("G");
                sendArgs[MsgParams.NewItemName] = fInfo.Name;
                sendArgs[MsgParams.DestinationFolderID] = parent.Id;
                sendArgs[MsgParams.ConflictDescription] = message;
                Job.WaitForResume(sendArgs);
                //test for abort
                if (Job.Cancel)
                {
                    // A cancelled job is treated like a skip: no folder item is returned.
                    return null;
                }
                //read response and decide how to continue
                var args = Job.Params;
                // Only Skip and Retry are valid answers here. Anything else throws
                // InvalidParameters to the caller.
                if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry))
                {
                    throw new Exception(LocalizedStrings.InvalidParameters);
                }
                if (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry)
                {
                    return null;
                }
            }
            // The new folder is loaded by its id, so the caller gets a full item that can be
            // pushed onto the destination stack.
            var item = parent.Connection.GetItem(id);

            UpdateProgress(src.FileName);
            return item;
        }

        /// <summary>
        /// Copy a file to a destination folder item
        /// If a file with the same name is found an dialog ist shown
        /// to decide wether skip, update or rename
        /// </summary>
        /// <param name="parent">Destination folder</param>
        /// <param name="src">Stream of source file (needs to be seekable)</param>
        /// <param name="fileUpdated">If New version was created</param>
        /// <param name="opt">Options to use</param>
        /// <returns>DMS identifier of new file or null when file was skipped</returns>
        public string CopyFile(BaseItem parent, UploadFile src, out bool fileUpdated,
            FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            // Reset first, so every early return and every skip reports false.
            fileUpdated = false;
            // Counted before conflict handling, like NumFolders in CopyFolder.
            NumFiles++;
            try
            {
                BaseItem existingEntry;
                string newName;
                bool invalidName;
                string srcName = src.FileName;
                var execute = CanCreateEntry(parent, srcName, true, out existingEntry, out newName, out invalidName);

                // CanUpdate returns false when there is no existing item, for example when only
                // the name was invalid. Updating is therefore offered only for an existing file
                // the user may check out and edit.
                bool updAllowed = CanUpdate(existingEntry);
                string newEntryID;
                if (!execute)
                {
                    //Conflict:
                    //Action has not yet been determined either by user interaction or by preceding operations
                    ConflictAction action = ConflictAction.NotSet;
                    // The stored default is chosen by whether the existing file is updatable. For
                    // example, with DefaultUpdAction = Update and an updatable clash, the file is
                    // updated without any prompt.
                    if (updAllowed && DefaultUpdAction != ConflictAction.NotSet)
                        action = DefaultUpdAction;
                    else if (!updAllowed && DefaultAction != ConflictAction.NotSet)
                        action = DefaultAction;
                    else
                    {
                        // Same conflict type values as for folders, distinguishing an invalid name
                        // from a taken one. The Action value marks this as an upload.
                        var args = new Dictionary<string, string>();
                        if (invalidName)
                            args[MsgParams.ConflictType] = MsgParamValues.ElementTypeFolderIN;
                        else
                            args[MsgParams.ConflictType] = MsgParamValues.ElementTypeFolder;

                        args[MsgParams.CurrentItemId] = existingEntry?.Id;
                        args[MsgParams.FullPath] = src?.FullPath;
                        args[MsgParams.CurrentItemName] = src?.FileName;
                        args[MsgParams.Action] = MsgParamValues.ActionUpload;
                        args[MsgParams.Size] = src?.Size.ToString();
                        if (src != null && src.Modified.HasValue)
                            args[MsgParams.Modified] = src.Modified.Value.ToString();
                        args[MsgParams.NewItemName] = newName;
                        args[MsgParams.UploadType] = src != null ? src.UploadType.ToString("G") : null;
                        if (updAllowed)
                            args[MsgParams.UpdateAllEnabled] = true.ToString();
                        Job.WaitForResume(args);
                        // On cancel, null is returned before Size is touched and before any
                        // default is stored.
                        if (Job.Cancel)
                        {
                            return null;
                        }
                        args = Job.Params;
                        if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                            args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRename && args[MsgParams.ConflictSolution] != MsgParamValues.ConflictUpdate))
                        {
                            throw new Exception(LocalizedStrings.InvalidParameters);
                        }
                        // An Update reply is honoured only when updAllowed is true. Otherwise it
                        // becomes Rename, so a file that cannot be updated is never overwritten.
                        if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictSkip)
                            action = ConflictAction.Skip;
                        else if (updAllowed && args[MsgParams.ConflictSolution] == MsgParamValues.ConflictUpdate)
                            action = ConflictAction.Update;
                        else
                            action = ConflictAction.Rename;

                        // Example: Skip plus UpdateAll on an updatable file sets both
                        // DefaultUpdAction and DefaultAction to Skip, so later non-updatable
                        // clashes are skipped as well. Update plus UpdateAll sets only
                        // DefaultUpdAction, and non-updatable clashes still ask.
                        if (args.ContainsKey(MsgParams.UpdateAll))
                        {
                            if (updAllowed)
                            {         
                                DefaultUpdAction = action;
                                if (action != ConflictAction.Update)
                                    DefaultAction = action;
                            }
                            else
                                DefaultAction = action;
                        }
                    }

                    // UpdateFile replaces the existing file's content. It may instead upload under
                    // newName or return null after a skip or cancel, and fileUpdated is set to
                    // true in all three cases.
                    if (action == ConflictAction.Update)
                    {
                        newEntryID = UpdateFile(src, existingEntry, newName, opt);
                        // ParentNewID keeps the first id produced during the job. EnterContainer
                        // may also set it, and later ids never overwrite it.
                        if (String.IsNullOrEmpty(ParentNewID)) ParentNewID = newEntryID;
                        fileUpdated = true;
                        return newEntryID;
                    }
                    else if (action == ConflictAction.Skip)
                    {
                        //File has been skipped

                        //update size and UI
                        Size += src.Size;
                        // The skipped file's whole size is added so that the byte progress can
                        // still reach TotalSize.
                        UpdateProgress(src.FileName);
                        return null;
                    }

                    else //ConflictAction.Rename)
                        srcName = newName;
                }

                //perform actual upload
                CopyFileIntern(parent, src, srcName, out newEntryID, opt);
                // CopyFileIntern leaves newEntryID null when the upload failed and was skipped or
                // cancelled before an id was assigned.
                if (String.IsNullOrEmpty(ParentNewID)) ParentNewID = newEntryID;
                return newEntryID;
            }
            catch (DMSException e)
            {
                Logging.WriteException(e);
                throw;
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                throw;
            }
        }

        /// <summary>
        /// Commit a new file to the DMS
        /// </summary>
        /// <param name="parent">Destination folder</param>
        /// <param name="src">Source item</param>
        /// <param name="name">New file name</param>
        /// <param name="id">New entries ID</param>
        /// <param name="opt">Options</param>
        public void CopyFileIntern(BaseItem parent, UploadFile src, string name, out string id,
            FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            // One dictionary is shared by the OCR prompt and the error prompt. It is cleared
            // before each use because Job.Params replaces it after every reply.
            var args = new Dictionary<string, string>();
            id = null;
            //inner loop when uploading results in error
            while (true)
            {
                // inc collects the bytes counted during this attempt so a retry can take them back
                // out of Size. last throttles the progress messages.
                long inc = 0;
                DateTime last = DateTime.Now;
                string message = string.Empty;
                try
                {
                    ProxyStream rs = null;
                    System.IO.Stream stream = null;
                    try
                    {
                        // When a FileStream delegate is supplied, its stream is used. Otherwise
                        // the file is opened from FullPath, and its creation and last-write times
                        // are stored in src so that the import dates passed below carry them.
                        if (src.FileStream != null)
                        {
                            stream = src.FileStream();
                        }
                        else
                        {
                            var fileInfo = new FileInfo(src.FullPath);
                            src.Created = fileInfo.CreationTime;
                            src.Modified = fileInfo.LastWriteTime;
                            stream = fileInfo.OpenRead();
                        }
                        rs = new ProxyStream(stream);
                        // Every read adds its byte count to Size and inc. A progress message is
                        // sent only when more than 200 ms have passed since the last one. For
                        // example, with reads at 100 ms and 250 ms after the start, only the 250
                        // ms read sends one and resets last.
                        rs.ReadCallback = count =>
                        {
                            //update UI
                            Size += count;
                            inc += count;
                            if ((DateTime.Now - last).TotalMilliseconds > 200)
                            {
                                UpdateProgress(src.FileName);
                                last = DateTime.Now;
                            }
                        };

                        //Get folder metadata for new file
                        var fInfo = Helper.GetFolderInfo(parent);
                        // Default metadata comes from the destination folder's info and the new
                        // name, merged with the extension's metadata for the parent id (null when
                        // there is no extension).
                        var metaData = DMSConnection.GetDefaultMetadata(fInfo, name, m_extension?.GetMetadata(parent.Id));

                        // The import dates come from src.Created and src.Modified, which were
                        // filled from the file above when no stream delegate was given.
                        id = parent.Connection.UploadNewFile(m_progress, m_tmpUpload ? CommonConstants.TempUploadDir : parent.Id, rs, name,
                            metaData, opt, FileImportDates.Create(src.Created, String.Empty, src.Modified, String.Empty));

                        
                        //OCR for error files
                        if (m_autoOCR &&
                            System.IO.Path.GetExtension(name).Equals(CommonConstants.FileSysErrorExtension, StringComparison.CurrentCultureIgnoreCase) &&
                            fInfo?.AutomaticOCR == true)
                        {
                            // Reached only when AutoOCR is on, the name's extension equals
                            // CommonConstants.FileSysErrorExtension ignoring case, and the
                            // folder's AutomaticOCR is true (a null folder info counts as false).
                            // It starts from the remembered OCR decision.
                            ConflictAction ocrAction = DefaultOCRAction;
                            //always ask user if OCR action shall be performed
                            if (DefaultOCRAction == ConflictAction.NotSet)
                            {
                                // The user is asked only while no OCR default is stored. A reply
                                // with UpdateAll stores one below.
                                args.Clear();
                                args[MsgParams.ConflictType] = MsgParamValues.TypeOCR;
                                args[MsgParams.FullPath] = src?.FullPath;
                                args[MsgParams.CurrentItemName] = src?.FileName;
                                args[MsgParams.Action] = MsgParamValues.ActionUpload;
                                args[MsgParams.Size] = src?.Size.ToString();
                                if (src != null && src.Modified.HasValue)
                                    args[MsgParams.Modified] = src.Modified.Value.ToString();
                                args[MsgParams.UploadType] = src?.UploadType.ToString("G");

                                Job.WaitForResume(args);
                                if (Job.Cancel)
                                {
                                    // This break leaves the whole retry loop. The finally block
                                    // still closes the streams, the uploaded file stays, no OCR is
                                    // requested, and progress is updated after the loop.
                                    break;
                                }
                                args = Job.Params;
                                if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictUpdate))
                                {
                                    // This throw lies inside the try, so the catch below logs it
                                    // and the user sees it as an upload failure with Skip or
                                    // Retry.
                                    throw new Exception(LocalizedStrings.InvalidParameters);
                                }
                                if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictSkip)
                                {
                                    ocrAction = ConflictAction.Skip;
                                }
                                else
                                    ocrAction = ConflictAction.Update;

                                // With UpdateAll, the OCR choice applies to all later error files
                                // without asking.
                                if (args.ContainsKey(MsgParams.UpdateAll))
                                {
                                    DefaultOCRAction = ocrAction;
                                }
                            }

                            if (ocrAction == ConflictAction.Update)
                            {
                                // OCR is requested for the newly uploaded file's id.
                                parent.Connection.ContentConnection.OcrFile(id);
                            }
                        }
                    }
                    finally
                    {
                        // Closes the wrapper when it was created, otherwise the raw stream if it
                        // was opened before the wrapper could be built.
                        if (rs != null)
                            rs.Close();
                        else if (stream != null)
                            stream.Close();
                    }

                    //exit loop when no error occured
                    break;
                }
                catch (Exception e)
                {
                    // The exception is logged, and its message is shown in the prompt below.
                    Logging.WriteException(e);
                    //Job error handling
                    message = e.Message;                    
                }

                //Job error handling                
                if(m_abort)
                    break;
                // Once m_abort is set, failures break out before this point without a prompt.
                // Otherwise a TypeUpload prompt describes the failed upload and its target folder.
                args.Clear();
                args[MsgParams.ConflictType] = MsgParamValues.TypeUpload;
                args[MsgParams.FullPath] = src.FullPath;
                args[MsgParams.CurrentItemName] = src.FileName;
                args[MsgParams.Size] = src.Size.ToString();
                if (src.Modified.HasValue)
                    args[MsgParams.Modified] = src.Modified.Value.ToString();
                args[MsgParams.UploadType] = src.UploadType.ToString("G");
                args[MsgParams.NewItemName] = name;
                args[MsgParams.DestinationFolderID] = parent.Id;
                args[MsgParams.ConflictDescription] = message;

                Job.WaitForResume(args);
                if (Job.Cancel)
                {
                    // Cancel ends the loop. id keeps whatever value the last upload call produced,
                    // or null if none succeeded.
                    break;
                }
                args = Job.Params;
                if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry))
                {
                    // This throw is outside the inner try, so it propagates to CopyFile's
                    // handlers, which log and rethrow it.
                    throw new Exception(LocalizedStrings.InvalidParameters);
                }
                // Skip ends the loop, and Skip with UpdateAll also sets m_abort. Retry falls
                // through to the loop's end, where the bytes counted by the failed attempt are
                // subtracted. For example, if 4000 of 10000 bytes were read before the error, Size
                // drops by 4000 before the next attempt counts them again.
                if (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry)
                {                 
                    if (!args.ContainsKey(MsgParams.UpdateAll))
                        break;
                    else
                    {
                        m_abort = true;
                        break;
                    }
                }
                //retry next time through loop.
                Size -= inc;
            }
            // Sent on every exit through break: success, cancel, skip or abort.
            UpdateProgress(src.FileName);
        }

        /// <summary>
        /// Update file
        /// </summary>
        /// <param name="src">Source</param>
        /// <param name="dst">Destination</param>
        /// <param name="newName">new Name</param>
        /// <param name="opt">Options</param>
        public string UpdateFile(UploadFile src, BaseItem dst, string newName,
            FileSystemEditOptions opt = FileSystemEditOptions.None)
        {
            // A fresh prompt dictionary, inc and timer are set up for each attempt. The loop ends
            // on success, skip, cancel or a rename upload.
            while (true)
            {
                var args = new Dictionary<string, string>();
                string message = string.Empty;
                long inc = 0;
                DateTime last = DateTime.Now;
                try
                {
                    // The existing item is locked for the duration of the content update. Disposal
                    // at the end of the using block, which also happens when an exception is
                    // thrown, releases the lock before any prompt is shown.
                    using (dst.Connection.AcquireLock(dst.Id))
                    {
                        Stream stream = null;
                        ProxyStream rs = null;
                        try
                        {
                            // Unlike CopyFileIntern, the file's timestamps are not copied into src
                            // here.
                            if (src.FileStream != null)
                            {
                                stream = src.FileStream();
                            }
                            else
                            {
                                var fileInfo = new FileInfo(src.FullPath);
                                stream = fileInfo.OpenRead();
                            }
                            rs = new ProxyStream(stream);
                            // Same byte counting and 200 ms throttling as in CopyFileIntern.
                            rs.ReadCallback = count =>
                            {
                                Size += count;
                                inc += count;
                                if ((DateTime.Now - last).TotalMilliseconds > 200)
                                {
                                    UpdateProgress(src.FileName);
                                    last = DateTime.Now;
                                }
                            };
                            // Replaces the content of the existing item identified by dst.Id.
                            dst.Connection.UpdateFile(m_progress, dst.Id, rs);
                        }
                        finally
                        {
                            if (rs != null)
                                rs.Close();
                            else if(stream != null)
                                stream.Close();
                        }
                    }
                    // On success the id stays the same, because the existing item was updated in
                    // place.
                    return dst.Id;
                }
                catch (Exception e)
                {
                    Logging.WriteException(e);
                    // The shown text is taken from the exception returned by Unwrap, not from the
                    // outer exception.
                    message = e.Unwrap().Message;//unwrap
                }

                //Job error handling
                args[MsgParams.ConflictType] = MsgParamValues.TypeUpdate;
                // The TypeUpdate prompt names both the existing item and its parent folder, so
                // that Rename can upload beside it.
                args[MsgParams.FullPath] = src.FullPath;
                args[MsgParams.CurrentItemName] = src.FileName;
                args[MsgParams.Size] = src.Size.ToString();
                if (src.Modified.HasValue)
                    args[MsgParams.Modified] = src.Modified.Value.ToString();
                args[MsgParams.UploadType] = src.UploadType.ToString("G");
                args[MsgParams.ExistingItemId] = dst.Id;
                args[MsgParams.DestinationFolderID] = dst.Parent.Id;
                args[MsgParams.NewItemName] = newName;
                args[MsgParams.ConflictDescription] = message;

                Job.WaitForResume(args);
                if (Job.Cancel)
                {
                    break;
                }
                args = Job.Params;
                // Skip, Retry and Rename are the valid answers. Any other value throws
                // InvalidParameters.
                if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry &&
                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRename))
                {
                    throw new Exception(LocalizedStrings.InvalidParameters);
                }
                // Rename uploads the source as a new file under newName into the existing item's
                // parent, with default options. CopyFileIntern handles its own failures and
                // prompts, and its id is returned.
                if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictRename)
                {
                    string id;
                    CopyFileIntern(dst.Parent, src, newName, out id);
                    return id;
                }
                else if (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry)
                    break;
                //retry next time through loop.
                Size -= inc;
            }
            // Skip or cancel updates the progress and returns null.
            UpdateProgress(src.FileName);
            return null;
        }

        /// <summary>
        /// Check if a entry can be created
        /// </summary>
        /// <param name="parent">Destination folder</param>
        /// <param name="name">Requested name</param>
        /// <param name="isFile">true when it's a File</param>
        /// <param name="existingEntry">Item with same name</param>
        /// <param name="newName">Requested name or new generated if it exists</param>
        /// <returns></returns>
        public bool CanCreateEntry(BaseItem parent, string name, bool isFile, out BaseItem existingEntry, out string newName, out bool invalidName)
        {
            // All out values are reset first, so every return path leaves them defined.
            string newItemName = name;
            existingEntry = null;
            newName = null;
            invalidName = false;
            bool canCreate = true;
            // An invalid name gets a sanitized proposal, and the result is false even if nothing
            // clashes.
            if (!ValidFileSystemName(newItemName))
            {
                newName = CreateValidFileSystemName(newItemName);
                canCreate = false;
                invalidName = true;
            }

            // The parent's files and folders are listed through the non-cached call each time.
            var parentItems = parent.Connection.GetItemsNonCached(parent, 
                new Type[] {typeof(FileItem), typeof(FolderItem)}, true);

            //no items available:
            if (parentItems == null)
            {
                // With no listing, a valid name returns true. An invalid name returns false with
                // the sanitized name as newName and no existingEntry.
                return canCreate;
            }
            // Valid name: the result is true unless some child has the same name under
            // invariant-culture, case-insensitive comparison.
            if (canCreate)
            {
                //no conflict
                if (parentItems.All(a => !a.Name.Equals(newItemName, StringComparison.InvariantCultureIgnoreCase)))
                    return canCreate;
                // The first clashing child becomes existingEntry. The as-cast yields null for a
                // child that is not a FileSystemEntryItem.
                foreach (var item in parentItems)
                {
                    if (item.Name.Equals(newItemName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        existingEntry = item as FileSystemEntryItem;
                        break;
                    }
                }
                //generate a new unique name in the same folder
                newName = GenNewName(newItemName, isFile, parentItems);
            }
            else
            {
                // Invalid name: a clash is searched for the sanitized name, and GenNewName always
                // appends a number. A sanitized folder name X is therefore proposed as X_(2) even
                // when X itself is free.
                foreach (var item in parentItems)
                {
                    if (item.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        existingEntry = item as FileSystemEntryItem;
                        break;
                    }
                }
                //generate a new unique name in the same folder
                newName = GenNewName(newName, isFile, parentItems);
            }
            // Every path reaching this point has found a clash or an invalid name.
            return false;
        }

        /// <summary>
        /// Check if an file can be updated
        /// </summary>
        /// <param name="existingEntry">Existing item</param>
        /// <returns>True when entry exists and client has checked out rights</returns>
        public bool CanUpdate(BaseItem existingEntry)
        {
            // Only an existing FileItem can be updated. Folders and null return false.
            if (existingEntry == null ||
                existingEntry as FileItem == null)
                return false;
            FileItem item = (FileItem)existingEntry;
            // Called before the lock and edit flags of the item are read.
            Helper.EnsureHasData(item);

            ICredentialItem credI = existingEntry as ICredentialItem;
            // The item must expose credentials that include Check_Out.
            if (credI == null || !credI.Credentials.Contains(Credential.Check_Out))
                return false;

            // Test for Lock
            if (item.Locked && !item.OwnLock)
                return false;
            // A lock held by someone else was rejected above, while the user's own lock is
            // accepted. A file that is not editable is rejected here.
            if (!item.CanEdit)
                return false;

            return true;
        }

        /// <summary>
        /// Generate a new file name when it already exists
        /// </summary>
        /// <param name="name">Current name</param>
        /// <param name="isFile">true when it's a File</param>
        /// <param name="existingItems">Existing items in search folder</param>
        /// <returns>Unique name</returns>
        public static string GenNewName(string name, bool isFile, IEnumerable<BaseItem> existingItems)
        {
            // Matches names ending in "_(digits)", capturing the part before the suffix and the
            // number.
            const string regex = @"^(?<name>.*)_\((?<num>\d+)\)$";
            Regex re = new Regex(regex);

            //Proposal for new name
            string newName = string.Empty;

            // Folders are numbered at the end of the whole name. Files are split so the number
            // goes before the extension.
            string originalName = name;
            string originalExt = string.Empty;

            //Add number to file name before extension
            //Otherwise to folder name
            if (isFile)
            {
                originalName = System.IO.Path.GetFileNameWithoutExtension(name);
                originalExt = System.IO.Path.GetExtension(name);
            }

            //Test if filename already contains (Number) pattern
            int num = 2;
            // Counting starts at 2, or one past an existing suffix number. For example,
            // "report_(4).pdf" gives base "report" and num 5. A digit run too large for int makes
            // Convert.ToInt32 throw OverflowException.
            var m = re.Match(originalName);
            if (m.Success)
            {
                num = Convert.ToInt32(m.Groups["num"].Value);
                originalName = m.Groups["name"].Value;
                ++num;
            }

            //Try to find max num
            int orgNum;
            // Each pass builds a candidate and increments num once if any existing name equals it
            // (current culture, ignoring case). The loop stops when a pass leaves num unchanged.
            // For example, "report.pdf" with "report_(2).pdf" and "REPORT_(3).pdf" present yields
            // "report_(4).pdf".
            do
            {
                orgNum = num;
                newName = originalName + "_(" + num + ")" + originalExt;
                // With no item list, the first candidate is returned unchecked.
                if (existingItems != null)
                {
                    //Test if item with same name exists
                    foreach (var item in existingItems)
                    {
                        if (newName.Equals(item.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            ++num;
                            break;
                        }
                    }
                }
            } while (orgNum != num);

            return newName;
        }

        /// <summary>
        /// Constant Test if credentials are still valid
        /// Otherwise, show login dialog
        /// </summary>
        /// <returns>True if valid, false if not</returns>
        public bool CheckDestination()
        {
            //as long as user could not login
            while (true)
            {
                //check if upload allowd
                if (GetCredentials(Tail).Contains(Credential.Create))
                    return true;
                //Ask user if invalid
                if (DefaultCredAction == ConflictAction.Skip)
                    return false;
                // The loop has already returned true if Tail's credentials include Create, and
                // false if a Skip default is stored. Only then is the TypeLogin prompt built,
                // naming Tail's id and its full destination path.
                var args = new Dictionary<string, string>();
                args[MsgParams.ConflictType] = MsgParamValues.TypeLogin;
                args[MsgParams.DestinationItemId] = Tail.Id;
                args[MsgParams.DestinationFolderName] = CurrentDestinationPath;
                Job.WaitForResume(args);
                if (Job.Cancel)
                {
                    // Cancelling counts as having no rights for this destination.
                    return false;
                }
                // A Retry reply falls through to removing Tail's cache entry, so the next pass
                // fetches the credentials from the connection again.
                args = Job.Params;
                if (!args.ContainsKey(MsgParams.ConflictSolution) || (args[MsgParams.ConflictSolution] != MsgParamValues.ConflictSkip &&
                    args[MsgParams.ConflictSolution] != MsgParamValues.ConflictRetry))
                {
                    // Anything other than Skip or Retry throws InvalidLoginParameters.
                    throw new Exception(LocalizedStrings.InvalidLoginParameters);
                }
                //skipping
                if (args[MsgParams.ConflictSolution] == MsgParamValues.ConflictSkip)
                {
                    //remember global
                    if (args.ContainsKey(MsgParams.UpdateAll))
                        DefaultCredAction = ConflictAction.Skip;
                    // Skip returns false. With UpdateAll, every later check returns false without
                    // a prompt.
                    return false;
                }
                //retry: clear cache and test again
                CredentialCache.Remove(Tail.Id);
            }
        }

        /// <summary>
        /// Update progess bar
        /// </summary>
        /// <param name="currentElement">Currently processed file</param>
        public void UpdateProgress(string currentElement)
        {
            //Update UI with current path, filename,
            //Files/Folders done, Size done, Files/Folders remaining, Size remaining 
            var args = new Dictionary<string, string>();
            // The message carries the current source path, the element name and all counters as
            // strings.
            args[MsgParams.CurrentPath] = CurrentPath;
            args[MsgParams.CurrentElement] = currentElement;
            args[MsgParams.SourcePath] = SourcePath;
            args[MsgParams.DestinationPath] = DestinationPath;
            args[MsgParams.NumFiles] = NumFiles.ToString();
            args[MsgParams.NumFolders] = NumFolders.ToString();
            args[MsgParams.Size] = Size.ToString();
            args[MsgParams.TotalFiles] = TotalFiles.ToString();
            args[MsgParams.TotalFolders] = TotalFolders.ToString();
            args[MsgParams.TotalSize] = TotalSize.ToString();

            // Each file or folder counts 100 units on top of the byte count. For example, 2
            // folders, 3 files and 5000 bytes done out of 4 folders, 6 files and 20000 bytes give
            // val 5500 and max 21000.
            const long multplier = 100;
            long val = (m_numFolders + m_numFiles) * multplier + m_size;
            long max = (m_totalFolders + m_totalFiles) * multplier + TotalSize;

            // The computed values and the argument dictionary are handed to the job under the
            // NameUpdateProgress name.
            Job.NotifyProgress(val, max, MsgParamValues.NameUpdateProgress, args);
        }

        #endregion

        #region properties

        /// <summary>
        /// Name of source folder
        /// </summary>
        public string SourcePath
        {
            get { return m_sourcePath; }
            set { m_sourcePath = value; }
        }

        /// <summary>
        /// Name of destination folder
        /// </summary>
        public string DestinationPath
        {
            get { return m_destinationPath; }
            set { m_destinationPath = value; }
        }

        /// <summary>
        /// Total size of bytes copied
        /// </summary>
        public long Size
        {
            // The upload and update read callbacks adjust this with += and -=, and skipped files
            // add their size.
            get { return m_size; }
            set { m_size = value; }
        }

        /// <summary>
        /// Number of folders copied
        /// </summary>
        public int NumFolders
        {
            get { return m_numFolders; }
            set { m_numFolders = value; }
        }

        /// <summary>
        /// Number of files copied
        /// </summary>
        public int NumFiles
        {
            get { return m_numFiles; }
            set { m_numFiles = value; }
        }

        /// <summary>
        /// Total size of bytes
        /// </summary>
        public long TotalSize
        {
            get { return m_totalSize; }
            set { m_totalSize = value; }
        }

        /// <summary>
        /// True when upload to FWH
        /// </summary>
        public bool TmpUpload
        {
            // Read in CopyFileIntern to choose the upload target.
            get { return m_tmpUpload; }
            set { m_tmpUpload = value; }
        }

        /// <summary>
        /// Number of folders
        /// </summary>
        public int TotalFolders
        {
            get { return m_totalFolders; }
            set { m_totalFolders = value; }
        }

        /// <summary>
        /// Number of files
        /// </summary>
        public int TotalFiles
        {
            get { return m_totalFiles; }
            set { m_totalFiles = value; }
        }

        /// <summary>
        /// Behaviour when file or folder entry could not be created because
        /// </summary>
        public ConflictAction DefaultAction
        {
            // CopyFolder and CopyFile read this whenever a clash does not fall into their
            // update-specific defaults.
            get { return m_defaultAction; }
            set { m_defaultAction = value; }
        }

        /// <summary>
        /// Behaviour when folder could not be updated
        /// </summary>
        public ConflictAction DefaultFolderUpdAction
        {
            get { return m_defaultFolderUpdAction; }
            set { m_defaultFolderUpdAction = value; }
        }

        /// <summary>
        /// Behaviour when file could not be updated
        /// </summary>
        public ConflictAction DefaultUpdAction
        {
            get { return m_defaultUpdAction; }
            set { m_defaultUpdAction = value; }
        }

        /// <summary>
        /// Behaviour when no credentials are present
        /// </summary>
        public ConflictAction DefaultCredAction
        {
            get { return m_defaultCredAction; }
            set { m_defaultCredAction = value; }
        }

        /// <summary>
        /// Behaviour when an uploaded file may be OCR processed
        /// </summary>
        public ConflictAction DefaultOCRAction
        {
            get { return m_defaultOCRAction; }
            set { m_defaultOCRAction = value; }
        }

        /// <summary>
        /// True when uploaded files shall be OCR processed automatically
        /// </summary>
        public bool AutoOCR
        {
            get { return m_autoOCR; }
            set { m_autoOCR = value; }
        }

        #endregion

        #region class overrides

        public override bool BeginIteration()
        {
            // Only a directory source is copied, and the root destination must be a FolderItem,
            // PACItem or ServerItem. Otherwise iteration does not begin.
            if (Parent.UploadType != UploadType.Directory)
                return false;
            if (!(m_destination[0] is FolderItem || m_destination[0] is PACItem || m_destination[0] is ServerItem))
                return false;

            //Update progress element
            UpdateProgress(string.Empty);

            // An initial progress message with an empty element name has just been sent. The base
            // decides the final result.
            return base.BeginIteration();
        }

        public override bool EnterContainer(UploadFile entry)
        {
            // Create rights are checked on the current destination before a folder is made in it.
            if (!CheckDestination())
                return false;

            // Only directories become containers.
            if (entry.UploadType != UploadType.Directory)
                return false;

            //get current destination
            //create new directory in current destination
            var newFolder = CopyFolder(Tail, entry);

            // The first created or reused folder becomes ParentNewID if no id was recorded yet.
            if (String.IsNullOrEmpty(ParentNewID) && newFolder != null)
                ParentNewID = newFolder.Id;

            // null means skipped, cancelled or failed. Nothing is pushed, and the container is not
            // entered.
            if (newFolder == null)
                return false;
            //push the new directory to the path
            m_destination.Add(newFolder);

            //check once again for destination directory access rights
            if (!CheckDestination())
            {
                // When the new folder lacks create rights, its stack entry is removed again. The
                // folder itself is not deleted.
                m_destination.RemoveAt(m_destination.Count - 1);
                return false;
            }
            // The folder stays on the stack until LeaveContainer removes it.
            return true;
        }

        /// <summary>
        /// Only files are copied. Directories are handled by EnterContainer.
        /// </summary>
        public override void IterateChild(UploadFile entry)
        {
            //Skip directories
            if (entry.UploadType != UploadType.File)
                return;

            //Perform the copy if there are credentials for the current destination directory
            if (CheckDestination())
            {
                // Whether the file was updated rather than created is not used here.
                bool updated;
                CopyFile(Tail, entry, out updated);
            }
        }

        /// <summary>
        /// Removes the folder pushed by EnterContainer, so Tail is again the parent destination.
        /// </summary>
        public override void LeaveContainer(UploadFile entry)
        {
            //Pop destination folder
            m_destination.RemoveAt(m_destination.Count - 1);
        }

        /// <summary>
        /// The listing of a container's children is not used.
        /// </summary>
        public override void ContainerChildren(IEnumerable<UploadFile> entries)
        { }

        #endregion

        #region types

        /// <summary>
        /// Behaviour when a conflict occurs
        /// </summary>
        public enum ConflictAction
        {
            /// <summary>
            /// Zero is the initial value of every default-action field and means the user is asked.
            /// </summary>
            NotSet = 0,
            Skip = 1,
            Rename = 2,
            Update = 3
        }

        #endregion
    }
}
