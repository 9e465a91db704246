/*
 * Groups a parent's file versions into one tree node labelled with the range of versions it holds.
 * The constructor sorts the given versions ascending in place, builds a label from the first and
 * last, and keeps them in a collection that is exposed only in ContentViewStructure mode.
 * MinVersion and MaxVersion read the ends of that sorted collection. Equality treats two groups
 * under the same parent as equal when their version ranges overlap, and the hash code depends only
 * on the parent to stay consistent with that.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorroNix.Collections;
using TorroNix.Resources;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.SystemItems
{
    internal class VersionGroupItem : BaseItem
    {
        // Separates file id and version in a version's id (see VersionItem).
        public const string IdSeparator = " ";

        private ObservableCollection<BaseItem> mContainedItems;
        private string mName;

        public VersionGroupItem(SystemConnection conn, BaseItem parent, List<VersionItem> childVersions)
            : base(conn, parent.Id + ".version." + Guid.NewGuid().ToString())
        {
            CKVersion.AscendingComparer comparer = new CKVersion.AscendingComparer();
            // Sorts the caller's list itself, not a copy. For input versions 3, 1, 2, the list
            // becomes 1, 2, 3. The label, MinVersion and MaxVersion all rely on this order.
            childVersions.Sort((a, b) => comparer.Compare(a.Version, b.Version));
            // For versions 1, 2, 3 the label is "v" plus version 1's text, "..v", version 3's
            // text, then a colon. A single version gives only "v", its text and a colon. An empty
            // list gives the translated "--".
            if (childVersions.Count == 0)
                mName = tr._("--");
            else if (childVersions.Count == 1)
                mName = "v" + childVersions[0].Version.ToString(1, Connection.Configuration.DisplayedVersionFields) + ":";
            else
                mName = "v" + childVersions[0].Version.ToString(1, Connection.Configuration.DisplayedVersionFields) + "..v" + childVersions[childVersions.Count - 1].Version.ToString(1, Connection.Configuration.DisplayedVersionFields) + ":";
            mContainedItems = new ObservableCollection<BaseItem>();
            foreach (VersionItem child in childVersions)
                mContainedItems.Add(child);
            // Counted once here; later changes to mContainedItems would not update NumChildren.
            NumChildren = (uint)mContainedItems.Count;
            Parent = parent;
            Timestamp = DateTime.Now;
            Type = tr._("Versions");
        }

        public override string Name
        {
            get { return mName; }
        }

        public override void SetName(IParentWindow pwin, string value)
        {
        }

        public CKVersion MinVersion
        {
            get
            {
                // Returns a default CKVersion when the group is empty or its first entry is not a
                // VersionItem.
                if (mContainedItems.Count == 0 || !(mContainedItems[0] is VersionItem))
                    return new CKVersion();
                return ((VersionItem)mContainedItems[0]).Version;
            }
        }

        public CKVersion MaxVersion
        {
            get
            {
                if (mContainedItems.Count == 0 || !(mContainedItems[mContainedItems.Count - 1] is VersionItem))
                    return new CKVersion();
                return ((VersionItem)mContainedItems[mContainedItems.Count - 1]).Version;
            }
        }

        public override System.Threading.Tasks.Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Versions are shown only in the structure view; every other mode sees an empty list.
            if (mode != ViewMode.ContentViewStructure)
                return System.Threading.Tasks.Task.FromResult<IBaseItemCollection>(EmptyList);
            return System.Threading.Tasks.Task.FromResult<IBaseItemCollection>(new WrappedBaseItemCollection(mContainedItems, null));
        }

        public override bool HasChildren(ViewMode mode)
        {
            return mode == ViewMode.ContentViewStructure && NumChildren != 0;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return mode == ViewMode.ContentViewStructure && item is VersionItem;
        }

        protected override uint SortLevel
        {
            get { return 0x00020064U; }
        }


        public override int GetHashCode()
        {
            // Only the parent feeds the hash. Groups that Equals treats as equal because their
            // ranges overlap must share a hash code, and their version ranges can differ.
            return Parent.GetHashCode() ^ unchecked((int)(0x70F0F0F0));
        }
        public override bool Equals(object obj)
        {
            if (obj is VersionGroupItem)
            {
                VersionGroupItem item = (VersionGroupItem)obj;
                if (item.Parent != Parent)
                    return false;
                // Range-overlap test. For A = 1..3 and B = 3..5, neither test rejects, so they are
                // equal. For B = 4..5, A's max 3 is below B's min 4, so they are not equal.
                if (MinVersion > item.MaxVersion)
                    return false;
                if (MaxVersion < item.MinVersion)
                    return false;
                return true;
            }
            return base.Equals(obj);
        }
    }
}
