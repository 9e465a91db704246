/*
 * Copies a tree of folders and files from one location of a DMS connection to another while a base
 * recursive job walks the source, asking the user through the job whenever permissions, name
 * clashes, links or transfer errors need a decision. The walk calls BeginIteration, then
 * EnterContainer and LeaveContainer around each folder and IterateChild for its entries; the
 * _destination list mirrors that walk as a stack whose last element, Tail, is the folder new items
 * go into. Each file is streamed: a background dispatcher extracts the source into a pipe while
 * the upload reads it through a proxy that counts bytes for progress. Answers marked always-use
 * are kept in the Default*Action properties and reused without asking again. Credentials are
 * cached per item id and dropped to force a fresh read after the user answers Cancel to a
 * permission prompt. With EnforceCreateVersion set, uploads are recorded in TmpFiles and DoFinish
 * must be called afterwards to pass them on or delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    /// <summary>
    /// Recursive job that recreates the walked source tree under a destination item; one instance
    /// holds the counters, the cached credentials and the remembered user decisions for a whole
    /// copy run, so it is not reset between folders.
    /// </summary>
    internal class CopyRecursive : RecursiveDBJob
    {
        /// <summary>Indexed copy names "name (n)": group 1 is the index, group 2 the name before it.</summary>
        private static class Constants
        {
            /// <summary>
            /// NewIndex and IndexEnd wrap the number GenNewName appends, giving names such as
            /// "Report (2)"; the pattern lets a name that already ends in such an index continue
            /// from that index instead of stacking a second one.
            /// </summary>
            public const string RegExpNewName = @"^(?=.*\((\d+)\)$)(.*?)\s*\(\d+\)$", NewIndex = " (", IndexEnd = ")";
        }
        /// <summary>
        /// Remembered answer to a prompt; NotSet means the user is asked again, the other values
        /// are applied without a prompt once stored in a Default*Action property.
        /// </summary>
        public enum ConflictAction
        {
            NotSet,
            Skip,
            Rename,
            Update,
            /// <summary>
            /// Copy is only stored by CopyFileLink, meaning a file link's target is copied as a
            /// plain file.
            /// </summary>
            Copy
        }

        /// <summary>
        /// Single background thread that runs ExtractToStream for every transfer, so the source
        /// side of one copy runs in parallel with the upload that reads it on the job thread.
        /// </summary>
        readonly ThreadDispatcher _dispatcher = new ThreadDispatcher( "copyReader" );
        readonly IProgressStatus _progressWin;
        /// <summary>
        /// Stack of destination folders: index 0 is the root target from the constructor,
        /// EnterContainer pushes the folder it created and LeaveContainer pops it, so the last
        /// element always matches the source folder being walked.
        /// </summary>
        private List<BaseItem> _destination = new List<BaseItem>();
        /// <summary>
        /// Credentials per item id, filled lazily by GetCred and shared with callers through
        /// CredentialCache; removing an entry forces the next GetCred to ask the connection again.
        /// </summary>
        private Dictionary<string, Credential[]> _credCache = new Dictionary<string, Credential[]>();
        private string _srcPath = string.Empty;
        private string _dstPath = string.Empty;
        private long _size;
        private int _folderCount;
        private int _fileCount;
        private int _linkCount;
        private long _totalSize;
        /// <summary>
        /// Maps the id returned by each upload made while EnforceCreateVersion is set to the id of
        /// the folder it was meant for; DoFinish consumes and clears it.
        /// </summary>
        private readonly Dictionary<string, string> _tmpFiles = new Dictionary<string, string>();
        /// <summary>
        /// When true, files are uploaded without a parent id and collected in TmpFiles instead of
        /// being placed directly in the destination folder.
        /// </summary>
        private bool _enforceCreateVersion;
        private int _totalFolders;
        private int _totalFiles;
        private int _totalLinks;

        /// <summary>
        /// Conflict decision for name clashes that are not updatable files; also written when the
        /// user picks Skip or Rename for an updatable file with always-use.
        /// </summary>
        private ConflictAction _defaultAction;
        private ConflictAction _defaultFolderUpdAction;
        private ConflictAction _defaultUpdAction;
        /// <summary>
        /// Only ever set to Skip here; once set, every permission check (source or destination)
        /// skips silently instead of prompting.
        /// </summary>
        private ConflictAction _defaultCredAction;
        private ConflictAction _defaultFolderLinkAction;
        private ConflictAction _defaultFileLinkAction;
        /// <summary>
        /// False until the first EnterContainer of a run, so only the first folder created is
        /// passed DestinationOptions and every nested folder gets FileSystemEditOptions.Default.
        /// </summary>
        private bool _firstFolder;
        /// <summary>
        /// Edit options applied to the top-level folder created by the first EnterContainer of a
        /// run.
        /// </summary>
        private FileSystemEditOptions _destOptions;

        /// <summary>
        /// Only the root destination is set here; the walk pushes further destination folders onto
        /// _destination, and progress goes to the given status object through Window().
        /// </summary>
        public CopyRecursive( IProgressStatus progress, BaseItem destination )
        {
            this.Types = new Type[2]
            {
                typeof( FolderItem ),
                typeof( FileItem )
            };
            // The root stays at index 0, so Tail and CurrentDestinationPath are valid before any
            // folder has been entered.
            _destination.Add( destination );
            this._progressWin = progress;
        }

        /// <summary>
        /// Exposes the same dictionary instance used internally, so entries added or removed by
        /// callers change which credentials this job reuses.
        /// </summary>
        public Dictionary<string, Credential[]> CredentialCache { get => _credCache; }

        private IProgressStatus Window()
        {
            return _progressWin;
        }

        /// <summary>
        /// Refuses to start unless the walked parent is a folder or PAC item and the root
        /// destination is a folder, PAC or server item; otherwise defers to the base walk.
        /// </summary>
        public override bool BeginIteration()
        {
            if ( !( ( Parent is FolderItem ) || ( Parent is PACItem ) ) )
                return false;

            if ( !( ( _destination[0] is FolderItem ) || ( _destination[0] is PACItem ) || ( _destination[0] is ServerItem ) ) )
                return false;

            // Reset so the first folder entered in this run receives DestinationOptions.
            _firstFolder = false;

            // Sends an initial progress report with no current element so the totals show before
            // any item is copied.
            UpdateProgress( string.Empty );

            return base.BeginIteration();
        }

        /// <summary>
        /// Joins the names of the items in the base walk's Path, each prefixed with a slash; for
        /// Path items "Docs" and "Plans" this yields "/Docs/Plans", and an empty Path yields an
        /// empty string.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                var path = string.Empty;
                foreach ( var item in this.Path )
                {
                    path += "/" + item.Name;
                }

                return path;
            }
        }

        /// <summary>
        /// Same joining over the destination stack, used in the destination permission prompt; the
        /// root item's name comes first.
        /// </summary>
        public string CurrentDestinationPath
        {
            get
            {
                var path = string.Empty;
                foreach ( var item in this._destination )
                {
                    path += "/" + item.Name;
                }

                return path;
            }
        }

        /// <summary>
        /// Current destination folder; with an empty stack the list indexer would throw, which the
        /// constructor's initial Add prevents.
        /// </summary>
        public BaseItem Tail
        {
            get { return this._destination[this._destination.Count - 1]; }
        }

        /// <summary>
        /// Creates the destination counterpart of a source folder and makes it the new Tail;
        /// returning false tells the walk not to descend, and nothing is pushed in that case.
        /// </summary>
        public override bool EnterContainer( BaseItem entry )
        {
            // The parent destination must allow folder updates before anything is created inside
            // it.
            if ( !CheckDestination() )
                return false;

            if ( !( entry is FolderItem || entry is PACItem ) )
                return false;

            BaseItem newEntry;

            // _firstFolder is false only for the first call of a run, which picks _destOptions;
            // later calls pick Default.
            newEntry = CopyFolder( Tail, entry, _firstFolder? FileSystemEditOptions.Default : _destOptions );

            // Set even when CopyFolder returns null, so a skipped top-level folder still uses up
            // the DestinationOptions.
            _firstFolder = true;

            if ( newEntry == null )
                return false;

            // May be an already existing folder when the user chose Update, in which case its
            // children are merged into it.
            this._destination.Add( newEntry );

            // The new Tail is checked too; if it fails, it is popped again so the stack still
            // matches the walk, which will not descend.
            if ( !CheckDestination() )
            {
                this._destination.RemoveAt( this._destination.Count - 1 );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies one non-folder entry into Tail; plain folders arrive through EnterContainer
        /// instead, and other item types are ignored.
        /// </summary>
        public override void IterateChild( BaseItem entry )
        {
            // FileLinkItem and FolderLinkItem are tested before the plain file case so a link is
            // never copied as an ordinary file here.
            if ( !( entry is FileItem || entry is FileLinkItem || entry is FolderLinkItem ) )
                return;

            if ( CheckDestination() == false )
                return;

            if ( entry is FileLinkItem )
            {
                CopyFileLink( Tail, entry as FileLinkItem );
            }
            else if ( entry is FolderLinkItem )
            {
                CopyFolderLink( Tail, entry as FolderLinkItem );
            }
            else
            {
                // CKVersion.Zero makes CopyFile copy the file item itself rather than a specific
                // stored version.
                CopyFile( Tail, (FileItem) entry, entry.Name, CKVersion.Zero );
            }
        }

        /// <summary>
        /// Pops the folder pushed by a successful EnterContainer; calling it without a matching
        /// push would remove a wrong level or the root.
        /// </summary>
        public override void LeaveContainer( BaseItem entry )
        {
            this._destination.RemoveAt( this._destination.Count - 1 );
        }

        /// <summary>
        /// Refreshes credentials only for folders whose id is already in the cache, so stale
        /// entries are replaced without fetching credentials for every child.
        /// </summary>
        public override void ContainerChildren( IEnumerable<BaseItem> entries )
        {
            foreach ( var i in entries.Where( IsCacheCred ) )
            {
                CredentialCache[i.Id] = i.Connection.GetCredentials( i.Id );
            }
        }

        /// <summary>
        /// True only for folders that already have a cache entry; used as the filter in
        /// ContainerChildren.
        /// </summary>
        bool IsCacheCred( BaseItem a )
        {
            return ( a is FolderItem ) && CredentialCache.ContainsKey( a.Id );
        }

        /// <summary>
        /// Fetches and stores credentials on first request for an id; later requests return the
        /// cached array until the entry is removed.
        /// </summary>
        private Credential[] GetCred( SystemConnection conn, string id )
        {
            if ( !CredentialCache.ContainsKey( id ) )
                CredentialCache[id] = conn.GetCredentials( id );
            return CredentialCache[id];
        }

        private Credential[] GetCred( BaseItem entry )
        {
            return GetCred( entry.Connection, entry.Id );
        }

        /// <summary>
        /// Prepares the destination folder for a source folder: checks the source credential,
        /// resolves a name clash by rule or prompt, then creates the folder through
        /// CopyFolderIntern. Returns the folder to copy into, or null when the folder is skipped or
        /// the job is cancelled.
        /// </summary>
        public BaseItem CopyFolder( BaseItem parent, BaseItem src, FileSystemEditOptions opt = FileSystemEditOptions.Default )
        {
            // Counted before any check, so skipped or failed folders still advance the folder
            // count used for progress.
            this.NumFolders++;
            try
            {
                // The fresh FolderInfo from the connection becomes the template for the new
                // folder; only its name and fields are changed below.
                var folder = src.Connection.GetFolder( src.Id );
                var folderName = folder.Name;
                // Loops until the source folder grants CredUpdateFolder; each pass either ends the
                // method or removes the cache entry so GetCred reads the credentials again.
                while ( GetCred( src ).Contains( Credential.CredUpdateFolder ) == false )
                {
                    // A stored Skip makes every later missing-permission case return null without
                    // prompting.
                    if ( this.DefaultCredAction == ConflictAction.Skip )
                    {
                        return null;
                    }

                    var p = new Dictionary<string, string>
                    {
                        [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForUserInput,
                        [Locale.Keys.ItemID] = src.Id,
                        [Locale.Keys.ItemPath] = folder.Path,
                        [Locale.Keys.ItemName] = folderName,
                    };
                    // Every prompt follows the same protocol: parameters describe the situation,
                    // WaitForResume hands them to the job, and the user's answer is read back from
                    // Job.Params under UserInputResult.
                    Job.WaitForResume( p );
                    if ( Job.Cancel )
                        return null;
                    p = Job.Params;
                    // Only Skip or Cancel are valid answers here; a missing or other result raises
                    // JobWaitingError.
                    if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                        && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultCancel ) ) )
                    {
                        throw new Exception( Locale.Jobs.JobWaitingError );
                    }

                    if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                    {
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                            this.DefaultCredAction = ConflictAction.Skip;
                        return null;
                    }

                    // Cancel here means check again: the cache entry is dropped so the next loop
                    // test fetches current credentials, for example after permissions were changed
                    // meanwhile.
                    CredentialCache.Remove( src.Id );
                }

                BaseItem entry;
                string newName;
                // False means an item with the same name, compared case-insensitively, already
                // exists under parent; entry is that item and newName a free indexed name.
                if ( CanCreateEntry( parent, src.Name, false, out entry, out newName ) == false )
                {
                    bool isFolder = false;
                    // A clash counts as a folder clash only when the existing item is a folder and
                    // is not the source object itself.
                    if ( ( entry is FolderItem ) && ( entry != src ) )
                        isFolder = true;
                    var ua = ConflictAction.NotSet;
                    // Folder clashes use their own remembered decision; any other clash, or a
                    // folder clash with no folder decision stored, falls back to DefaultAction
                    // before prompting.
                    if ( isFolder && this.DefaultFolderUpdAction != ConflictAction.NotSet )
                    {
                        ua = DefaultFolderUpdAction;
                    }
                    else if ( this.DefaultAction != ConflictAction.NotSet )
                    {
                        ua = this.DefaultAction;
                    }
                    else
                    {
                        var p = new Dictionary<string, string>
                        {
                            [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForFolderExists,
                            [Locale.Keys.ItemParentID] = parent.Id,
                            [Locale.Keys.ItemID] = entry.Id
                        };
                        // The folder flag is sent as the string form of true so the prompt can
                        // offer Update for an existing folder.
                        if ( isFolder )
                        {
                            p[Locale.Jobs.JobFolderParam] = true.ToString();
                        }
                        p[Locale.Keys.NewItemID] = src.Id;
                        p[Locale.Keys.NewItemName] = newName;

                        Job.WaitForResume( p );
                        p = Job.Params;
                        if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                             ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                             && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRename )
                             && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultUpdate )
                             ) )
                        {
                            throw new Exception( Locale.Jobs.JobWaitingError );
                        }

                        if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                        {
                            ua = ConflictAction.Skip;
                        }
                        else if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultUpdate )
                        {
                            ua = ConflictAction.Update;
                        }
                        else
                        {
                            ua = ConflictAction.Rename;
                        }

                        // With always-use, a folder clash stores the answer in
                        // DefaultFolderUpdAction and any other clash in DefaultAction.
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        {
                            if ( isFolder )
                            {
                                this.DefaultFolderUpdAction = ua;
                            }
                            else
                            {
                                this.DefaultAction = ua;
                            }
                        }
                    }

                    if ( ua == ConflictAction.Skip )
                    {
                        return null;
                    }

                    // Update on an existing folder reuses it, so the copied children are merged
                    // into it; Update against a non-folder falls through and creates the folder
                    // under the generated name.
                    if ( ua == ConflictAction.Update && entry is FolderItem )
                    {
                        return entry;
                    }

                    // Rename, or Update against a non-folder, both create the folder under the
                    // indexed name from CanCreateEntry, e.g. "Archive (2)".
                    folderName = newName;
                }

                // The name is written back into the fetched info because CopyFolderIntern creates
                // the folder from this FolderInfo.
                folder.Name = folderName;
                // Fields are cleared on the info before it is passed to CreateFolder.
                folder.Fields = null;
                return CopyFolderIntern( parent, src, folder, opt );
            }
            catch ( DMSException err )
            {
                Logging.WriteException( err );
                throw;
            }
            catch ( Exception err )
            {
                Logging.WriteException( err );
                throw;
            }
        }

        /// <summary>
        /// Creates the folder under parent, repeating on Retry after each failure; returns the new
        /// item, or null when the user skips or the job is cancelled.
        /// </summary>
        public BaseItem CopyFolderIntern( BaseItem parent, BaseItem src, FolderInfo fi, FileSystemEditOptions opt = FileSystemEditOptions.Default )
        {
            string newId;
            while ( true )
            {
                var errMsg = string.Empty;
                try
                {
                    // opt is passed to CreateFolder unchanged; EnterContainer supplies
                    // DestinationOptions only for the first folder of a run.
                    newId = parent.Connection.CreateFolder( parent.Id, fi, opt);
                    // UI state is copied only after creation succeeded, so a failed attempt leaves
                    // nothing to copy.
                    Helper.CopyUIState( parent, newId );
                    break;
                }
                catch ( Exception err )
                {
                    Logging.WriteException( err );
                    errMsg = err.Message;
                }

                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForUserInputCreateFolderError,
                    [Locale.Keys.NewItemID] = src.Id,
                    [Locale.Keys.NewItemName] = fi.Name,
                    [Locale.Keys.ItemParentID] = parent.Id,
                    [Locale.Keys.JobWaitingError] = errMsg
                };
                Job.WaitForResume( p );
                if ( Job.Cancel )
                    return null;

                p = Job.Params;
                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                    ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                    && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRetry ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                // Retry starts a new CreateFolder call with the same name and options.
                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultRetry )
                    continue;

                // Reached on Skip; the folder and everything the walk would put into it are not
                // created.
                return null;
            }

            // The new item is read back by id so the caller pushes an item bound to the
            // destination connection.
            var newEntry = parent.Connection.GetItem( newId );
            UpdateProgress( src.Name );
            return newEntry;
        }
        /// <summary>
        /// Copies one file, or one stored version of it when srcVersion is not Zero, into parent
        /// under name. Checks the source credential, resolves a name clash by stored rule or
        /// prompt, and then updates the existing file, skips, or uploads under the original or
        /// indexed name.
        /// </summary>
        public void CopyFile( BaseItem parent, FileItem src, string name, CKVersion srcVersion, FileSystemEditOptions opt = FileSystemEditOptions.Default )
        {
            NumFiles++;
            try
            {
                // Requires CredDeleteVersionChild on the source file; the loop repeats after the
                // user answers Cancel and its cached credentials are dropped.
                while ( GetCred( src ).Contains( Credential.CredDeleteVersionChild ) == false )
                {
                    if ( this.DefaultCredAction == ConflictAction.Skip )
                    {
                        return;
                    }

                    // The item info is loaded on demand because the prompt needs the file's path.
                    if ( src.HasInfo == false )
                        src.UpdateInfo( false );

                    var p = new Dictionary<string, string>
                    {
                        [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForItemNeedsPermission,
                        [Locale.Keys.ItemID] = src.Id,
                        [Locale.Keys.ItemPath] = src.DataInfo.Path,
                        [Locale.Keys.ItemName] = name,
                    };
                    // Versions are sent formatted with ToString(3) so the prompt can name the
                    // version being copied.
                    if ( srcVersion != CKVersion.Zero )
                        p[Locale.Keys.JobItemVersion] = srcVersion.ToString( 3 );

                    Job.WaitForResume( p );
                    if ( Job.Cancel )
                        return;
                    p = Job.Params;
                    if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                        && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultCancel ) ) )
                    {
                        throw new Exception( Locale.Jobs.JobWaitingError );
                    }

                    if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                    {
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                            this.DefaultCredAction = ConflictAction.Skip;
                        return;
                    }

                    CredentialCache.Remove( src.Id );
                }

                BaseItem dstItem = null;
                // For a specific version the matching VersionItem becomes the stream source; the
                // conflict check still uses the file's own name.
                if ( srcVersion != CKVersion.Zero )
                {
                    var vers = src.Connection.GetVersions( src );
                    // Picks the first stored version equal to srcVersion; no match raises
                    // InvalidParameter with VersionNotAvail.
                    var vv = vers.FirstOrDefault( delegate ( VersionItem a ) { return ( a.Version == srcVersion ); } );
                    if ( vv != null )
                    {
                        dstItem = vv;
                    }
                    else
                    {
                        throw new DMSException( RequestResultType.InvalidParameter, -1, Locale.Errors.VersionNotAvail );
                    }
                }
                else
                {
                    dstItem = src;
                }

                BaseItem entry;
                string newName;
                // ro false means the name is already taken under parent; entry and newName
                // describe the clash.
                bool ro = CanCreateEntry( parent, name, true, out entry, out newName );
                // rou is false when there is no clash or the existing item cannot be updated, so
                // only an updatable existing file can be overwritten.
                bool rou = CanUpdate( entry );
                if ( ro == false )
                {
                    var ua = ConflictAction.NotSet;
                    // Updatable clashes use DefaultUpdAction and others DefaultAction; when the
                    // matching one is NotSet the user is asked.
                    if ( rou && this.DefaultUpdAction != ConflictAction.NotSet )
                    {
                        ua = this.DefaultUpdAction;
                    }
                    else if ( !rou && this.DefaultAction != ConflictAction.NotSet )
                    {
                        ua = this.DefaultAction;
                    }
                    else
                    {
                        var p = new Dictionary<string, string>
                        {
                            [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForFolderExists,
                            [Locale.Keys.ItemID] = entry.Id,
                            [Locale.Keys.NewItemID] = src.Id
                        };
                        if ( srcVersion != CKVersion.Zero )
                            p[Locale.Keys.JobItemVersion] = srcVersion.ToString( 3 );
                        p[Locale.Keys.NewItemName] = newName;
                        if ( rou )
                        {
                            p[Locale.Jobs.JobFolderParam] = true.ToString();
                        }

                        Job.WaitForResume( p );
                        if ( Job.Cancel )
                            return;
                        p = Job.Params;
                        if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                            ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                            && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRename )
                            && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultUpdate )
                            ) )
                        {
                            throw new Exception( Locale.Jobs.JobWaitingError );
                        }

                        if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                        {
                            ua = ConflictAction.Skip;
                        }
                        else if ( rou && p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultUpdate )
                        {
                            // An Update answer is honoured only for an updatable file; for any
                            // other clash it is treated as Rename.
                            ua = ConflictAction.Update;
                        }
                        else
                        {
                            ua = ConflictAction.Rename;
                        }

                        // Always-use on an updatable clash also stores Skip or Rename as
                        // DefaultAction so non-updatable clashes follow it, while Update is kept
                        // only in DefaultUpdAction.
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        {
                            if ( rou )
                            {
                                this.DefaultUpdAction = ua;
                                if ( ua != ConflictAction.Update )
                                    DefaultAction = ua;
                            }
                            else
                            {
                                DefaultAction = ua;
                            }
                        }
                    }

                    if ( ua == ConflictAction.Update )
                    {
                        // Overwrites the existing entry with the selected source; newName is kept
                        // for the case where the user switches to Rename after an update error.
                        UpdateFile( dstItem, srcVersion, entry, newName, opt );
                        return;
                    }

                    // A skipped file still adds its size to Size so the byte-based progress
                    // reaches its total.
                    if ( ua == ConflictAction.Skip )
                    {
                        if ( src.HasInfo == false )
                            src.UpdateInfo( false );
                        this.Size += src.Size;

                        UpdateProgress( src.Name );
                        return;
                    }

                    // Rename: the upload uses the indexed name, e.g. "Report (2).txt".
                    name = newName;
                }

                // Reached when there was no clash or after Rename; dstItem is the file or the
                // chosen version to stream from.
                CopyFileIntern( parent, dstItem, srcVersion, name, opt );
            }
            catch ( DMSException err )
            {
                Logging.WriteException( err );
                throw;
            }
            catch ( Exception err )
            {
                Logging.WriteException( err );
                throw;
            }
        }

        /// <summary>
        /// Copies the file referenced by an action item into parent, using the item's FileId for
        /// credentials, FileName for the clash check and Version for the upload; other items are
        /// ignored.
        /// </summary>
        public void CopyAttachmentFile( BaseItem parent, BaseItem src )
        {
            // Counted before the type check, so a non-action item still raises the file count.
            NumFiles++;
            var fsi = src as IActionItem;
            if ( fsi == null )
            {
                return;
            }
            try
            {
                var fileName = fsi.FileName;
                // The credential is looked up by the referenced file id rather than the action
                // item's own id.
                while ( GetCred( src.Connection, fsi.FileId ).Contains( Credential.CredDeleteVersionChild ) == false )
                {
                    if ( this.DefaultCredAction == ConflictAction.Skip )
                    {
                        return;
                    }

                    var fdi = src.Connection.GetFile( fsi.FileId );
                    var p = new Dictionary<string, string>
                    {
                        [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForItemNeedsPermission,
                        [Locale.Keys.ItemID] = fsi.FileId,
                        [Locale.Keys.ItemPath] = fdi.Path,
                        [Locale.Keys.ItemName] = fileName,
                    };
                    if ( fsi.Version != CKVersion.Zero )
                        p[Locale.Keys.JobItemVersion] = fsi.Version.ToString( 3 );

                    Job.WaitForResume( p );
                    if ( Job.Cancel )
                        return;
                    p = Job.Params;
                    if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                        && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultCancel ) ) )
                    {
                        throw new Exception( Locale.Jobs.JobWaitingError );
                    }

                    if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                    {
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                            this.DefaultCredAction = ConflictAction.Skip;
                        return;
                    }

                    CredentialCache.Remove( fsi.FileId );
                }

                BaseItem entry;
                string newName;
                // Same clash handling as CopyFile, keyed on the referenced file name.
                bool ro = CanCreateEntry( parent, fsi.FileName, true, out entry, out newName );
                bool rou = CanUpdate( entry );
                if ( ro == false )
                {
                    var ua = ConflictAction.NotSet;
                    if ( rou && this.DefaultUpdAction != ConflictAction.NotSet )
                    {
                        ua = this.DefaultUpdAction;
                    }
                    else if ( !rou && this.DefaultAction != ConflictAction.NotSet )
                    {
                        ua = this.DefaultAction;
                    }
                    else
                    {
                        var p = new Dictionary<string, string>
                        {
                            [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForFolderExists,
                            [Locale.Keys.ItemID] = entry.Id,
                            [Locale.Keys.NewItemID] = fsi.FileId,
                            [Locale.Keys.NewItemName] = fsi.FileName
                        };
                        if ( fsi.Version != CKVersion.Zero )
                            p[Locale.Keys.JobItemVersion] = fsi.Version.ToString( 3 );
                        // Overwrites the FileName set just above, so the prompt receives the
                        // generated alternative name.
                        p[Locale.Keys.NewItemName] = newName;
                        if ( rou )
                        {
                            p[Locale.Jobs.JobFolderParam] = true.ToString();
                        }

                        Job.WaitForResume( p );
                        if ( Job.Cancel )
                            return;
                        p = Job.Params;
                        if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                            ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                            && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRename )
                            && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultUpdate )
                            ) )
                        {
                            throw new Exception( Locale.Jobs.JobWaitingError );
                        }

                        if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                        {
                            ua = ConflictAction.Skip;
                        }
                        else if ( rou && p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultUpdate )
                        {
                            ua = ConflictAction.Update;
                        }
                        else
                        {
                            ua = ConflictAction.Rename;
                        }

                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        {
                            if ( rou )
                            {
                                this.DefaultUpdAction = ua;
                                if ( ua != ConflictAction.Update )
                                    DefaultAction = ua;
                            }
                            else
                            {
                                DefaultAction = ua;
                            }
                        }
                    }

                    if ( ua == ConflictAction.Update )
                    {
                        // The action item itself is streamed together with its version; default
                        // edit options are used because this method takes none.
                        UpdateFile( src, fsi.Version, entry, newName, FileSystemEditOptions.Default );
                        return;
                    }

                    if ( ua == ConflictAction.Skip )
                    {
                        // Size is credited from the action item's Size so a skipped file still
                        // counts toward the total.
                        this.Size += fsi.Size;
                        UpdateProgress( src.Name );
                        return;
                    }

                    fileName = newName;
                }

                // No opt is given, so CopyFileIntern falls back to FileSystemEditOptions.Default.
                CopyFileIntern( parent, src, fsi.Version, fileName );
            }
            catch ( DMSException err )
            {
                Logging.WriteException( err );
                throw;
            }
            catch ( Exception err )
            {
                Logging.WriteException( err );
                throw;
            }
        }

        /// <summary>
        /// Streams src into a new file called name under parent, repeating on Retry after a
        /// failure; returns after success, Skip or cancellation, and always ends with a progress
        /// report.
        /// </summary>
        public void CopyFileIntern( BaseItem parent, BaseItem src, CKVersion srcVersion, string name, FileSystemEditOptions opt = FileSystemEditOptions.Default )
        {
            long copied;
            while ( true )
            {
                // Bytes counted in the failed attempt are undone on Retry, so copied is reset at
                // the start of each attempt.
                copied = 0;
                var errMsg = string.Empty;
                try
                {
                    // 524288 bytes is the pipe's buffer size; the extractor writes into it on the
                    // dispatcher thread while the upload reads it on this thread.
                    var pipe = new PipeStream( 524288 );
                    var proxy = new ProxyStream( pipe );
                    var startTime = DateTime.Now;
                    // Runs for each read the upload makes, adding the bytes to Size and copied;
                    // progress is sent at most once per 200 ms, e.g. reads at 0, 150 and 260 ms
                    // send one update, at 260 ms.
                    proxy.ReadCallback = delegate ( int bytes )
                    {
                        this.Size += bytes;
                        copied += bytes;
                        if ( ( DateTime.Now - startTime ).TotalMilliseconds > 200 )
                        {
                            this.UpdateProgress( src.Name );
                            startTime = DateTime.Now;
                        }
                    };
                    Exception err = null;
                    // Extraction is queued on the dispatcher so it can fill the pipe while
                    // UploadNewFile below consumes it; both sides must run at once for the pipe to
                    // drain.
                    _dispatcher.BeginInvoke( (Action) delegate
                    {
                        try
                         {
                             src.Connection.ExtractToStream( Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, src, pipe );
                         }
                        catch ( Exception e )
                        {
                            // The error is captured before the pipe closes, so it is set once
                            // UploadNewFile returns; closing the pipe ends the upload's read side
                            // instead of leaving it waiting for data that will never come.
                            err = e;
                            pipe.Close();
                        }
                    } );

                    // Default metadata is derived from the destination folder's info and the
                    // target name.
                    var defaultMetadata = DMSConnection.GetDefaultMetadata( Helper.GetFolderInfo( parent ), name );
                    // With EnforceCreateVersion the upload gets an empty parent id and is held for
                    // DoFinish instead of landing in parent.
                    var retFile = parent.Connection.UploadNewFile( Window(), EnforceCreateVersion? "" : parent.Id, proxy, name, defaultMetadata, opt );
                    // The returned id is stored with the intended parent id so DoFinish can
                    // process it later.
                    if ( EnforceCreateVersion )
                        TmpFiles.Add( retFile, parent.Id );

                    // The read error is checked only after UploadNewFile returns, because the
                    // writer runs on another thread and sets err just before closing the pipe.
                    if ( err != null )
                    {
                        throw new InvalidOperationException( tr._( Locale.Errors.WriteError, err.Message ), err );
                    }

                    break;
                }
                catch ( Exception err )
                {
                    Logging.WriteException( err );
                    errMsg = err.Message;
                }
                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForUserInputCopyFileError,
                    [Locale.Keys.NewItemID] = src.Id
                };
                if ( srcVersion != CKVersion.Zero )
                    p[Locale.Keys.JobItemVersion] = srcVersion.ToString( 3 );
                p[Locale.Keys.NewItemName] = name;
                p[Locale.Keys.ItemParentID] = parent.Id;
                p[Locale.Keys.JobWaitingError] = errMsg;
                Job.WaitForResume( p );
                // On cancel the loop ends without undoing copied bytes, and the final progress
                // report still runs.
                if ( Job.Cancel )
                {
                    break;
                }
                p = Job.Params;
                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                    ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                    && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRetry ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                // Only Retry loops; Skip falls through to the break, other answers have already
                // thrown.
                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultRetry )
                {
                    // Removes the partial attempt's bytes so Size is not counted twice; e.g. 300
                    // 000 bytes read before the failure are subtracted and counted again during
                    // the retry.
                    this.Size -= copied;
                    continue;
                }
                break;
            }


            // Sent after success, skip and cancel alike, so the last element shown is always this
            // file.
            UpdateProgress( src.Name );
        }

        /// <summary>
        /// Folder links are not copied: the only accepted answer is Skip, optionally remembered, so
        /// later folder links return at once.
        /// </summary>
        public void CopyFolderLink( BaseItem parent, FolderLinkItem src )
        {
            this.NumLinks++;
            try
            {
                // A remembered Skip ends the method before the source info is loaded or any prompt
                // is shown.
                if ( this.DefaultFolderLinkAction == ConflictAction.Skip )
                {
                    return;
                }

                if ( src.Source.HasInfo == false )
                    src.Source.UpdateInfo( false );

                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForFolderLink,
                    [Locale.Keys.NewItemID] = src.Id,
                    [Locale.Keys.ItemName] = src.Name,
                };
                Job.WaitForResume( p );
                if ( Job.Cancel )
                    return;
                p = Job.Params;
                // Any answer other than Skip, including none, raises JobWaitingError.
                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                    ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                {
                    if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        this.DefaultFolderLinkAction = ConflictAction.Skip;
                    return;
                }

            }
            catch ( DMSException err )
            {
                Logging.WriteException( err );
                throw;
            }
            catch ( Exception err )
            {
                Logging.WriteException( err );
                throw;
            }
        }

        /// <summary>
        /// Copies a file link as a plain file holding the link target's content, after asking once
        /// or following DefaultFileLinkAction.
        /// </summary>
        public void CopyFileLink( BaseItem parent, FileLinkItem src )
        {
            this.NumLinks++;
            try
            {
                if ( src.Source.HasInfo == false )
                    src.Source.UpdateInfo( false );

                // Skipping a link adds its size to Size so the progress total is still reached.
                if ( this.DefaultFileLinkAction == ConflictAction.Skip )
                {
                    this.Size += src.Size;
                    return;
                }

                // Copy as the stored action passes straight to the copy below without prompting.
                if ( this.DefaultFileLinkAction == ConflictAction.NotSet )
                {
                    var p = new Dictionary<string, string>
                    {
                        [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForFileLink,
                        [Locale.Keys.NewItemID] = src.Id,
                        [Locale.Keys.ItemName] = src.Name
                    };

                    Job.WaitForResume( p );
                    if ( Job.Cancel )
                        return;
                    p = Job.Params;
                    if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip ) &&
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultLinkCopy ) ) )
                    {
                        throw new Exception( Locale.Jobs.JobWaitingError );
                    }

                    if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                    {
                        if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                            this.DefaultFileLinkAction = ConflictAction.Skip;
                        this.Size += src.Size;
                        return;
                    }

                    // Choosing LinkCopy with always-use stores Copy so later file links are copied
                    // without a prompt.
                    if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        this.DefaultFileLinkAction = ConflictAction.Copy;
                }

                // CopyFile increments NumFiles, so decrementing first leaves the link counted only
                // in NumLinks.
                this.NumFiles--;

                // Copies the link's source under the source's own name, not the link's name, into
                // the same destination folder.
                CopyFile( parent, src.Source, src.Source.Name, CKVersion.Zero );
            }
            catch ( DMSException err )
            {
                Logging.WriteException( err );
                throw;
            }
            catch ( Exception err )
            {
                Logging.WriteException( err );
                throw;
            }
        }

        /// <summary>
        /// Streams src into a new file like CopyFileIntern, with the same pipe, progress and retry
        /// handling, but always uses default edit options.
        /// </summary>
        public void CopyLinkIntern( BaseItem parent, BaseItem src, CKVersion srcVersion, string name )
        {
            long copied;
            while ( true )
            {
                copied = 0;
                var errMsg = string.Empty;
                try
                {
                    var pipe = new PipeStream( 524288 );
                    var proxy = new ProxyStream( pipe );
                    var startTime = DateTime.Now;
                    proxy.ReadCallback = delegate ( int bytes )
                    {
                        this.Size += bytes;
                        copied += bytes;
                        if ( ( DateTime.Now - startTime ).TotalMilliseconds > 200 )
                        {
                            this.UpdateProgress( src.Name );
                            startTime = DateTime.Now;
                        }
                    };
                    Exception err = null;
                    _dispatcher.BeginInvoke( (Action)delegate
                     {
                         try
                         {
                             src.Connection.ExtractToStream( Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, src, pipe );
                         }
                         catch ( Exception e )
                         {
                             err = e;
                             pipe.Close();
                         }
                     } );

                    var defaultMetadata = DMSConnection.GetDefaultMetadata( Helper.GetFolderInfo( parent ), name );
                    var retFile = parent.Connection.UploadNewFile( Window(), EnforceCreateVersion ? "" : parent.Id, proxy, name, defaultMetadata );
                    if ( EnforceCreateVersion )
                        TmpFiles.Add( retFile, parent.Id );

                    if ( err != null )
                    {
                        throw new InvalidOperationException( tr._( Locale.Errors.WriteError, err.Message ), err );
                    }

                    break;
                }
                catch ( Exception err )
                {
                    Logging.WriteException( err );
                    errMsg = err.Message;
                }
                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForUserInputCopyFileError,
                    [Locale.Keys.NewItemID] = src.Id
                };
                if ( srcVersion != CKVersion.Zero )
                    p[Locale.Keys.JobItemVersion] = srcVersion.ToString( 3 );
                p[Locale.Keys.NewItemName] = name;
                p[Locale.Keys.ItemParentID] = parent.Id;
                p[Locale.Keys.JobWaitingError] = errMsg;
                Job.WaitForResume( p );
                if ( Job.Cancel )
                {
                    break;
                }
                p = Job.Params;
                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                    ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                    && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRetry ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultRetry )
                {
                    this.Size -= copied;
                    continue;
                }

                break;
            }

            UpdateProgress( src.Name );
        }
        /// <summary>
        /// Replaces the content of the existing file dst with src under a lock on dst, repeating on
        /// Retry; after a failure the user can also choose Rename, which uploads a new file named
        /// newName beside dst instead.
        /// </summary>
        public void UpdateFile( BaseItem src, CKVersion srcVersion, BaseItem dst, string newName, FileSystemEditOptions opt = FileSystemEditOptions.Default )
        {
            long copied;
            while ( true )
            {
                var error = string.Empty;
                copied = 0;
                try
                {
                    // The lock is held for the whole transfer and released by the using block on
                    // success and on failure alike.
                    using ( dst.Connection.AcquireLock( dst.Id ) )
                    {
                        var pipe = new PipeStream( 524288 );
                        var proxy = new ProxyStream( pipe );
                        var startTime = DateTime.Now;
                        proxy.ReadCallback = delegate ( int bytes )
                        {
                            this.Size += bytes;
                            copied += bytes;
                            if ( ( DateTime.Now - startTime ).TotalMilliseconds > 200 )
                            {
                                this.UpdateProgress( src.Name );
                                startTime = DateTime.Now;
                            }
                        };
                        Exception err = null;
                        this._dispatcher.BeginInvoke( (Action)delegate
                         {
                             try
                             {
                                 src.Connection.ExtractToStream( Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, src, pipe );
                             }
                             catch ( Exception e )
                             {
                                 err = e;
                                 pipe.Close();
                             }
                         } );
                        try
                        {
                            // Reads the proxy until the extractor has written everything or has
                            // closed the pipe after an error.
                            dst.Connection.UpdateFile( Window(), dst.Id, proxy, opt );
                        }
                        finally
                        {
                            // The proxy is closed in finally so a failed update does not leave the
                            // stream open while the user is asked what to do.
                            proxy.Close();
                            proxy.Dispose();
                            proxy = null;
                        }

                        if ( err != null )
                        {
                            throw new InvalidOperationException( tr._( Locale.Errors.WriteError, err.Message ), err );
                        }
                    }

                    return;
                }
                catch ( Exception err )
                {
                    Logging.WriteException( err );
                    error = err.Message;
                }
                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForUserInputCopyFileError,
                    [Locale.Keys.NewItemID] = src.Id
                };

                if ( srcVersion != CKVersion.Zero )
                    p[Locale.Keys.JobItemVersion] = srcVersion.ToString( 3 );
                // ItemCurVersion receives the existing file's id here.
                p[Locale.Keys.ItemCurVersion] = dst.Id;
                p[Locale.Keys.ItemParentID] = dst.Parent.Id;
                p[Locale.Keys.NewItemName] = newName;
                p[Locale.Keys.JobWaitingError] = error;
                Job.WaitForResume( p );
                if ( Job.Cancel )
                {
                    break;
                }
                p = Job.Params;

                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                    ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                    && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRetry )
                    && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultRename ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                // Rename switches to a fresh upload into the existing file's parent folder and
                // returns without the final progress report of this method; CopyFileIntern sends
                // its own.
                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultRename )
                {
                    CopyFileIntern( dst.Parent, src, srcVersion, newName, opt );
                    return;
                }
                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultRetry )
                {
                    // Discards the bytes of the failed attempt before retrying, as in
                    // CopyFileIntern.
                    this.Size -= copied;
                    continue;
                }
                break;
            }

            UpdateProgress( src.Name );
        }

        /// <summary>
        /// Returns true when name is free among the files and folders of parent; otherwise returns
        /// false with the clashing item and a generated free name.
        /// </summary>
        public bool CanCreateEntry( BaseItem parent, string name, bool isFile, out BaseItem existingEntry, out string newName )
        {
            var entryName = name;
            existingEntry = null;
            newName = null;
            // Fetched without the cache so items created earlier in the same run are seen.
            var child = parent.Connection.GetItemsNonCached( parent, new Type[] { typeof(FileItem), typeof(FolderItem) }, true );
            // A null list is treated as an empty folder, so creation is allowed.
            if ( child == null )
                return true;

            // Names are compared ignoring case under the invariant culture, so "Report.TXT"
            // clashes with "report.txt".
            if ( Enumerable.All( child, ( a => !a.Name.Equals( entryName, StringComparison.InvariantCultureIgnoreCase ) ) ) )
                return true;

            foreach ( var item in child )
            {
                if ( item.Name.Equals( entryName, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    // The clashing item is cast to FileSystemEntryItem, so existingEntry is null
                    // when the match is of another type.
                    existingEntry = item as FileSystemEntryItem;
                    break;
                }
            }

            // isFile decides whether an extension is kept apart from the index, e.g. "a.txt"
            // becomes "a (2).txt" for a file.
            newName = GenNewName( entryName, isFile, child );

            return false;
        }

        /// <summary>
        /// True only for an existing FileItem that grants CredUpdateFileEx, is not locked by
        /// someone else and reports CanEdit; a null or non-file entry is never updatable.
        /// </summary>
        public bool CanUpdate( BaseItem existingEntry )
        {
            if ( existingEntry == null || !( existingEntry is FileItem ) )
            {
                return false;
            }
            var file = (FileItem) existingEntry;
            // Ensures the file's data is loaded before its credentials and lock state are read.
            Helper.EnsureHasData( file );
            var ci = existingEntry as ICredentialItem;
            // The item must expose credentials through ICredentialItem and include
            // CredUpdateFileEx.
            if ( ( ci == null ) || ( !ci.Credentials.Contains( Credential.CredUpdateFileEx ) ) )
                return false;
            // A lock is acceptable only when held by the current user.
            if ( ( file.Locked && !file.OwnLock ) || !file.CanEdit )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds "base (n)" plus the extension for files, starting from 2 or from one more than an
        /// index already in the name, and raises n until no existing item has that name, ignoring
        /// case under the current culture.
        /// </summary>
        public static string GenNewName( string name, bool isFile, IEnumerable<BaseItem> existingItems )
        {
            var regex = new Regex( Constants.RegExpNewName );
            var newName = string.Empty;
            var baseName = name;
            var ext = string.Empty;
            // For files the index goes between name and extension; folder names are used whole, so
            // "v1.0" as a folder becomes "v1.0 (2)".
            if ( isFile )
            {
                baseName = System.IO.Path.GetFileNameWithoutExtension( name );
                ext = System.IO.Path.GetExtension( name );
            }
            // Default start when the name has no index: "Report.txt" first tries "Report (2).txt".
            var num = 2;
            var match = regex.Match( baseName );
            // A name already ending in an index continues after it: "Report (4).txt" gives base
            // "Report" and starts at 5; a number too large for Int32 makes Convert.ToInt32 throw.
            if ( match.Success )
            {
                num = Convert.ToInt32( match.Groups[1].Value );
                baseName = match.Groups[2].Value;
                ++num;
            }

            int n;
            // Each pass tries one candidate; on a clash num rises and the loop repeats, and it
            // ends in the first pass with no clash. With "Report (2).txt" and "Report (3).txt"
            // present, the result is "Report (4).txt".
            do
            {
                n = num;
                newName = baseName + Constants.NewIndex + num + Constants.IndexEnd + ext;
                if ( existingItems != null )
                {
                    foreach ( var baseItem in existingItems )
                    {
                        // A null existingItems list accepts the first candidate.
                        if ( newName.Equals( baseItem.Name, StringComparison.CurrentCultureIgnoreCase ) )
                        {
                            ++num;
                            break;
                        }
                    }
                }
            } while ( n != num );

            return newName;
        }

        #region update
        /// <summary>
        /// Returns true when Tail grants CredUpdateFolderEx, prompting until it does; false when
        /// the user or a stored Skip skips it, or when the job is cancelled.
        /// </summary>
        public bool CheckDestination()
        {
            // Each pass uses the cached credentials of the current Tail; a Cancel answer removes
            // them so the next test fetches fresh ones.
            while ( GetCred( Tail ).Contains( Credential.CredUpdateFolderEx ) == false )
            {
                if ( this.DefaultCredAction == ConflictAction.Skip )
                {
                    return false;
                }
                var p = new Dictionary<string, string>
                {
                    [Locale.Keys.JobState] = Locale.Jobs.JobWaitingForDstItemNeedsPermission,
                    [Locale.Keys.ItemID] = Tail.Id,
                    [Locale.Keys.ItemPath] = CurrentDestinationPath
                };
                Job.WaitForResume( p );
                if ( Job.Cancel )
                    return false;
                p = Job.Params;
                if ( !p.ContainsKey( Locale.Keys.UserInputResult ) || (
                        ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultSkip )
                        && ( p[Locale.Keys.UserInputResult] != Locale.Jobs.EnumActionResultCancel ) ) )
                {
                    throw new Exception( Locale.Jobs.JobWaitingError );
                }

                if ( p[Locale.Keys.UserInputResult] == Locale.Jobs.EnumActionResultSkip )
                {
                    if ( p.ContainsKey( Locale.Jobs.JobWaitingResultAlwaysUse ) )
                        this.DefaultCredAction = ConflictAction.Skip;
                    return false;
                }

                // Removed so the loop test fetches current credentials for the destination folder.
                CredentialCache.Remove( Tail.Id );
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Completes an EnforceCreateVersion run by passing the held uploads on with their intended
        /// parents; it does nothing when the flag is off or nothing was uploaded.
        /// </summary>
        internal void DoFinish( BaseItem parent, IProgressParentWindow pwin )
        {
            // The null-conditional on TmpFiles with the comparison to true treats an empty map the
            // same as none.
            if ( EnforceCreateVersion && TmpFiles?.Any() == true )
            {
                var flags = BgJobs.UploadFlags.None;
                flags |= BgJobs.UploadFlags.EnforceCreateVersion | BgJobs.UploadFlags.VersionWithoutDialog;
                // Versioning is requested without a dialog; a false result removes every held
                // upload from the connection.
                if ( !BgJobs.DoVersionArchiveOCR( pwin, parent, TmpFiles.Keys.ToArray(), flags, TmpFiles ) )
                {
                    parent.Connection.DeleteEntries(TmpFiles.Select(a => a.Key).ToArray());
                }
                // Cleared in both outcomes so a second call does not process the same uploads
                // again.
                TmpFiles.Clear();
            }
        }

        #region UI
        /// <summary>
        /// Sends the current paths, counters and sizes to the job; used after each item and,
        /// throttled, during transfers.
        /// </summary>
        public void UpdateProgress( string currentElement )
        {
            var args = new Dictionary<string, string>
            {
                [Locale.Keys.JobProgressCurPath] = CurrentPath,
                [Locale.Keys.JobProgressCurElem] = currentElement,
                [Locale.Keys.JobProgressSrcPath] = _srcPath,
                [Locale.Keys.JobProgressDstPath] = _dstPath,
                [Locale.Keys.JobProgressNumFiles] = this.NumFiles.ToString(),
                [Locale.Keys.JobProgressNumFolders] = this.NumFolders.ToString(),
                [Locale.Keys.JobProgressNumLinks] = this.NumLinks.ToString(),
                [Locale.Keys.JobProgressSize] = this.Size.ToString(),
                [Locale.Keys.JobProgressTotalFiles] = this.TotalFiles.ToString(),
                [Locale.Keys.JobProgressTotalFolders] = this.TotalFolders.ToString(),
                [Locale.Keys.JobProgressTotalLinks] = this.TotalLinks.ToString(),
                [Locale.Keys.JobProgressTotalSize] = this.TotalSize.ToString(),
            };

            // Each item counts as 100 units on top of its bytes: 2 folders, 3 files and 1000 bytes
            // copied give 1500; 10 items and 50000 bytes in total give 51000.
            var num = ( this.NumFolders + this.NumFiles + this.NumLinks ) * 100 + this.Size;
            var tot = ( this.TotalFolders + this.TotalFiles + this.TotalLinks ) * 100 + this.TotalSize;
            Job.NotifyProgress( num, tot, Locale.Jobs.EnumJobStateRunning, args );
        }
        #endregion

        #region Properties
        public string SourcePath { get => _srcPath; set => _srcPath = value; }
        public string DestinationPath { get => _dstPath; set => _dstPath = value; }
        /// <summary>
        /// Running count of bytes copied or credited for skipped items; lowered again by the bytes
        /// of failed attempts before a retry.
        /// </summary>
        public long Size { get => _size; set => _size = value; }
        public int NumFolders { get => _folderCount; set => _folderCount = value; }
        public int NumFiles { get => _fileCount; set => _fileCount = value; }
        public int NumLinks { get => _linkCount; set => _linkCount = value; }
        public long TotalSize { get => _totalSize; set => _totalSize = value; }
        /// <summary>
        /// Read-only property, but the dictionary itself is shared and changed by uploads and
        /// DoFinish.
        /// </summary>
        public Dictionary<string, string> TmpFiles { get => _tmpFiles; }
        /// <summary>
        /// Must be set before the run starts, since each upload reads it to choose between a direct
        /// upload and a held one.
        /// </summary>
        public bool EnforceCreateVersion { get => _enforceCreateVersion; set => _enforceCreateVersion = value; }
        public int TotalFolders { get => _totalFolders; set => _totalFolders = value; }
        public int TotalFiles { get => _totalFiles; set => _totalFiles = value; }
        public int TotalLinks { get => _totalLinks; set => _totalLinks = value; }
        /// <summary>
        /// Caller-settable before a run to answer name clashes without prompts; the copy methods
        /// overwrite it when the user picks always-use.
        /// </summary>
        public ConflictAction DefaultAction { get => _defaultAction; set => _defaultAction = value; }
        public ConflictAction DefaultFolderUpdAction { get => _defaultFolderUpdAction; set => _defaultFolderUpdAction = value; }
        public ConflictAction DefaultUpdAction { get => _defaultUpdAction; set => _defaultUpdAction = value; }
        public ConflictAction DefaultCredAction { get => _defaultCredAction; set => _defaultCredAction = value; }
        public ConflictAction DefaultFolderLinkAction { get => _defaultFolderLinkAction; set => _defaultFolderLinkAction = value; }
        public ConflictAction DefaultFileLinkAction { get => _defaultFileLinkAction; set => _defaultFileLinkAction = value; }
        /// <summary>
        /// Applied only to the first folder created by EnterContainer in a run.
        /// </summary>
        public FileSystemEditOptions DestinationOptions { get => _destOptions; set => _destOptions = value; }
        #endregion
    }
}
