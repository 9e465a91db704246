/*
 * Maps an item's lock information to the icon name shown for it, and keeps a lazily created 16x16
 * bitmap for each thread.
 */
using System;
using MelnoTec.DMS.Connection.Types;
using GI = MelnoTec.Common.GraphicIcons;

namespace TorroNix.SystemItems
{
    internal static class LockableItemHelper
    {
        public const string EditingIconName =  "fas-pen:1.0:1.0:c:#dfaf00";
        public const string LockedIconName = "fas-lock";
        public const string OwnLockedIconName = "fas-lock:1.0:1.0:c:#dfaf00";
        
        /// <summary>
        /// ThreadStatic gives each thread its own field, and an initializer would run only once, so
        /// the bitmap is created on first use in OffscreenImage.
        /// </summary>
        [ThreadStatic]
        private static System.Drawing.Image offscreenImage;
        private static System.Drawing.Image OffscreenImage()
        {
            if (offscreenImage == null)
                offscreenImage = new System.Drawing.Bitmap(16, 16);
            return offscreenImage;
        }

        public static string GetLockIconName(LockInfo info, BaseItem item)
        {
            if (info == null) return null;   /* unlocked */

            if ((info.Flags & LockFlags.Lock) != 0 ) {
                // Matches only when Exists is set and Permanent is clear, so Lock|Exists gives
                // "fas-lock" even if OwnLock is also set.
                if ((info.Flags & (LockFlags.Permanent | LockFlags.Exists)) == (LockFlags.Exists)) {
                    return "fas-lock";
                } else if ((info.Flags & LockFlags.OwnLock) != 0) {
                    // An own lock gets the tinted icon only while a checkout of the item is found.
                    if (CheckoutManager.FindCheckout(item) != null)
                        return OwnLockedIconName;
                    else
                        return LockedIconName;
                }
            } else {
                return "vsm-checked-n";
            }
            // Reached when Lock is set but neither branch matched, such as Lock|Permanent|Exists
            // without OwnLock.
            return null;
        }
    }
}
