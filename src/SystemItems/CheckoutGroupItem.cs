/*
 * Presents a checkout group as one node under the checkouts root. In content views it lists the
 * group's checked-out files and its pinned versions; in the tree view it has no children. Children
 * are built once, on the first content-view request, and kept in itemCache. Head-version members
 * come from the parent's Checkouts dictionary, while pinned members are fetched from the server
 * and wrapped by CreateCheckoutGroupVersionItem. Most IActionItem members forward to the group's
 * main file item, falling back to false, null, zero or the local path's file name when there is no
 * main file; the rest are fixed to false.
 */
namespace TorroNix.SystemItems;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using Types;

class CheckoutGroupItem : BaseItem, IActionItem
{

    System.Collections.ObjectModel.ObservableCollection<BaseItem> itemCache;
    CheckoutGroup group;

    public CheckoutGroupItem(CheckoutGroup group)
        : base(group.Parent.Connection, group.Id)
    {
        this.group = group;
        // The count is one more than the group's members, so a group with three members reports 4.
        this.NumChildren = (uint)group.Items.Count() + 1;
        this.Timestamp = DateTime.Now;
        this.Type = tr._("Arbeitskopie");

        this.IconName = @"Checkout";
    }

    public override BaseItem Parent
    {
        get
        {
            // The parent is always the connection's checkouts root, and the empty setter discards
            // any assignment.
            return this.Connection.CheckoutsRootItem;
        }

        set
        {
        }
    }

    public override string Name
    {
        get
        {
            Checkout mainfile;
            // Without a main file, the name falls back to the last segment of the group's local
            // path.
            if ((mainfile = this.group.MainFile) == null)
                return Path.GetFileName(this.group.LocalPath);

            return mainfile.Item.Name;
        }
    }

    public override void SetName(IParentWindow pwin, string value)
    {
    }

    public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
    {
        if (mode == ViewMode.TreeView)
            return Task.FromResult(BaseItem.EmptyList);

        // The cache is filled only while it is null, so later calls in content views return the
        // same entries without querying the server again.
        if (this.itemCache == null)
        {
            this.itemCache = new System.Collections.ObjectModel.ObservableCollection<BaseItem>();
            // The checkout stored under the group's own id comes first, then each member with a
            // zero version; a member is added only if the parent has a checkout under its id, and
            // members without one are skipped.
            if (this.group.Parent.Checkouts.ContainsKey(this.group.Id))
                this.itemCache.Add(this.group.Parent.Checkouts[this.group.Id].Item);
            foreach (var item in this.group.Items.Where(a => a.Version.IsZero))
            {
                if (this.group.Parent.Checkouts.ContainsKey(item.Id))
                    this.itemCache.Add(this.group.Parent.Checkouts[item.Id].Item);
            }

            // Pinned members are requested as id, VersionGroupItem.IdSeparator and the version with three fields.
            var ids = this.group.Items.Where(a => !a.Version.IsZero).Select(a => a.Id + VersionGroupItem.IdSeparator + a.Version.ToString(3)).ToArray();
            VersionInfo[] vis = null;
            // With no pinned members the server call is skipped and vis is an empty array. If
            // GetVersions throws, vis stays null and no version entries are added, while the
            // checkouts added above remain in the cache.
            if (ids.Length > 0)
            {
                try
                {
                    vis = Connection.GetVersions(ids, false).ToArray();
                }
                catch
                {
                }
            }
            else
            {
                vis = new VersionInfo[0];
            }
            if (vis != null)
            {
                var createdVersionItems = vis.Select(this.CreateCheckoutGroupVersionItem);

                foreach (var item in createdVersionItems)
                {
                    itemCache.Add(item);
                }
            }
        }

        // Every call wraps the same cached collection in a new wrapper.
        return Task.FromResult<IBaseItemCollection>(new WrappedBaseItemCollection(this.itemCache));
    }

    public override bool HasChildren(ViewMode mode)
    {
        if (mode == ViewMode.TreeView)
            return false;

        // Outside the tree view this reports children even when the cache would end up empty.
        return true;
    }

