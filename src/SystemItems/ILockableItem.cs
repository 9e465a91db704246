/*
 * Exposes an item's lock state: whether it is locked, whether the lock is its own, permanent or
 * local, and whether it can be dropped. It also gives the lock time, an icon name and a settable
 * LockInfo.
 */
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;
using System;

namespace TorroNix.SystemItems
{
    internal interface ILockableItem
    {
        bool Locked { get; }

        bool OwnLock { get; }

        bool PermanentLock { get; }

        bool IsLocalLock { get; }

        bool CanDropLock { get; }

        DateTime? LockTimestamp { get; }

        string LockIconName { get; }

        LockInfo LockInfo { get; set; }
    }
}
