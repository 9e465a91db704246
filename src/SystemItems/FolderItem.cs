/*
 * Folder node in the server tree: the entry snapshot from the base class is enriched by a lazily
 * fetched FolderInfo that supplies dates, users, path, credentials and folder flags. Display
 * getters such as StateString, Date and UserString start a background fetch and return a
 * placeholder until it lands, while flags like CreateVersionCreate and GotoPath fetch
 * synchronously. Background fetches share one in-flight task, and a failure timestamp blocks new
 * background fetches for 30 seconds. Credentials are cached in a set that is refilled in place
 * from fetched info, and that set drives the permission checks and the save action offered by
 * GetExternalActions.
 */
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection;
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.SME.GUI;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Collections;
using System.Threading.Tasks;
using System.IO;
using ScanGui;
using MelnoTec.DMS.Classification;

namespace TorroNix.SystemItems
{
    internal class FolderItem : FileSystemEntryItem, IActionItem, ICredentialItem
    {
        /// <summary>
        /// GuidPath seen at the last credential merge or fetch; lets ParentItemIds work before
        /// m_info arrives and lets SetDataInfo detect a move.
        /// </summary>
        private string m_lastGuidPath;
        private FolderInfo m_info;
        /// <summary>
        /// In-flight background fetch; UpdateInfoAsync hands it back instead of starting a second
        /// request.
        /// </summary>
        private Task<FolderInfo> m_fetchActive;
        /// <summary>
        /// Time of the last failed fetch; DateTime.MinValue marks a cancelled fetch, which
        /// FetchFailed and the 30-second backoff treat as expired while LoadFailed still reports
        /// it.
        /// </summary>
        private DateTime? m_fetchFailed;
        private HashSet<Credential> m_credentials;
        private HashSet<string> m_parentItemIds;
        private List<IExtAction> m_actions;
        public FolderItem(TorroNix.SystemConnection conn, MelnoTec.DMS.Connection.Types.FileSystemEntry fi)
            : base(conn, fi)
        {
            Type = MelnoTec.Common.tr._("folder");
            IconName = "ck-folder";
        }
        public override string Name
        {
            get
            {
                return m_name;
            }
        }
        public override void SetName(IParentWindow pwin, string value)
        {
            // The comparison uses the trimmed value, but the value stored below is the untrimmed
            // one.
            if (value.Trim() != m_name)
            {
                if (!IgnorePropertyChanges)
                {
                    // A rejected name shows an error box and leaves the current name unchanged; a
                    // refused server rename also leaves it unchanged.
                    if (!MelnoTec.Common.UtilityFunctions.ValidFileSystemName(value))
                    {
                        TorroNix.Message.ErrorBox(pwin, MelnoTec.Common.tr._("invalid_foldername_description"));
                        return;
                    }
                    if (!TorroNix.BgJobs.RenameItem(pwin, this, value, false))
                    {
                        return;
                    }
                }
                m_name = value;
                OnPropertiesChanged("Name");
            }
        }
        public long Size => 0L;

