/*
 * A virtual folder listing the connection's recently edited items. It shows them only in content
 * view and sits under the connection's root item when no parent is set.
 */
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System.Threading.Tasks;

namespace TorroNix.SystemItems
{
    class RecentEditsRootItem : VirtualFolderItem
    {
        public RecentEditsRootItem(SystemConnection conn)
            : base(conn, "recentedits")
        {
            NumChildren = 0;
            IconName = "history";
        }

        public override string Name
        {
            get
            {
                string value = "Recently edited";

                return tr._(value);
            }
        }

        public override void SetName(IParentWindow pwin, string value)
        {
        }

        public override BaseItem Parent
        {
            // Falls back to Connection.RootItem on each read while no parent has been assigned;
            // assigning one overrides the fallback.
            get => base.Parent ?? Connection.RootItem;
            set => base.Parent = value;
        }

        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            if (mode == ViewMode.ContentView)
                return Task.FromResult((IBaseItemCollection)new Collections.WrappedBaseItemCollection(Connection.RecentEdits.Items));
            else
                return Task.FromResult(EmptyList);
        }

        public override bool HasChildren(ViewMode mode)
        {
            // True only in content view with at least one recent edit, so other modes never report
            // children.
            return mode == ViewMode.ContentView && Connection.RecentEdits.Items.Count > 0;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return mode == ViewMode.ContentView;
        }

        protected override uint SortLevel => 65836u;
    }
}
