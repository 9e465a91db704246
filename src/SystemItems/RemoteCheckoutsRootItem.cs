/*
 * A virtual folder listing documents currently checked out by others on this connection. It reads
 * them from the CheckoutManager entry for the connection and shows them only in content view. Its
 * parent is always the connection's checkouts root item.
 */
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System.Threading.Tasks;

namespace TorroNix.SystemItems
{
    class RemoteCheckoutsRootItem : VirtualFolderItem
    {
        public RemoteCheckoutsRootItem(SystemConnection conn)
            : base(conn, "remotecheckouts")
        {
            NumChildren = 0;
            NumContainers = 0;
            IconName = "lock";
        }

        public override BaseItem Parent
        {
            get
            {
                return Connection.CheckoutsRootItem;
            }
            // Assignments are ignored, so the parent cannot be moved away from the checkouts root.
            set
            {
            }
        }

        public override uint NumChildren
        {
            // Computed from the manager on every read; a connection not registered with
            // CheckoutManager counts as 0, whatever the constructor assigned.
            get
            {
                if (CheckoutManager.Connections.ContainsKey(Connection))
                    return (uint)CheckoutManager.Connections[Connection].RemoteCheckouts.Count;
                else
                    return 0;
            }
        }

        public override string Name
        {
            get
            {
                string value = "Documents currently checked out by others";

                return tr._(value);
            }
        }

        public override void SetName(IParentWindow pwin, string value)
        {
        }

        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Both a mode other than content view and a missing manager entry give EmptyList;
            // otherwise the live RemoteCheckouts collection is wrapped.
            if (mode != ViewMode.ContentView)
                return Task.FromResult(EmptyList);
            else if (!CheckoutManager.Connections.ContainsKey(Connection))
                return Task.FromResult(EmptyList);
            else
                return Task.FromResult((IBaseItemCollection)new Collections.WrappedBaseItemCollection(CheckoutManager.Connections[Connection].RemoteCheckouts));
        }

        public override bool HasChildren(ViewMode mode)
        {
            // Mirrors GetChildItems: false in other modes or without a manager entry, otherwise
            // true when at least one remote checkout exists.
            if (mode != ViewMode.ContentView)
                return false;
            else if (!CheckoutManager.Connections.ContainsKey(Connection))
                return false;
            else
                return CheckoutManager.Connections[Connection].RemoteCheckouts.Count > 0;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return mode == ViewMode.ContentView;
        }

        protected override uint SortLevel => 65636u;
    }
}
