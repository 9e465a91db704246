/*
 * Base for server file-system entries: the constructor copies name, parent id, child counts,
 * timestamp and lock from a FileSystemEntry snapshot, and the lock properties derive lock state,
 * icon and drop rights from that stored LockInfo. Parent is not held as a reference but is looked
 * up through the connection from the stored id on each read.
 */
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection;
using System;
using System.Threading;
using MelnoTec.SME.GUI;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Collections;
using ScanGui;
using MelnoTec.DMS.Classification;

namespace TorroNix.SystemItems
{
    internal abstract class FileSystemEntryItem : BaseItem, ILockableItem
    {
        private bool m_ignorePropertyChanges;
        protected LockInfo m_lockInfo;
        protected string m_name;
        protected string m_parentId;
        public FileSystemEntryItem(TorroNix.SystemConnection conn, MelnoTec.DMS.Connection.Types.FileSystemEntry fi)
            : base(conn, fi.Id)
        {
            m_name = fi.Name;
            m_parentId = fi.Parent;
            NumChildren = fi.NumChildren;
            NumContainers = fi.NumContainers;
            Timestamp = fi.Timestamp;
            m_lockInfo = fi.Lock;
        }
        public override BaseItem Parent
        {
            get
            {
                return Connection.GetItem(m_parentId);
            }
            set
            {
                m_parentId = value.Id;
            }
        }
        public virtual string ParentId
        {
            get
            {
                return m_parentId;
            }
            set
            {
                m_parentId = value;
            }
        }
        /// <summary>
        /// When set, FolderItem.SetName applies a new name locally without validating it or
        /// renaming it on the server.
        /// </summary>
        public bool IgnorePropertyChanges
        {
            get
            {
                return m_ignorePropertyChanges;
            }
            set
            {
                m_ignorePropertyChanges = value;
            }
        }
        public virtual void CheckPathElementChange(string id)
        {
        }
        public virtual bool Locked => m_lockInfo != null;


        /// <summary>
        /// Comparing with true turns a missing lock into false instead of null.
        /// </summary>
        public virtual bool OwnLock => m_lockInfo?.Flags.HasFlag(LockFlags.OwnLock) == true;


        public virtual bool PermanentLock => m_lockInfo?.Flags.HasFlag(LockFlags.PERMANENT) == true;

        public virtual LockInfo LockInfo
        {
            get
            {
                return m_lockInfo;
            }
            set
            {
                // A change notification is raised only when the new value compares unequal, so
                // assigning the same lock again stays silent.
                if (m_lockInfo != value)
                {
                    m_lockInfo = value;
                    OnPropertiesChanged();
                }
            }
        }
        public virtual string LockIconName => LockableItemHelper.GetLockIconName(LockInfo, this);

        public virtual bool CanDropLock
        {
            get
            {
                // An own lock may be dropped only while no checkout is recorded for this item;
                // another user's lock needs the DROPLOCK permission in the connection
                // configuration.
                return Locked && (OwnLock ? CheckoutManager.FindCheckout(this) == null : Helper.HasPermission(Connection.Configuration, "DROPLOCK"));
            }
        }
        /// <summary>
        /// An own non-permanent lock is always local; an own permanent lock is local only when a
        /// checkout exists for this connection and id.
        /// </summary>
        public virtual bool IsLocalLock => Locked && OwnLock && (!PermanentLock || CheckoutManager.FindCheckout(Connection, Id) != null);

        public virtual DateTime? LockTimestamp => Locked ? m_lockInfo.LockTimestamp : new DateTime?();
    }
}