        public override string StateString
        {
            get
            {
                if (m_info == null)
                {
                    UpdateInfo(true);
                    // An error is shown only when a failure is recorded and no fetch is still
                    // running; during a retry the cell stays empty.
                    if (m_fetchFailed.HasValue && (m_fetchActive?.IsCompleted ?? true))
                    {
                        return MelnoTec.Common.tr._("loading_error");
                    }
                    return string.Empty;
                }
                if (Locked && !OwnLock)
                {
                    return MelnoTec.Common.tr._("locked_by_another_user");
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Loads synchronously if needed; returns false when the load fails and DataInfo stays null.
        /// </summary>
        public bool HasDatevFields
		{
            get
            {
                if (DataInfo == null)
                    UpdateInfo(false);

                // Each mandatory field must appear in DataInfo.Fields; a missing DataInfo makes
                // every term false.
                bool result = true;

                foreach (string item in DatevGlobals.MandatoryFields)
                    result &= DataInfo?.Fields.Any(p => p.FieldId == item) ?? false;

                return result;
            }
        }

        public FolderInfo DataInfo => m_info;
		public HashSet<Credential> Credentials
        {
            get
            {
                try
                {
                    // The local copy is read once, so the null check and the return see one
                    // reference.
                    HashSet<Credential> m_credentials = this.m_credentials;
                    if (m_credentials == null)
                    {
                        // Waits at most one second for the fetch; on timeout m_info may still be
                        // null and the merge yields an empty set.
                        if (m_info == null)
                            UpdateInfoAsync().Wait(1000);
                        // Merging also assigns the field, so the next read takes the cached
                        // branch.
                        m_credentials = MergeCredentialsSafe(m_info?.Credentials);
                    }
                    else if (m_info == null)
                        UpdateInfo(true);
                    return m_credentials;
                }
                catch (Exception ex)
                {
                    // Any failure, including one surfacing from Wait, is logged and reported as no
                    // credentials, which turns the checks built on this set false.
                    MelnoTec.Common.Logging.WriteException(ex);
                    return new HashSet<Credential>();
                }
            }
        }

		public HashSet<Credential> ParentCredentials
        {
            get
            {
                // A parent that does not carry credentials yields an empty set.
                return (Parent as ICredentialItem)?.Credentials ?? new HashSet<Credential>();
            }
        }
		public HashSet<string> ParentItemIds
        {
            get
            {
                // With no path known yet an uncached empty set is returned, so a later call can
                // still build and cache the real one.
                if ((m_info == null) && (m_lastGuidPath == null))
                {
                    return new HashSet<string>();
                }
                if (m_parentItemIds == null)
                {
                    if (m_info != null)
                    {
                        // Splitting on backslashes drops empty segments: a GuidPath of \a\b gives
                        // {a, b}, and the two adds below make it {a, b, ck-folder, Id}.
                        m_parentItemIds = new HashSet<string>(m_info.GuidPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    else
                    {
                        m_parentItemIds = new HashSet<string>(m_lastGuidPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    m_parentItemIds.Add("ck-folder");
                    m_parentItemIds.Add(Id);
                }
                return m_parentItemIds;
            }
        }

		public void SetCredentials(IEnumerable<Credential> creds)
        {
            MergeCredentialsSafe(creds);
        }
        /// <summary>
        /// Refills the existing set in place rather than replacing it, so callers holding the set
        /// from Credentials see the new contents; a null input empties it. Also records the current
        /// GuidPath for later move detection.
        /// </summary>
        private HashSet<Credential> MergeCredentialsSafe(IEnumerable<Credential> creds)
        {
            var c = creds ?? Enumerable.Empty<Credential>();
            var r = m_credentials;
            if (r == null)
                m_credentials = r = new HashSet<Credential>(c);
            else
            {
                r.Clear();
                r.UnionWith(c);
            }
            if (m_info != null)
            {
                m_lastGuidPath = m_info.GuidPath;
            }
            return r;
        }
        public void UpdateCredentials()
        {
            m_credentials = null;
            UpdateInfo(true);
        }
        public void SetDataInfo(MelnoTec.DMS.Connection.Types.FolderInfo info)
        {
            // Installing new info resets the failure mark; cached credentials are dropped when the
            // info carries its own or when the GuidPath differs from the last one seen, and a
            // changed path also drops the cached parent ids.
            lock (this)
            {
                m_fetchFailed = null;
                m_info = info;
                if (m_info.Credentials != null)
                {
                    m_credentials = null;
                }
                if ((m_lastGuidPath != null) && (m_lastGuidPath != m_info.GuidPath))
                {
                    m_credentials = null;
                    m_parentItemIds = null;
                }
            }
        }
		public override DateTime? Date
        {
            get
            {
                // The field is read once into a local so a concurrent fetch cannot swap it between
                // the null check and its use.
                var m_info = this.m_info;
                if (m_info == null)
                {
                    UpdateInfo(true);
                    return null;
                }
                // Another user's lock shows the lock time instead of the folder's dates; otherwise
                // Modified is preferred and Created is the fallback.
                if (Locked && !OwnLock)
                {
                    return LockTimestamp;
                }
                return m_info.Modified ?? m_info.Created;
            }
        }
		public override string DateString
        {
            get
            {
                if (m_info == null)
                {
                    UpdateInfo(true);
                    return string.Empty;
                }
                DateTime? date = Date;
                // Info not loaded yields an empty string; info loaded without any date yields
                // null.
                if (!date.HasValue)
                {
                    return null;
                }
                return date.Value.ToShortDateString() + @" " + date.Value.ToShortTimeString();
            }
        }

        public override void Update()
        {
            // Dropping the info makes the next display getter fetch it again.
            m_info = null;
            base.Update();
        }

        public override string UserString
        {
            get
            {
                var m_info = this.m_info;
                if (m_info == null)
                {
                    UpdateInfo(true);
                    return string.Empty;
                }
                // Same precedence as Date: lock holder first, then the modifier, then the creator
                // when the folder was never modified.
                if (Locked && !OwnLock)
                {
                    return LockInfo.LockedBy;
                }
                if (!m_info.Modified.HasValue)
                {
                    return m_info.CreatedBy;
                }
                return m_info.ModifiedBy;
            }
        }

		public string DisplayPath
        {
            get
            {
                var m_info = this.m_info;
                if (m_info == null)
                {
                    UpdateInfo(true);
                    return string.Empty;
                }
                if (m_info != null)
                    return $"{m_info.Path}{Path.DirectorySeparatorChar}{m_info.Name}";
                return string.Empty;
            }
        }
		public bool HasInfo => m_info != null;

		public bool FetchFailed
        {
            get
            {
                if (m_fetchFailed.HasValue)
                {
                    // A failure older than 30 seconds no longer counts; a cancelled fetch, stamped
                    // with DateTime.MinValue, never counts here.
                    return (DateTime.Now - m_fetchFailed.Value).TotalSeconds < 30;
                }
                return false;
            }
        }
		public void UpdateInfo(bool async)
        {
            // The returned task is not awaited; callers learn of the result through the
            // property-change notification.
            if (async)
            {
                UpdateInfoAsync();
                return;
            }
            try
            {
                // The synchronous path does not consult the 30-second backoff or the in-flight
                // task and always queries the server.
                lock (this)
                {
                    m_info = Connection.GetFolder(Id);
                    m_fetchFailed = null;
                }
                // The notification is raised only on success; a failure just records its time.
                OnPropertiesChanged();
            }
            catch (Exception)
            {
                m_fetchFailed = DateTime.Now;
            }
        }
        public Task<FolderInfo> UpdateInfoAsync()
        {
            Task<FolderInfo> t = null;
            lock (this)
            {
                // A running fetch is shared, so several getters firing at once cause one server
                // request.
                if (m_fetchActive?.IsCompleted == false)
                {
                    return m_fetchActive;
                }
                // Within 30 seconds of a failure, a completed task holding null is returned
                // instead of a new request.
                if (m_fetchFailed.HasValue && (DateTime.Now - m_fetchFailed.Value).TotalSeconds < 30)
                {
                    return Task.FromResult<FolderInfo>(null);
                }
                t = m_fetchActive = Connection.GetFolderAsync(Id);
            }
            // The continuation runs whether the fetch succeeded, faulted or was cancelled, and
            // always clears m_fetchActive so the next call may start again.
            return t.ContinueWith(t_ =>
            {
                lock (this)
                {
                    if (t_.IsCompleted && !t_.IsFaulted && !t_.IsCanceled)
                    {
                        m_info = t_.Result;
                        m_fetchFailed = null;
                        // Recording GuidPath here keeps ParentItemIds and move detection working
                        // after Update clears m_info.
                        m_lastGuidPath = m_info.GuidPath;
                        if (m_info.Credentials != null)
                        {
                            // Credentials present in the info refill the shared set; absent ones
                            // leave the cached set as it was.
                            SetCredentials(m_info.Credentials);
                        }
                    }
                    else if (t_.IsCanceled)
                    {
                        m_info = null;
                        // Cancellation is stamped with DateTime.MinValue: the backoff test sees it
                        // as long expired, so the next call retries at once, yet LoadFailed still
                        // reports a failure until then.
                        m_fetchFailed = DateTime.MinValue;
                    }
                    else
                    {
                        // A fault keeps the previous m_info and starts the 30-second backoff.
                        m_fetchFailed = DateTime.Now;
                    }
                    m_fetchActive = null;
                }
                OnPropertiesChanged();
                return m_info;
            });
        }

        public override bool LoadFailed
        {
            get
            {
                // Failure is reported only once no fetch is running; a pending retry hides it.
                if (m_fetchFailed.HasValue && (m_fetchActive?.IsCompleted ?? true))
                {
                    return true;
                }
                return base.LoadFailed;
            }
            set
            {
                base.LoadFailed = value;
            }
        }

		private bool HasPermission(Credential c)
        {
            return Credentials.Contains(c);
        }

		private bool ParentHasPermission(Credential c)
        {
            ICredentialItem cparent = Parent as ICredentialItem;
            if (cparent == null)
                return false;
            return cparent.Credentials.Contains(c);
        }
        public string FileId => Id;

		public string FileName => null;

		public CKVersion Version => CKVersion.Zero;

		public byte[] Hash => null;

		public bool IsVersion => false;

        public bool CanOpen => false;
		public bool CanEdit => false;
		public bool CanDatevExport => false;
		public bool CanCreateVersion => false;
		public bool CanArchive => false;
        public bool CanRevertTo => false;

        /// <summary>
        /// Delete, destroy, read-info and rename rights come from the parent folder's credentials,
        /// not this folder's.
        /// </summary>
        public bool CanDelete => ParentHasPermission(Credential.Delete);

        /// <summary>
        /// Destroy also needs the server-side destroy action in the connection configuration.
        /// </summary>
        public bool CanDestroy => Connection?.Configuration != null && Helper.HasPermission(Connection.Configuration, DMSConnection.DESTROY_ACTION) && ParentHasPermission(Credential.Destroy);

        public bool CanReadInfo => ParentHasPermission(Credential.Read);

        public bool CanCheckout => false;
		/// <summary>
		/// Renaming is blocked by another user's lock but not by an own lock.
		/// </summary>
		public bool CanRename => (!Locked || OwnLock) && ParentHasPermission(Credential.Update);

        public bool CanStopCheckout => false;

        public bool CanUpdateCheckout => false;

        /// <summary>
        /// When the folder creates a version on create, adding files also needs Release;
        /// CreateVersionCreate may load the info synchronously.
        /// </summary>
        public bool CanAddFiles => Credentials.Contains(Credential.Create) && (!CreateVersionCreate || Credentials.Contains(Credential.Release));

        public bool CanLinkTo => Helper.HasPermission(Connection.Configuration, DMSConnection.SUPPORTS_LINKS) && Credentials.Contains(Credential.Read);
		public GotoPath GotoPath
        {
            get
            {
                // Loads synchronously because the path needs GuidPath; a failed load yields null.
                if (this.m_info == null)
                    UpdateInfo(false);
                var m_info = this.m_info;
                if (m_info == null)
                {
	                return null;
                }
                GotoPath g = new GotoPath();
                g.Server = Connection;
                // GuidPath segments plus the folder's own id form the structure path, for example
                // \r\a with Id f gives [r, a, f].
                List<string> elems = new List<string>(m_info.GuidPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                elems.Add(Id);
                g.StructurePath = elems.ToArray();
                g.ContentPath = null;
                return g;
            }
        }
		public bool IsFavorite => CanBeFavorite && Connection.Favorites.ItemIds.Contains(Id);

		public bool CanBeFavorite => Helper.HasPermission(Connection.Configuration, "CanBeFavorite");

        public bool AlertUserOnChange => false;

        public bool CreateVersionCreate
        {
            get
            {
                // This flag and the two below load synchronously when the info is missing and read
                // as false if the load fails.
                if (DataInfo == null)
                    UpdateInfo(false);
                return DataInfo?.CreateVersionCreate ?? false;
            }
        }

		public bool CreateVersionCheckin
        {
            get
            {
                if (DataInfo == null)
                    UpdateInfo(false);

                return DataInfo?.CreateVersionCheckin ?? false;
            }
        }

		public bool AutomaticOCR
        {
            get
            {
                if (DataInfo == null)
                    UpdateInfo(false);

                return DataInfo?.AutomaticOCR ?? false;
            }
        }

		public bool CanAlertUserOnChange => false;

        public bool HasFileDeps(bool forEdit)
        {
            return false;
        }

        public FileGroupList GetDeps(bool forEdit)
        {
            return null;
        }

		public DateTime? Created => m_info?.Created;

		public string CreatedBy => m_info?.CreatedBy;

		public override void CheckPathElementChange(string id)
        {
            FolderInfo m_info = this.m_info;
            if (m_info == null)
            {
                return;
            }
            // A plain substring test on GuidPath: when the changed id occurs in the path, the info
            // is refetched in the background.
            if (m_info.GuidPath.Contains(id))
            {
                UpdateInfo(true);
            }
        }
		public async override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Each view mode asks the connection for different item types; the content-view
            // structure has no children.
            if (mode == ViewMode.ActionStructure)
            {
                return await Connection.GetItems(this, new Type[] { typeof(FolderItem) });
            }
            else if (mode == ViewMode.ContentViewStructure)
            {
                return EmptyList;
            }
            else if (mode == ViewMode.ContentView)
            {
                return await Connection.GetItems(this, new Type[] { typeof(FileItem), typeof(FolderItem), typeof(VirtualFolderItem), typeof(FileLinkItem), typeof(FolderLinkItem) });
            }
            else
            {
                return await Connection.GetItems(this, new Type[] { typeof(FolderItem), typeof(VirtualFolderItem) });
            }
        }

		public override bool HasChildren(ViewMode mode)
        {
            if (mode == ViewMode.ContentView)
            {
                // Content view counts files and containers, the structure modes count only
                // containers, and any other mode reports none.
                return (NumChildren + NumContainers) > 0;
            }
            else if (mode == ViewMode.StructureView)
            {
                return NumContainers > 0;
            }
            else if (mode == ViewMode.ActionStructure)
            {
                return NumContainers > 0;
            }
            return false;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            // Action structure shows only real folders, structure view also shows virtual folders,
            // and content view shows everything.
            if (mode == ViewMode.ActionStructure)
                return item is FolderItem;
            else if (mode == ViewMode.StructureView)
                return (item is FolderItem) || (item is VirtualFolderItem);
            else if (mode == ViewMode.ContentView)
                return true;
            return false;
        }

        /// <summary>
        /// Folders and folder links share sort level 500; file links use 1000.
        /// </summary>
        protected override uint SortLevel => 500;

        public override Task<IEnumerable<IExtAction>> GetExternalActions()
        {
            // An empty list is rebuilt on the next call; once the save action is added, a later
            // change in CanAddFiles does not update the cached list.
            if (m_actions == null || m_actions.Count == 0)
            {
                m_actions = new List<IExtAction>();
                // CanAddFiles reads Credentials, which may wait up to a second for the folder info
                // on first use.
                if (CanAddFiles)
                {
                    m_actions.Add(new FolderSaveAction(this));
                }
            }
            return Task.FromResult<IEnumerable<IExtAction>>(m_actions);
        }

    }
}
