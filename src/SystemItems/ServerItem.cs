/*
 * Presents one server connection as the root node of the item tree and keeps that node in step
 * with the connection's events. Session, status, configuration and cache events refresh the icon
 * and text attributes, set or reset the password-info flag and drop the cached children.
 * Credentials are fetched on a background task the first time they are read, with a 30-second
 * pause after a failed fetch. Child lists come from one reference-counted cache that joins fixed
 * root items, plugin root items and the server's own items, and each view mode gets it through a
 * wrapper and filter. Most file-related capabilities are fixed to false; adding files depends on a
 * permission and a loaded credential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.Common.GUI.Utils;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using DevExpress.XtraReports.UI;
namespace TorroNix.SystemItems
{
    internal class ServerItem : BaseItem, ICredentialItem, IActionItem
    {
        /// <summary>
        /// Shared child cache handed out by GetChildItems; read and replaced under lock(this), and
        /// set to null whenever the session or the caches change so the next request rebuilds it.
        /// </summary>
        private ItemCache m_items;

        /// <summary>
        /// Tri-state flag behind ShowPasswordInfo: null means unset, and the event handlers only
        /// set it to true when it is null, so an explicit false survives permission checks.
        /// </summary>
        private bool? m_showPasswortInfo;

        private HashSet<Credential> m_credentials;

        /// <summary>
        /// Time of the last failed credential fetch, used for the 30-second pause in
        /// LoadCredentialsAsync; DateTime.MinValue after a cancelled fetch makes the pause already
        /// over.
        /// </summary>
        private DateTime? m_fetchFailed;

        /// <summary>
        /// Running background credential fetch, or null once its continuation has finished.
        /// </summary>
        private Task<Credential[]> m_fetchActive;
        /// <summary>
        /// Cached action list built by GetExternalActions.
        /// </summary>
        private List<IExtAction> m_actions;

        /// <summary>
        /// Fixed set returned as-is by ParentItemIds.
        /// </summary>
        private HashSet<string> m_parentItemIds = new HashSet<string>(new string[] { "" });

        /// <summary>
        /// Icon is computed from the current status before any event arrives; NumContainers 1 and
        /// NumChildren 0 feed the checks in HasChildren.
        /// </summary>
        public ServerItem(SystemConnection conn)
               : base(conn, "")
        {
            this.IconName = this.GetColoredIcon();
            base.NumContainers = 1U;
            base.NumChildren = 0U;
            conn.NewSession += NewSession;
            conn.SessionLost += this.SessionLost;
            conn.ConnectionStatusChanged += ConnectionStatusChanged;
            conn.CachesDropped += Conn_CachesDropped;
            conn.ServerConfigurationChanged += this.ServerConfigurationChanged;
            conn.PropertyChanged += this.ConnectionPropertyChanged;
        }

        /// <summary>
        /// Forwards only ContentConnection changes, which LabelString reads through the connection.
        /// </summary>
        private void ConnectionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ContentConnection")
            {
                this.OnPropertiesChanged(new string[] { "ContentConnection" });
            }
        }

        /// <summary>
        /// With READ_LOG, an unset flag becomes true; without it, a true flag goes back to unset,
        /// while false is left alone in both cases.
        /// </summary>
        private void ServerConfigurationChanged(object sender, EventArgs e)
        {
          if (Helper.HasPermission(Connection.Configuration, "READ_LOG") != false)
          {
            if (!this.ShowPasswordInfo.HasValue)
              this.ShowPasswordInfo = new bool?(true);
          }
          else if (this.ShowPasswordInfo.HasValue && this.ShowPasswordInfo.Value)
            this.ShowPasswordInfo = new bool?();
        }

        /// <summary>
        /// Only the reference is cleared; collections already handed out keep their own cache
        /// object and release it through ReleaseItems.
        /// </summary>
        private void Conn_CachesDropped(object sender, EventArgs e)
        {
            lock (this)
            {
                this.m_items = null;
            }
        }

        /// <summary>
        /// Status is updated before the cache reset and the permission check, and the structure
        /// change goes out last so listeners re-query against a cleared cache.
        /// </summary>
        private void NewSession(object sender, EventArgs e)
        {
            this.UpdateStatus();
            lock (this)
            {
                this.m_items = null;
            }
          if (Helper.HasPermission(Connection.Configuration, "READ_LOG") != false)
          {
            if (!this.ShowPasswordInfo.HasValue)
              this.ShowPasswordInfo = new bool?(true);
          }
          else if (this.ShowPasswordInfo.HasValue && this.ShowPasswordInfo.Value)
            this.ShowPasswordInfo = new bool?();
            base.OnStructureChanged();
        }

        private void ConnectionStatusChanged(object sender, EventArgs e)
        {
            this.UpdateStatus();
        }

        /// <summary>
        /// Every set raises TextAttributes, even when the value is unchanged.
        /// </summary>
        public bool? ShowPasswordInfo {
            get {
                return m_showPasswortInfo;
            }

            set {
                m_showPasswortInfo = value;
                OnPropertiesChanged(new string[] { "TextAttributes" });
            }
        }

        /// <summary>
        /// The icon is always refreshed; text attributes are skipped when the connection is down
        /// after a failed connect.
        /// </summary>
        private void UpdateStatus()
        {
            this.UpdateIcon();
            if (!this.Connection.Connected && this.Connection.LastConnectFailed)
            {
                return;
            }
            base.OnPropertiesChanged(new string[] { "TextAttributes" });
        }

        private void UpdateIcon()
        {
            this.IconName = this.GetColoredIcon();
            base.OnPropertiesChanged(new string[] { "Icon" });
        }

        /// <summary>
        /// Builds base name, underscore and status suffix; for example, Ready gives
        /// "server_Connect", and NotReady after a failed connect gives "server_Fail" rather than
        /// "server_Disconnect".
        /// </summary>
        private string GetColoredIcon()
        {
            string baseIcon = this.GetBaseIcon();
            baseIcon += "_";
            switch (this.Connection.Status)
            {
            case MelnoTec.DMS.Connection.Types.ConnectionStatus.Ready:
                baseIcon += "Connect";
                break;
            case MelnoTec.DMS.Connection.Types.ConnectionStatus.NotReady:
                if (this.Connection.LastConnectFailed)
                {
                    baseIcon += "Fail";
                }
                else
                {
                    baseIcon += "Disconnect";
                }
                break;
            case MelnoTec.DMS.Connection.Types.ConnectionStatus.FatalError:
                baseIcon += "Fail";
                break;
            case MelnoTec.DMS.Connection.Types.ConnectionStatus.ConfigError:
                baseIcon += "Info";
                break;
            case MelnoTec.DMS.Connection.Types.ConnectionStatus.Connecting:
                baseIcon += "Progress";
                break;
            default:
                baseIcon += "Disconnect";
                break;
            }
            return baseIcon;
        }

        /// <summary>
        /// Subclasses replace the icon prefix; GetColoredIcon adds the status suffix.
        /// </summary>
        protected virtual string GetBaseIcon()
        {
            return "server";
        }

        /// <summary>
        /// Unlike NewSession, no permission is checked: a true password flag is reset to unset and
        /// the cache is dropped before the structure change.
        /// </summary>
        private void SessionLost(object sender, SessionLostEventArgs e)
        {
          this.UpdateStatus();
          lock (this)
            this.m_items = null;
          if (this.ShowPasswordInfo.HasValue && this.ShowPasswordInfo.Value)
            this.ShowPasswordInfo = new bool?();
          this.OnStructureChanged();
        }

        public override string Name
        {
            get
            {
                return this.Connection.Name;
            }
        }

        /// <summary>
        /// Any exception from the connection is swallowed, so a rejected name leaves Name unchanged
        /// without telling the caller.
        /// </summary>
        public override void SetName(IParentWindow pwin, string value)
        {
            try
            {
                this.Connection.Name = value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hashes only the connection Id, which matches Equals because two equal ServerItems always
        /// share that Id.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Connection.Id.GetHashCode();
        }

        /// <summary>
        /// Two items of the same runtime type are equal when their connections have the same type
        /// and Id; other objects fall back to base equality.
        /// </summary>
        public override bool Equals(object obj)
        {
          if (obj == null)
            return false;
          if (obj.GetType() == this.GetType() && obj is ServerItem)
            return ((ServerItem) obj).Connection.GetType() == this.Connection.GetType() && ((BaseItem) obj).Connection.Id == this.Connection.Id;
          return base.Equals(obj);
        }

        /// <summary>
        /// The first read starts a background fetch and usually returns an empty set; once the
        /// fetch finishes, a property change tells listeners to read again, and they then get the
        /// live m_credentials instance, which later loads may clear and refill.
        /// </summary>
        public HashSet<Credential> Credentials
        {
            get
            {
                try
                {
                    if (this.m_credentials == null)
                    {
                        this.LoadCredentialsAsync();
                    }
                    return this.m_credentials ?? new HashSet<Credential>();
                }
                catch (Exception exception)
                {
                    Logging.WriteException(exception);
                    return new HashSet<Credential>();
                }
            }
        }

        public HashSet<Credential> ParentCredentials => this.Credentials;

        /// <summary>
        /// Goes through MergeCredentialsSafe so sets already handed out see the new content.
        /// </summary>
        public void SetCredentials(IEnumerable<Credential> creds)
        {
            this.MergeCredentialsSafe(creds);
            
        }
        /// <summary>
        /// A null argument counts as empty; an existing set is cleared and refilled in place
        /// instead of replaced, so references held by callers stay current.
        /// </summary>
        private HashSet<Credential> MergeCredentialsSafe(IEnumerable<Credential> creds)
        {
            var newList = creds ?? Enumerable.Empty<Credential>();

            var set = this.m_credentials;
            if (set == null)
            {
                this.m_credentials = set = new HashSet<Credential>(newList);
            }
            else
            {
                // im selben Set bleiben, inhaltlich synchronisieren
                set.Clear();
                set.UnionWith(newList);
            }
            return set;
        }

        /// <summary>
        /// Synchronous load under lock(this); a failure only records its time, so the next
        /// asynchronous load waits 30 seconds.
        /// </summary>
        private void LoadCredentials()
        {
            try
            {
                lock (this)
                {
                    this.SetCredentials(this.Connection.GetCredentials(this.Id));
                    this.m_fetchFailed = null;
                }
                base.OnPropertiesChanged(Array.Empty<string>());
            }
            catch (Exception)
            {
                this.m_fetchFailed = new DateTime?(DateTime.Now);
            }
        }

        /// <summary>
        /// Returns at once while a fetch is running; within 30 seconds of a failure it clears the
        /// current set and returns. For example, a failure 20 seconds ago gives 20 &lt; 30 and no
        /// fetch, while 31 seconds later a new task starts.
        /// </summary>
        private void LoadCredentialsAsync()
        {
            Task<Credential[]> task = null;
            lock (this)
            {
                if (this.m_fetchActive?.IsCompleted == false)
                {
                    return;
                }
                if(this.m_fetchFailed != null && (DateTime.Now - this.m_fetchFailed.Value).TotalSeconds < 30)
                {
                    this.m_credentials?.Clear();
                    return;
                }
                // The task is stored under the lock, so a second caller sees it running and does
                // not start another fetch.
                task = (this.m_fetchActive = Task.Run(() => this.Connection.GetCredentials(this.Id)));
            }
            task.ContinueWith(t =>
            {
                lock (this)
                {
                    // On success the set is refilled; on fault or cancel it becomes null, so the
                    // next read of Credentials tries again once the pause is over.
                    if (t.IsCompleted && !t.IsFaulted && !t.IsCanceled)
                    {
                        SetCredentials(t.Result);
                    }
                    else
                    {
                        m_credentials?.Clear();
                        m_credentials = null;
                        m_fetchFailed = t.IsCanceled ? DateTime.MinValue : DateTime.Now;
                    }
                    m_fetchActive = null;
                }
                // Raised outside the lock, after m_fetchActive is cleared, so listeners that read
                // Credentials again can start a new fetch if needed.
                OnPropertiesChanged(Array.Empty<string>());
            });
        }

        public HashSet<string> ParentItemIds => this.m_parentItemIds;

        /// <summary>
        /// The next read of Credentials starts a fresh fetch; until it ends, readers get a new
        /// empty set.
        /// </summary>
        public void UpdateCredentials()
        {
            this.m_credentials = null;
        }

        /// <summary>
        /// Disconnected servers and ContentViewStructure get an empty list, and ActionStructure
        /// fetches folders directly without the cache. Other modes fetch server items outside the
        /// lock only when no cache exists, then check again under the lock: a cache built meanwhile
        /// wins and the fetched items are dropped, and a cache dropped after the first check leaves
        /// nothing fetched, so the method returns null.
        /// </summary>
        public override async Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            if (!this.Connection.Connected)
            {
                return BaseItem.EmptyList;
            }
            if (mode == ViewMode.ContentViewStructure)
            {
                return BaseItem.EmptyList;
            }
            if (mode == ViewMode.ActionStructure)
            {
                return await Connection.GetItems(this, new System.Type[] { typeof(FolderItem) }, false);
            }
            IBaseItemCollection logicals = null;
            if (this.m_items == null)
            {
                logicals = await this.Connection.GetItems(this, new Type[]
                {
                        typeof(FileItem),
                        typeof(FolderItem),
                        typeof(VirtualFolderItem),
                        typeof(FileLinkItem),
                        typeof(FolderLinkItem)
                }, false);
            }
            ItemCache cache;
            lock (this)
            {
                if (this.m_items == null)
                {
                    IBaseItemCollection items = logicals;
                    if (items == null)
                    {
                        return null;
                    }
                    this.m_items = new ItemCache();
                    this.m_items.Items = new CompositeBaseItemCollection();
                    this.m_items.SetRootItems(new ObservableCollection<BaseItem>());
                    // Checkouts always go first, favorites go second when either favorites
                    // permission is present, and recent edits are appended last.
                    this.m_items.GetRootItems().Insert(0, this.Connection.CheckoutsRootItem);
                    if (Helper.HasPermission(this.Connection.Configuration, "USER_FAV") || Helper.HasPermission(this.Connection.Configuration, "USER_FAVORITES"))
                    {
                        this.m_items.GetRootItems().Insert(1, this.Connection.FavoritesRootItem);
                    }

                    var connecConfig = Connection.Configuration;
                    if(connecConfig != null && Helper.HasPermission(connecConfig, DMSConnection.RECENT_EDITS))
                    {
                        this.m_items.GetRootItems().Add(this.Connection.RecentEditsRootItem);
                    }
                    // The composite keeps this order: fixed root items, then plugin root items,
                    // then the server's own items.
                    this.m_items.Items.AddCollection(this.m_items.GetRootItems());
                    this.m_items.Items.AddCollection(this.Connection.GetPluginRootItems());
                    this.m_items.Items.AddItemCollection(items);
                }
                // Each wrapper returned below holds one reference, which it releases through
                // ReleaseItems.
                this.m_items.RefCount++;
                cache = this.m_items;
            }
            if (mode == ViewMode.ContentView)
            {
                // Content view shows every item except plugin items that are not visible in this
                // mode.
                return new FilteredBaseItemCollection(new WrappedBaseItemCollection(cache.Items, () => this.ReleaseItems(cache)), (BaseItem a) => !(a is PluginItem) || ((PluginItem)a).VisibleIn(mode), true);
            }
            else
            {
                // Any other mode shows only folders, virtual folders, plugin loaders and plugin
                // items visible in that mode.
                Type[] a2 = new Type[] { typeof(FolderItem), typeof(VirtualFolderItem) };
                return new FilteredBaseItemCollection(new WrappedBaseItemCollection(cache.Items, () => this.ReleaseItems(cache)), (BaseItem a) => a is PluginItem ? ((PluginItem)a).VisibleIn(mode) : a is PluginLoaderItem || a2.Any((Type c) => c.IsInstanceOfType(a)), true);
            }
        }

        /// <summary>
        /// When the last reference goes, the composite is disposed and m_items is cleared only if
        /// it still points at this cache, so a newer cache is kept.
        /// </summary>
        private void ReleaseItems(ItemCache items)
        {
            lock (this)
            {
                items.RefCount--;
                if (items.RefCount <= 0)
                {
                    if (items.Items != null)
                    {
                        items.Items.Dispose();
                    }
                    items.SetRootItems(null);
                    if (this.m_items == items)
                    {
                        this.m_items = null;
                    }
                }
            }
        }

        /// <summary>
        /// With the constructor's counts (0 children, 1 container) a connected server reports
        /// children in content and structure views; ActionStructure also counts plugin root items
        /// visible there.
        /// </summary>
        public override bool HasChildren(ViewMode mode)
        {
            if (!this.Connection.Connected)
            {
                return false;
            }
            if (mode == ViewMode.ContentView)
            {
                return base.NumChildren + base.NumContainers != 0U;
            }
            if (mode == ViewMode.ContentViewStructure || mode == ViewMode.TreeViewStructure)
            {
                return base.NumContainers != 0U;
            }
            return mode == ViewMode.ActionStructure && (base.NumContainers > 0U || this.Connection.GetPluginRootItems().Any((BaseItem a) => a is PluginItem && ((PluginItem)a).VisibleIn(mode)));
        }

        /// <summary>
        /// Action structure shows folders and plugin items visible there; the structure views show
        /// folders and virtual folders; content view shows everything, and any other mode shows
        /// nothing.
        /// </summary>
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            if (mode == ViewMode.ActionStructure)
            {
                FolderItem folderItem = item as FolderItem;
                return folderItem != null
                        || item is PluginItem && ((PluginItem)item).VisibleIn(ViewMode.ActionStructure);
            }
            if(mode == ViewMode.ContentViewStructure || mode == ViewMode.TreeViewStructure)
            {
                return item is FolderItem || item is VirtualFolderItem;

            }
            else 
                return mode == ViewMode.ContentView;
        }

        public bool HasFileDeps(bool forEdit)
        {
            return false;
        }

        public FileGroupList GetDeps(bool forEdit)
        {
            return null;
        }

        protected override uint SortLevel => 300U;

        public string ParentId => "";

        public string FileId => Id;

        public string FileName => null;

        public CKVersion Version => CKVersion.Zero;

        public byte[] Hash => null;

        public long Size => 0L;

        public bool IsVersion => false;

        public bool IsFavorite => false;

        public bool AlertUserOnChange => false;

        public bool CreateVersionCreate => false;

        public bool CreateVersionCheckin => false;

        public bool AutomaticOCR => false;

        public bool CanOpen => false;

        public bool CanDatevExport => false;

        public bool CanEdit => false;

        public bool CanCreateVersion => false;

        public bool CanArchive => false;

        public bool CanRevertTo => false;

        public bool CanDelete => false;

        public bool CanDestroy => false;

        public bool CanCheckout => false;

        public bool CanStopCheckout => false;

        public bool CanUpdateCheckout => false;

        public bool CanBeFavorite => false;

        public bool CanAlertUserOnChange => false;

        /// <summary>
        /// Needs both the permission and the MAY_ADD credential; reading Credentials may start a
        /// fetch, so this stays false until the credentials have loaded.
        /// </summary>
        public bool CanAddFiles => Helper.HasPermission(this.Connection.Configuration, "CAN_ADD_EXTERNAL")
                                        && Credentials.Contains(Credential.MAY_ADD);

        public bool CanReadInfo => true;

        public virtual bool CanRename => false;

        public bool CanCreate => false;

        public bool CanLinkTo => false;

        public GotoPath GotoPath
        {
            get
            {
                return new GotoPath
                {
                    Server = this.Connection,
                    StructurePath = null,
                    ContentPath = null
                };
            }
        }

        /// <summary>
        /// Prefers the content connection's display name and then the user name, formatted as "
        /// (name)"; the reads happen under a lock on the connection, and with neither name the
        /// label is empty.
        /// </summary>
        public override string LabelString
        {
            get
            {
               
                SystemConnection connection = this.Connection;
                lock (connection)
                {
                    if (!string.IsNullOrWhiteSpace(connection.ContentConnection?.UserDisplayName))
                    {
                        return " (" + connection.ContentConnection?.UserDisplayName + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(connection.UserName))
                    {
                        return " (" + connection.UserName + ")";
                    }
                }
                return string.Empty;
            }
        }

        public override Task<IEnumerable<IExtAction>> GetExternalActions()
        {
            // The action list is built once, and rebuilt while it is empty if CanAddFiles has
            // since become true, e.g. after the credentials finished loading.
            if (m_actions == null || (m_actions.Count == 0 && this.CanAddFiles))
            {
                m_actions = new List<IExtAction> { };
                if (this.CanAddFiles)
                {
                    m_actions.Add(new FolderSaveAction(this));
                }
            }
            // Returns the cached list itself, so callers share the instance that a later rebuild
            // replaces.
            return Task.FromResult((IEnumerable<IExtAction>)m_actions);
        }

        /// <summary>
        /// Holds a shared child list and its reference count; every change to RefCount happens
        /// under the owning ServerItem's lock.
        /// </summary>
        private sealed class ItemCache
        {
            private CompositeBaseItemCollection m_collection;

            private ObservableCollection<BaseItem> m_rootItems;

            public int RefCount;

            public CompositeBaseItemCollection Items
            {
                get
                {
                    return this.m_collection;
                }
                set
                {
                    this.m_collection = value;
                }
            }

            public ObservableCollection<BaseItem> GetRootItems()
            {
                return this.m_rootItems;
            }

            public void SetRootItems(ObservableCollection<BaseItem> a)
            {
                this.m_rootItems = a;
            }
        }
    }
}
