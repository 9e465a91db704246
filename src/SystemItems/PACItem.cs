using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// TreeView Item for PAC
    /// </summary>
    internal class PACItem : BaseItem, ICredentialItem, IActionItem
    {
        /// <summary>
        /// Shared child list, built lazily and cleared on session change, session loss, dropped
        /// caches or release of the last reference.
        /// </summary>
        private PacItemsInfo m_items;
        /// <summary>
        /// Static, so it is shared across all server roots.
        /// </summary>
        private static bool m_editing;
        /// <summary>
        /// Credentials of this item
        /// </summary>
        private HashSet<Credential> m_credentials;
        /// <summary>
        /// List of external actions
        /// </summary>
        private List<IExtAction> m_actions;
        /// <summary>
        /// Same instance on every call; it starts with the single id "PAC".
        /// </summary>
        private HashSet<string> m_parentItemIds = new HashSet<string>(new[] { "PAC" });

        public PACItem(SystemConnection conn)
            : base(conn, "PAC")
        {
            // The icon marks whether the connection is logged in, and is refreshed on every
            // session event.
            IconName = Connection.Status == ConnectionStatus.LoggedIn ? "images/vsoFolder.ico" : "images/vsoPAC.ico";
            NumContainers = 1;
            NumChildren = 0;
            // Handlers are never removed here, so the connection keeps this item alive.
            conn.NewSession += new EventHandler(NewSession);
            conn.SessionLost += new EventHandler<SessionLostEventArgs>(conn_SessionLost);
            conn.CachesDropped += Conn_CachesDropped;
        }

        private void Conn_CachesDropped(object sender, EventArgs e)
        {
            // Only the reference is dropped; collections still held by callers are disposed
            // through ReleaseItems.
            this.m_items = null;
        }

        private void NewSession(object sender, EventArgs e)
        {
            // only used for logout; normal login is done with changing connection name
            IconName = Connection.Status == ConnectionStatus.LoggedIn ? "images/vsoFolder.ico" : "images/vsoPAC.ico";
            // Clearing the cache and raising a structure change makes the tree reload children for
            // the new session state.
            m_items = null;
            OnStructureChanged();
        }

        private void conn_SessionLost(object sender, SessionLostEventArgs e)
        {
            // only used for logout; normal login is done with changing connection name
            IconName = Connection.Status == ConnectionStatus.LoggedIn ? "images/vsoFolder.ico" : "images/vsoPAC.ico";
            m_items = null;
            OnStructureChanged();
        }

        public override string Name
        {
            get
            {
                // Name and Uri are read under the connection lock, the same lock SetName uses.
                lock (Connection)
                    return Connection.Name;
            }
        }

        /// <summary>
        /// Set new Name for Item (Renaming)
        /// </summary>
        /// <param name="value"></param>
        public override void SetName(IParentWindow pwin, string value)
        {
            // Any failure while renaming is swallowed, so the name simply stays as it was.
            try
            {
                var conn = Connection;
                // Renaming is ignored while disconnected.
                if (conn == null || !conn.Connected) return;
                if (string.IsNullOrEmpty(value))
                {
                    Message.ErrorBox(pwin, tr._("The server name cannot be empty."));
                    return;
                }
                lock (conn)
                    conn.Name = value;
            }
            catch { }
        }

        /// <summary>
        /// Size of the file 
        /// </summary>
        public long Size
        {
            get { return 0; }
        }

        /// <summary>
        /// Cached informations
        /// </summary>
        public override string LabelString
        {
            get
            {
                lock (Connection)
                {
                    if (!string.IsNullOrEmpty(Connection.Uri))
                        return "<Connection uri=\"" + new Uri(Connection.Uri).LocalPath + "\"/>";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Hotfix solution for not updated pac name in parent case.
        /// </summary>
        public static bool Editing { get => m_editing; set => m_editing = value; }

        /// <summary>
        /// The lockId for the LockId collection
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes by connection id only; equal items share an id, so this matches Equals.
            return Connection.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // Two roots are equal when the connection type, URI and id all match.
            if (obj.GetType() == this.GetType() && obj is PACItem)
                return ((PACItem)obj).Connection.GetType() == this.Connection.GetType()
                    && ((PACItem)obj).Connection.Uri == this.Connection.Uri
                    && ((PACItem)obj).Connection.Id == this.Connection.Id;

            return base.Equals(obj);
        }

        #region ICredentialItem

        public HashSet<Credential> Credentials 
        {
            get
            {
                try
                {
                    // Loading the first result into m_credentials keeps one set instance for later
                    // merges; a failed load is logged and returns an empty set that is not stored.
                    return m_credentials ?? MergeCredentialsSafe(this.Connection.GetCredentials(this.Id));
                }
                catch(Exception ex)
                {
                    Logging.WriteException(ex);
                    return new HashSet<Credential>();
                }
            }
        }

        public HashSet<Credential> ParentCredentials { get { return this.Credentials; } }

        public void SetCredentials(IEnumerable<Credential> creds)
        {
            MergeCredentialsSafe(creds);
        }

        /// <summary>
        /// Update credentials list by updating existing hash set
        /// This is important for the structure view data source
        /// </summary>
        /// <param name="creds">New credentials</param>
        /// <returns>Current credentials instance updated and stored</returns>
        private HashSet<Credential> MergeCredentialsSafe(IEnumerable<Credential> creds)
        {
            // Null input is treated as no credentials.
            var currCreds = creds ?? Enumerable.Empty<Credential>();
            var mycreds = m_credentials;
            if (mycreds == null)
                m_credentials = mycreds = new HashSet<Credential>(currCreds);
            else
            {
                // Refilled in place so views holding this set see the new contents.
                mycreds.Clear();
                mycreds.UnionWith(currCreds);
            }
            return mycreds;
        }


        #endregion

        #region IParentItemId
        public HashSet<string> ParentItemIds
        {
            get { return m_parentItemIds; }
        }
        #endregion

        /// <summary>
        /// Reset credentials to not have any
        /// </summary>
        public void UpdateCredentials()
        {
            // The next Credentials read reloads from the connection into a new set.
            this.m_credentials = null;
        }

        #region IActionItem

        /// <summary>
        /// Id of parent folder of file in current version (if empty its the virtual root folder)
        /// </summary>
        public string ParentId
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Id of file (not a version)
        /// </summary>
        public string FileId
        {
            get { return this.Id; }
        }

        /// <summary>
        /// Filename
        /// </summary>
        public string FileName
        {
            get { return null; }
        }

        /// <summary>
        /// Version 
        /// </summary>
        public CKVersion Version
        {
            get { return CKVersion.Zero; }
        }

        /// <summary>
        /// Hash of version 
        /// </summary>
        public byte[] Hash
        {
            get { return null; }
        }

        /// <summary>
        /// is this a version 
        /// </summary>
        public bool IsVersion
        {
            get { return false; }
        }

        /// <summary>
        /// This is not a user item, so it cannot be a favorite.
        /// </summary>
        public bool IsFavorite
        {
            get { return false; }
        }

        /// <summary>
        /// Alert user on changes
        /// </summary>
        public bool AlertUserOnChange
        {
            get { return false; }
        }

        /// <summary>
        /// Can create a version on create
        /// </summary>
        public bool CreateVersionCreate
        {
            get { return false; }
        }

        /// <summary>
        /// Can create a version on checkin
        /// </summary>
        public bool CreateVersionCheckin
        {
            get { return false; }
        }

        /// <summary>
        /// Automatic OCR
        /// </summary>
        public bool AutomaticOCR
        {
            get { return false; }
        }

        /// <summary>
        /// open a version 
        /// </summary>
        public bool CanOpen
        {
            get { return false; }
        }

        /// <summary>
        /// export a version to DATEV
        /// </summary>
        public bool CanDatevExport
        {
            get { return false; }
        }

        /// <summary>
        /// rename a version 
        /// </summary>
        public bool CanRename
        {
            get { return true; }
        }

        /// <summary>
        /// update a version 
        /// </summary>
        public bool CanEdit
        {
            get { return false; }
        }

        /// <summary>
        /// create new version by uploading new content 
        /// </summary>
        public bool CanCreateVersion
        {
            get { return false; }
        }

        /// <summary>
        /// archive a version 
        /// </summary>
        public bool CanArchive
        {
            get { return false; }
        }

        /// <summary>
        /// revert file to this version (creates a new version with content of this version)
        /// </summary>
        public bool CanRevertTo
        {
            get { return false; }
        }

        /// <summary>
        /// delete a version 
        /// </summary>
        public bool CanDelete
        {
            get { return false; }
        }

        /// <summary>
        /// destroy a version 
        /// </summary>
        public bool CanDestroy
        {
            get { return false; }
        }

        /// <summary>
        /// check out a version 
        /// </summary>
        public bool CanCheckout
        {
            get { return false; }
        }

        /// <summary>
        /// stop checkout of a version 
        /// </summary>
        public bool CanStopCheckout
        {
            get { return false; }
        }

        /// <summary>
        /// update checkout of a version 
        /// </summary>
        public bool CanUpdateCheckout
        {
            get { return false; }
        }

        /// <summary>
        /// set/drop favorite flag 
        /// </summary>
        public bool CanBeFavorite
        {
            get { return false; }
        }

        /// <summary>
        /// set/drop alert flag 
        /// </summary>
        public bool CanAlertUserOnChange
        {
            get { return false; }
        }

        /// <summary>
        /// add files 
        /// </summary>
        public bool CanAddFiles
        {
            get { return true; }
        }

        /// <summary>
        /// Read information like vault or DAV
        /// </summary>
        public bool CanReadInfo
        {
            get { return true; }
        }

        /// <summary>
        /// Link
        /// </summary>
        public bool CanLinkTo
        {
            get { return false; }
        }


        /// <summary>
        /// GotoPath for selection of this item after navigation to parent
        /// </summary>
        public GotoPath GotoPath
        {
            get { return new GotoPath() { Server = this.Connection, StructurePath = null, ContentPath = null }; }
        }

        /// <summary>
        /// Whether this item has dependend files
        /// </summary>
        public bool HasFileDeps(bool forEdit)
        {
            return false;
        }


        /// <summary>
        /// Get a list of referenced files (might have multiple groups)
        /// </summary>
        public FileGroupList GetDeps(bool forEdit)
        {
            return null;
        }
        #endregion


        /// <summary>
        /// Get list of files and folders contained by this folder
        /// </summary>
        public override async Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // A disconnected server lists no children.
            if (!Connection.Connected)
                return BaseItem.EmptyList;

            if (mode == ViewMode.ContentViewStructure)
            {
                return BaseItem.EmptyList;
            }
            else if (mode == ViewMode.ActionStructure)
            {
                // Action structure gets folders only and bypasses the shared cache.
                return await Connection.GetItems(this, new Type[] { typeof(FolderItem) }, false);
            }
            else
            {
                IBaseItemCollection filertItems = null;
                // Loading happens outside the lock, so concurrent calls may load twice; only the
                // first result is kept.
                if (m_items == null)
                {
                    filertItems = await Connection.GetItems(this, new Type[] { typeof(FileItem), typeof(FolderItem), typeof(VirtualFolderItem), typeof(FileLinkItem), typeof(FolderLinkItem) }, false);
                }
                PacItemsInfo items;
                lock (this)
                {
                    // recheck because of thread syncroneous assignment
                    if (m_items == null)
                    {
                        // If another caller cleared the cache after this one skipped loading, null
                        // is returned instead of a list.
                        if (filertItems == null) return null;
                        m_items = new PacItemsInfo();
                        m_items.Items = new CompositeBaseItemCollection();
                        m_items.Header = new System.Collections.ObjectModel.ObservableCollection<BaseItem>();
                        // Checkouts always comes first; favorites is added at index 1 only with a
                        // favorites get or set permission.
                        m_items.Header.Insert(0, Connection.CheckoutsRootItem);
                        if (Helper.HasPermission(Connection.Configuration, CKPermission.CkService_GetFavorites) ||
                            Helper.HasPermission(Connection.Configuration, CKPermission.CkService_SetFavorites))
                            m_items.Header.Insert(1, Connection.FavoritesRootItem);
                        m_items.Items.AddCollection(m_items.Header);
                        m_items.Items.AddItemCollection(filertItems);
                    }
                    // Every returned wrapper holds one reference and releases it when disposed;
                    // the last release disposes the list.
                    m_items.ReferenceCount++;
                    items = m_items;
                }
                // Content view shows everything; other views keep only folders and virtual
                // folders.
                if (mode == ViewMode.ContentView)
                {
                    return new WrappedBaseItemCollection(items.Items,
                        () =>
                        {
                            ReleaseItems(items);
                        });
                }
                else
                {
                    var containerTypes = new Type[] { typeof(FolderItem), typeof(VirtualFolderItem) };
                    return new FilteredBaseItemCollection(
                        new WrappedBaseItemCollection(items.Items,
                        () =>
                        {
                            ReleaseItems(items);
                        }),
                        item =>
                        {
                            return containerTypes.Any(t => t.IsInstanceOfType(item));
                        }, true);
                }

            }
        }

        /// <summary>
        /// Release an items instance (from GetChildItems)
        /// (must decrement info reference counter)
        /// </summary>
        /// <param name="items"></param>
        private void ReleaseItems(PacItemsInfo items)
        {
            // Same lock as GetChildItems so the count and cache reset cannot interleave with a new
            // fetch.
            lock (this)
            {
                items.ReferenceCount--;
                if (items.ReferenceCount <= 0)
                {
                    items.Items?.Dispose();
                    items.Header = null;
                    // A newer list stored in m_items is kept; only the released one is cleared.
                    if (m_items == items)
                        m_items = null;
                }
            }

        }

        /// <summary>
        /// HasChildren
        /// </summary>
        public override bool HasChildren(ViewMode mode)
        {
            if (!Connection.Connected)
                return false;
            // NumContainers is set to 1 in the constructor, so connected content, container and
            // action views report children.
            if (mode == ViewMode.ContentView)
                return NumChildren + NumContainers != 0;
            else if (mode == ViewMode.ContainerView)
                return this.NumContainers != 0;
            else if (mode == ViewMode.ActionStructure)
                return this.NumContainers != 0;
            return false;
        }

        /// <summary>
        /// VisibleChild
        /// </summary>
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            if (mode == ViewMode.ActionStructure)
                return item is FolderItem;
            else if (mode == ViewMode.ContainerView)
                return item is FolderItem || item is VirtualFolderItem;
            else if (mode == ViewMode.ContentView)
                return true;
            return false;
        }

        protected override uint SortLevel
        {
            // Fixed sort level for server roots among sibling items.
            get { return 500; }
        }

        /// <summary>
        /// Get list of external actions
        /// The result value will not change between two updates
        /// </summary>
        /// <returns></returns>
        public override Task<IEnumerable<IExtAction>> GetExternalActions()
        {
            // Built once and reused until m_actions is cleared; CanAddFiles is always true, so the
            // folder save action is always present.
            if (m_actions == null)
            {
                m_actions = new List<IExtAction>();
                if (this.CanAddFiles)
                    m_actions.Add(new FolderSaveAction(this));
            }
            return Task.FromResult(m_actions as IEnumerable<IExtAction>);
        }

        /// <summary>
        /// Shared child item list with reference counting
        /// </summary>
        private sealed class PacItemsInfo
        {
            public CompositeBaseItemCollection Items { get; set; }
            public ObservableCollection<BaseItem> Header { get; set; }
            /// <summary>
            /// Changed only under the lock on the owning PACItem.
            /// </summary>
            public int ReferenceCount;
        }
    }
}
