/*
 * Root node for a connection's checkouts. The content view shows a composite of a small local
 * collection, which holds the remote checkouts node while remote checkouts exist, and the checkout
 * manager's item collection; the tree view shows only the local collection. The collections are
 * built lazily under a lock, shared by every caller and counted in numCallers. Each returned
 * wrapper's release callback decrements the count, and the last release drops the collections and
 * the handler on RemoteCheckouts. While the collections exist, that handler adds or removes the
 * remote node as remote checkouts appear or disappear.
 */
namespace TorroNix.SystemItems;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Collections;
using MelnoTec.Common;
using SME.GUI.Images;
using Types;

[IconData(name = @"Checkout")]
class CheckoutsRootItem : VirtualFolderItem
{
    CompositeCollection<BaseItem> compositeCollection;
    ObservableCollection<BaseItem> checkoutsCollection;
    int numCallers;
    RemoteCheckoutsRootItem remoteCheckoutsRootItem;

    public CheckoutsRootItem(SystemConnection conn)
        : base(conn, @"Arbeitskopien")
    {
        // The remote checkouts node is created once per root and reports this root as its parent.
        this.remoteCheckoutsRootItem = new RemoteCheckoutsRootItem(conn);
        this.remoteCheckoutsRootItem.Parent = this;

        this.NumChildren = 0;

        this.IconName = @"Checkout";
    }

    [Loc]
    public override string Name
    {
        get
        {
            return tr._("Arbeitskopien");
        }
    }

    public override void SetName(MelnoTec.DMS.ClientPlugin.API.IParentWindow pwin, string value)
    {
    }

    [LocIgnore]
    public override BaseItem Parent
    {
        get
        {
            // A parent set explicitly takes precedence; otherwise the connection's root item is
            // used.
            if (base.Parent != null)
                return base.Parent;

            return this.Connection.RootItem;
        }

        set
        {
            base.Parent = value;
        }
    }

    public override uint NumContainers
    {
        get
        {
            // The result is 1 when the remote node has children and 0 otherwise.
            return this.RemoteCheckoutsRootItem.NumChildren == 0 ? 0U : 1 ;
        }
    }

    public RemoteCheckoutsRootItem RemoteCheckoutsRootItem
    {
        get
        {
            return this.remoteCheckoutsRootItem;
        }
    }

    public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
    {
        if (mode == ViewMode.ContentViewStructure)
            return Task.FromResult(BaseItem.EmptyList);

        // A connection unknown to CheckoutManager gets no children in any view.
        if (!CheckoutManager.Connections.ContainsKey(this.Connection))
            return Task.FromResult(BaseItem.EmptyList);

        if (mode == ViewMode.ContentView || mode == ViewMode.TreeView)
        {
            var con = CheckoutManager.Connections[this.Connection];

            // Locking on this guards the two collections and numCallers; the release callbacks and
            // the change handler take the same lock.
            lock (this)
            {
                if (this.compositeCollection == null)
                {
                    this.compositeCollection = new CompositeCollection<BaseItem>();
                    this.checkoutsCollection = new ObservableCollection<BaseItem>();
                    if (con.RemoteCheckouts.Count > 0)
                        this.checkoutsCollection.Add(this.remoteCheckoutsRootItem);

                    // WeakEventManager keeps only a weak reference to this listener, so the remote
                    // collection does not keep the root alive through the subscription.
                    WeakEventManager<ObservableCollection<BaseItem>, System.Collections.Specialized.NotifyCollectionChangedEventArgs>.AddHandler(con.RemoteCheckouts, "CollectionChanged", this.RemoteCheckouts_CollectionChanged);
                    this.compositeCollection.AddCollection(this.checkoutsCollection);
                    this.compositeCollection.AddCollection(con.CheckoutItems);
                }

                // Each returned wrapper counts as one caller. With two open views the count is 2;
                // the first release leaves 1 and keeps the collections, and the second drops them.
                this.numCallers++;

                if (mode == ViewMode.ContentView)
                    return Task.FromResult<IBaseItemCollection>(new WrappedBaseItemCollection(this.compositeCollection, () =>
                    {
                        lock (this)
                        {
                            this.numCallers--;
                            if (numCallers <= 0)
                            {
                                this.compositeCollection = null;
                                this.checkoutsCollection = null;
                                WeakEventManager<ObservableCollection<BaseItem>, System.Collections.Specialized.NotifyCollectionChangedEventArgs>.RemoveHandler(con.RemoteCheckouts, "CollectionChanged", this.RemoteCheckouts_CollectionChanged);
                                // Resetting to zero keeps the count from going negative after
                                // extra releases.
                                this.numCallers = 0;
                            }
                        }
                    }));
                else
                    return Task.FromResult<IBaseItemCollection>(new WrappedBaseItemCollection(this.checkoutsCollection, () =>
                    {
                        lock (this)
                        {
                            this.numCallers--;
                            if (numCallers <= 0)
                            {
                                this.compositeCollection = null;
                                this.checkoutsCollection = null;
                                WeakEventManager<ObservableCollection<BaseItem>, System.Collections.Specialized.NotifyCollectionChangedEventArgs>.RemoveHandler(con.RemoteCheckouts, "CollectionChanged", this.RemoteCheckouts_CollectionChanged);
                                this.numCallers = 0;
                            }
                        }
                    }));
            }
        }
        else
        {
            return Task.FromResult(BaseItem.EmptyList);
        }
    }

    private void RemoteCheckouts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ObservableCollection<BaseItem> items;
        lock (this)
        {
            // Only reading the field is locked; the add or remove below runs outside the lock on
            // the captured collection.
            items = this.checkoutsCollection;
        }

        var con = CheckoutManager.Connections[this.Connection];

        // items is null once the last caller has released, so changes are ignored while no view is
        // open.
        if (con == null || items == null)
            return;

        if (con.RemoteCheckouts.Count > 0)
        {
            // The Contains check keeps the remote node from being added twice when several changes
            // arrive.
            if (!items.Contains(this.remoteCheckoutsRootItem))
                items.Add(this.remoteCheckoutsRootItem);
        }
        else
        {
            items.Remove(this.remoteCheckoutsRootItem);
        }
    }

    public override bool HasChildren(ViewMode mode)
    {
        if (mode == ViewMode.ContentViewStructure)
            return false;

        if (!CheckoutManager.Connections.ContainsKey(this.Connection))
            return false;

        if (mode == ViewMode.ContentView || (mode == ViewMode.TreeView))
        {
            // In both the content and tree views, children exist when the remote node has any; the
            // content view also counts the connection's own checkouts.
            if (this.RemoteCheckoutsRootItem.NumChildren > 0)
                return true;
        }

        if (mode == ViewMode.ContentView)
            return CheckoutManager.Connections[this.Connection].Checkouts.Count > 0;

        return false;
    }

    public override bool VisibleChild(ViewMode mode, BaseItem item)
    {
        if (mode == ViewMode.ContentViewStructure)
            return false;

        // The tree view shows only the remote checkouts node, the content view shows every item,
        // and other modes show none.
        if (mode == ViewMode.TreeView)
            return item is RemoteCheckoutsRootItem;

        return mode == ViewMode.ContentView;
    }

    protected override uint SortLevel
    {
        get
        {
            return 0x00010064u;
        }
    }
}