    public override bool VisibleChild(ViewMode mode, BaseItem item)
    {
        if (mode == ViewMode.TreeView)
            return false;

        // A version entry is visible only under the group that created it; any other item is
        // visible when its id matches some member's id.
        if (item is CheckoutGroupVersionItem)
            return item.Parent == this;

        return this.group.Items.Any(a => a.Id == item.Id);
    }

    protected override uint SortLevel
    {
        get
        {
            return 100;
        }
    }

    #region IActionItem Members

    public string ParentId { get { var mf = this.group.MainFile; return mf == null ? null : ((IActionItem)mf.Item).ParentId; } }
    public string FileId { get { return this.group.Id; } }
    public string FileName { get { Checkout mf; if ((mf = this.group.MainFile) == null) return Path.GetFileName(this.group.LocalPath); return mf.Item.Name; } }
    public bool CanDatevExport { get { return false; } }
    public CKVersion Version { get { var mf = this.group.MainFile; return mf == null ? CKVersion.Zero : ((IActionItem)mf.Item).Version; } }
    public byte[] Hash { get { var mf = this.group.MainFile; return mf == null ? null : ((IActionItem)mf.Item).Hash; } }
    public long Size { get { var mf = this.group.MainFile; return mf == null ? 0 : ((IActionItem)mf.Item).Size; } }
    public bool IsVersion { get { return false; } }
    public bool IsFavorite { get { return false; } }
    public bool AlertUserOnChange { get { return false; } }
    public bool CreateVersionCreate { get { return false; } }
    public bool CreateVersionCheckin { get { return false; } }
    public bool AutomaticOCR { get { return false; } }

    public bool HasFileDeps(bool forEdit)
    {
        var mf = this.group.MainFile;
        // The main file is always asked with false here, whatever forEdit is, while GetDeps below
        // passes forEdit through.
        return mf == null ? false : ((IActionItem)mf.Item).HasFileDeps(false);
    }

    public FileGroupList GetDeps(bool forEdit)
    {
        var mf = this.group.MainFile;
        return mf == null ? null : ((IActionItem)mf.Item).GetDeps(forEdit);
    }

    /// <summary>
    /// Among the Can* flags, only CanEdit, CanCreateVersion, CanStopCheckout and CanReadInfo follow
    /// the main file; the others are fixed to false.
    /// </summary>
    public bool CanOpen { get { return false; } }
    public bool CanEdit { get { var mf = this.group.MainFile; return mf == null ? false : ((IActionItem)mf.Item).CanEdit; } }
    public bool CanCreateVersion { get { var mf = this.group.MainFile; return mf == null ? false : ((IActionItem)mf.Item).CanCreateVersion; } }
    public bool CanArchive { get { return false; } }
    public bool CanRename { get { return false; } }
    public bool CanRevertTo { get { return false; } }
    public bool CanDelete { get { return false; } }
    public bool CanDestroy { get { return false; } }
    public bool CanCheckout { get { return false; } }
    public bool CanStopCheckout { get { var mf = this.group.MainFile; return mf == null ? false : ((IActionItem)mf.Item).CanStopCheckout; } }
    public bool CanUpdateCheckout { get { return false; } }
    public bool CanBeFavorite { get { return false; } }
    public bool CanAlertUserOnChange { get { return false; } }
    public bool CanAddFiles { get { return false; } }
    public bool CanReadInfo { get { var mf = this.group.MainFile; return mf == null ? false : ((IActionItem)mf.Item).CanReadInfo; } }
    public bool CanLinkTo { get { return false; } }

    public GotoPath GotoPath { get { var mf = this.group.MainFile; return mf == null ? null : ((IActionItem)mf.Item).GotoPath; } }

    #endregion

    /// <summary>
    /// First throws if the server returns a version whose id matches no member of the group.
    /// The entry's parent is this group, as VisibleChild expects; its version keeps the file.
    /// </summary>
    private CheckoutGroupVersionItem CreateCheckoutGroupVersionItem(VersionInfo vi)
    {
        return new CheckoutGroupVersionItem(
            this.Connection.GetItem(vi.Id),
            vi,
            this.group,
            this.group.Items.First(a => a.Id == vi.Id)) { Parent = this };
    }
}
