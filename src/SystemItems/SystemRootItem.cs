/*
 * Builds a nameless top-level tree item whose children are connection root items, and funnels five
 * kinds of connection notification into its own events. With a null connection it stands for every
 * connection: it lists each connection's root item, hooks the connections that exist at
 * construction, and follows the static root-item added and removed events to hook or unhook later
 * ones. With a given connection it lists and listens to only that one. Each private handler
 * re-raises on the matching public event with the original sender and arguments, so listeners can
 * tell which connection spoke. Dispose detaches the same handlers that the constructor attached.
 */
using System;
using TorroNix.Collections;
using TorroNix.Resources;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;

namespace TorroNix.SystemItems
{
    internal class SystemRootItem : BaseItem, IDisposable
    {
        /// <summary>
        /// Null means this item covers all connections. The constructor, Dispose, GetChildItems and
        /// VisibleChild all branch on this.
        /// </summary>
        private SystemConnection mConnection;
        /// <summary>
        /// Set once by Dispose. After that, SystemConnection_RootItemAdded stops attaching handlers
        /// to new connections.
        /// </summary>
        private bool mDisposed;

        public SystemRootItem(SystemConnection rootConnection)
            : base(null, "a86346ca-2b32-4e2b-9c6e-b7d4c9f3c100")
        {
            mConnection = rootConnection;
            if (mConnection == null)
            {
                // The static events are subscribed through MakeWeak, with a callback that removes
                // the wrapped handler from the static event. Dispose never touches these two
                // events.
                SystemConnection.RootItemAdded += new EventHandler<DataEventArgs<BaseItem>>(SystemConnection_RootItemAdded).MakeWeak(a => { SystemConnection.RootItemAdded -= a; });
                SystemConnection.RootItemRemoved += new EventHandler<DataEventArgs<BaseItem>>(SystemConnection_RootItemRemoved).MakeWeak(a => { SystemConnection.RootItemRemoved -= a; });
                // Only connections present at this point are hooked here. Ones created later are
                // hooked by SystemConnection_RootItemAdded.
                foreach (SystemConnection conn in SystemConnection.Connections)
                {
                    conn.SessionLost += new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
                    conn.NewSession += new EventHandler(Connection_NewSession);
                    conn.DiskQuotaInformation += new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
                    conn.DMSInformation += new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);
					conn.FolderAccessDenied += new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);
                }
            }
            else
            {
                mConnection.SessionLost += new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
                mConnection.NewSession += new EventHandler(Connection_NewSession);
                mConnection.DiskQuotaInformation += new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
                mConnection.DMSInformation += new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);    
				mConnection.FolderAccessDenied += new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);              
            }
        }

        /// <summary>
        /// this 'connection' has lost its session
        /// </summary>
        public event EventHandler<SessionLostEventArgs> ConnectionSessionLost;

        /// <summary>
        /// this 'connection' has established a new session
        /// </summary>
        public event EventHandler ConnectionNewSession;

        /// <summary>
        /// New Disk Quota Infomation have been sent from Server
        /// </summary>
        public event EventHandler<DMSDiskQuotaNotificationArgs> ConnectionDiskQuotaInformation;

        public event EventHandler<DMSStringEventArgs> ConnectionShowDMSInformation;
		
		public event EventHandler<DataEventArgs<BaseItem>> ConnectionFolderAccessDenied;

        /// <summary>
        /// All five handlers forward the sender unchanged. A subscriber to this item receives the
        /// individual connection as sender, not this item.
        /// </summary>
        private void Connection_FolderAccessDenied(object sender, DataEventArgs<BaseItem> e)
        {
            ConnectionFolderAccessDenied?.Invoke(sender, e);
        }

        private void Connection_ShowDMSInformation(object sender, DMSStringEventArgs e)
        {
            ConnectionShowDMSInformation?.Invoke(sender, e);
        }

        private void Connection_DiskQuotaInformation(object sender, DMSDiskQuotaNotificationArgs e)
        {
            ConnectionDiskQuotaInformation?.Invoke(sender, e);
        }

        private void Connection_NewSession(object sender, EventArgs e)
        {
            ConnectionNewSession?.Invoke(sender, e);
        }

        private void Connection_SessionLost(object sender, SessionLostEventArgs e)
        {
            ConnectionSessionLost?.Invoke(sender, e);
        }

        /// <summary>
        /// Unsubscribing works with fresh delegate instances because delegates with the same target
        /// and method compare equal. Each line removes the one handler attached for that event.
        /// When called from the finalizer (disposing false), no other objects are touched, because
        /// they may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                if (disposing)
                {
                    if (mConnection == null)
                    {
                        // Walks the connection list as it is now, so it covers both connections
                        // hooked at construction and ones added later through RootItemAdded.
                        foreach (SystemConnection conn in SystemConnection.Connections)
                        {
                            conn.SessionLost -= new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
                            conn.NewSession -= new EventHandler(Connection_NewSession);
                            conn.DiskQuotaInformation -= new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
                            conn.DMSInformation -= new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);
							conn.FolderAccessDenied -= new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);
                        }
                    }
                    else
                    {
                        mConnection.SessionLost -= new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
                        mConnection.NewSession -= new EventHandler(Connection_NewSession);
                        mConnection.DiskQuotaInformation -= new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
                        mConnection.DMSInformation -= new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);
						mConnection.FolderAccessDenied -= new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);
                    }
                }
                // Set on both paths, so a second call to Dispose, or the finalizer after an
                // explicit Dispose, does nothing.
                mDisposed = true;
            }
        }

        ~SystemRootItem()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // The explicit Dispose already did the cleanup, so finalization is skipped.
            GC.SuppressFinalize(this);
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Renaming is ignored; Name always stays empty.
        /// </summary>
        public override void SetName(IParentWindow pwin, string value)
        {
        }

        /// <summary>
        /// The mDisposed check is needed because the static subscription outlives Dispose. Without
        /// it, a connection added after disposal would get handlers that nothing removes.
        /// </summary>
        void SystemConnection_RootItemAdded(object sender, DataEventArgs<BaseItem> e)
        {
            if (mDisposed)
                return;
            e.Data.Connection.SessionLost += new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
            e.Data.Connection.NewSession += new EventHandler(Connection_NewSession);
            e.Data.Connection.DiskQuotaInformation += new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
            e.Data.Connection.DMSInformation += new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);
            e.Data.Connection.FolderAccessDenied += new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);
        }

        /// <summary>
        /// Detaches the same five handlers from the connection behind the removed root item. This
        /// runs even after disposal; removing a handler that is not attached has no effect.
        /// </summary>
        void SystemConnection_RootItemRemoved(object sender, DataEventArgs<BaseItem> e)
        {
            e.Data.Connection.SessionLost -= new EventHandler<SessionLostEventArgs>(Connection_SessionLost);
            e.Data.Connection.NewSession -= new EventHandler(Connection_NewSession);
            e.Data.Connection.DiskQuotaInformation -= new EventHandler<DMSDiskQuotaNotificationArgs>(Connection_DiskQuotaInformation);
            e.Data.Connection.DMSInformation -= new EventHandler<DMSStringEventArgs>(Connection_ShowDMSInformation);
            e.Data.Connection.FolderAccessDenied -= new EventHandler<DataEventArgs<BaseItem>>(Connection_FolderAccessDenied);
        }

        /// <summary>
        /// The result is built synchronously and wrapped in a completed task. In the
        /// all-connections case, the proxy maps each entry of ConnectionList to its RootItem.
        /// </summary>
        public override System.Threading.Tasks.Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            if (mConnection == null)
                return System.Threading.Tasks.Task.FromResult<IBaseItemCollection>(new ProxyBaseItemCollection<SystemConnection>(SystemConnection.ConnectionList, a => a.RootItem));
            return System.Threading.Tasks.Task.FromResult<IBaseItemCollection>(new BaseItemCollection
            {
                mConnection.RootItem
            });
        }

        public override bool HasChildren(ViewMode mode)
        {
            // Always true, regardless of mode or whether any connection exists.
            return true;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            // In the all-connections case, an item is shown only if it is its own connection's
            // root item, so deeper items are filtered out.
            if (mConnection == null)
                return item == item.Connection.RootItem;
            return item == mConnection.RootItem;
        }

        protected override uint SortLevel
        {
            get { return 0x00000000U; }
        }
 
    }
}
