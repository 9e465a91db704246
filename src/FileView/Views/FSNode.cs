/*
 * Presents one BaseItem as a tree-list row and keeps its child rows in step with the parent view's
 * model. Setting Item subscribes to the item's structure and property events, which post row
 * refreshes onto the parent's dispatcher. ReloadChildren cancels any earlier load and fetches
 * children off the UI thread through LoadChildren. LoadChildren reuses existing child nodes whose
 * items compare equal and reloads those that were expanded, after which ReloadChildren runs queued
 * post-expand actions and notifies the parent. Between reloads, change events from the attached
 * child collection add and remove rows one at a time, and CleanupChildNodes tears children down
 * with parent notifications around each removal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelveVo;
using TorroNix.Collections;
using TorroNix.SystemItems;
using MelnoTec.Common;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;

namespace TorroNix.FileView.Views
{
    class FSNode : TreeListNode, IDisposable
    {
        BaseItem m_item;
        FSTreeListView m_parent;
        bool m_loading;
        CancellationTokenSource m_cancelSource;
        TreeListNodeCollection m_nodes;
        IBaseItemCollection m_nodeSource;
        /// <summary>
        /// Callbacks queued by Expand(Action); they are run and cleared once the next
        /// ReloadChildren finishes. Access is guarded by locking the list itself.
        /// </summary>
        List<Action> m_postExpandActions = new List<Action>();
        static int cnt;
        int id = ++cnt;
        /// <summary>
        /// Each thread holds its own value, so a collection set here only affects nodes whose node
        /// collection is created on that thread.
        /// </summary>
        [ThreadStatic]
        static TreeListNodeCollection m_overrideNodesCollection;
        public FSNode(FSTreeListView parent, BaseItem item)
        {
            m_parent = parent;
            // Child rows are read and changed through this cached reference from here on.
            m_nodes = Nodes;
            // Must follow the m_parent assignment, because the Item setter reads m_parent.Model to
            // decide whether the expand button shows.
            Item = item;
        }
        public static TreeListNodeCollection OverrideNodesCollection
        {
            get { return m_overrideNodesCollection; }
            set { m_overrideNodesCollection = value; }
        }
        protected override DevExpress.Data.TreeList.ITreeListNodeCollection CreateNodeCollection()
        {
            // Falls back to the base implementation whenever no per-thread override is set.
            return OverrideNodesCollection ?? base.CreateNodeCollection();
        }
        public void Dispose()
        {
            // Assigning null through the setter unsubscribes from the item's events and hides the
            // expand button.
            Item = null;
            m_cancelSource?.Dispose();
            if (m_nodeSource != null)
            {
                // Detaching before disposing stops the source from raising changes into this node
                // while it is torn down.
                m_nodeSource.CollectionChanged -= NodeSourceCollectionChanged;
                m_nodeSource.Dispose();
                m_nodeSource = null;
            }
        }
        public BaseItem Item
        {
            get { return m_item; }
            set
            {
                if (m_item != value)
                {
                    if (m_item != null)
                    {
                        m_item.StructureChanged -= ItemStructureChanged;
                        m_item.PropertyChanged -= ItemPropertyChanged;
                    }
                    m_item = value;
                    if (m_item != null)
                    {
                        m_item.StructureChanged += ItemStructureChanged;
                        m_item.PropertyChanged += ItemPropertyChanged;
                        // The button shows only when the model reports children; a null Model
                        // makes the comparison false, so it stays hidden.
                        IsExpandButtonVisible = m_parent.Model?.HasChildren(m_item) == true ? DefaultBoolean.True : DefaultBoolean.False;
                    }
                    else
                    {
                        IsExpandButtonVisible = DefaultBoolean.False;
                    }
                    RaisePropertyChanged(nameof(Item));
                }             
                // Runs even when the item is unchanged, so re-assigning the same item still pushes
                // it into the row content.
                Content = m_item;
            }
        }
        void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The item may raise this on any thread, so the refresh is posted to the dispatcher
            // and RowHandle is read when it runs.
            m_parent.Dispatcher.BeginInvoke((Action)(() => m_parent.DataControl.RefreshRow(RowHandle)));
        }

        void ItemStructureChanged(object sender, EventArgs e)
        {
            m_parent.Dispatcher.BeginInvoke((Action)DoItemStructureChanged);
        }

        public void ResetNodeChildren()
        {
            m_parent.Dispatcher.BeginInvoke((Action)DoResetNodeChildren);
        }
        public bool IsLoading
        {
            get { return m_loading; }
            private set
            {
                if (m_loading != value)
                {
                    m_loading = value;
                    RaisePropertyChanged(nameof(IsLoading));
                }
            }
        }
        /// <summary>
        /// If the item no longer has children, its child rows are dropped and collapsed; nothing
        /// happens while Model is null.
        /// </summary>
        void DoItemStructureChanged()
        {
            if (m_parent.Model != null)
            {
                IsExpandButtonVisible = m_parent.Model.HasChildren(m_item)
                    ? DefaultBoolean.True
                    : DefaultBoolean.False;
                if (IsExpandButtonVisible == DefaultBoolean.False)
                    CleanupChildNodes();
                m_parent.DataControl.RefreshRow(RowHandle);
            }
        }
        /// <summary>
        /// Unlike DoItemStructureChanged, this always collapses and clears the children, even when
        /// the item still has some.
        /// </summary>
        void DoResetNodeChildren()
        {
            if (m_parent.Model != null)
            {
                IsExpanded = false;
                IsExpandButtonVisible = m_parent.Model.HasChildren(m_item)
                    ? DefaultBoolean.True
                    : DefaultBoolean.False;
                CleanupChildNodes();
                m_parent.DataControl.RefreshRow(RowHandle);
            }
        }
        public async Task ReloadChildren(CancellationToken? parentToken = null)
        {
            // Cancels this node's earlier load, if any, before a new token source replaces it.
            m_cancelSource?.Cancel();
            IsLoading = true;
            CancellationTokenSource tokenSource = null;

            try
            {
                m_cancelSource = new CancellationTokenSource();
                var token = m_cancelSource.Token;
                // Linking lets a reload started by an ancestor's LoadChildren be cancelled with
                // that ancestor, as well as by a newer reload of this node.
                if (parentToken != null)
                {
                    tokenSource = CancellationTokenSource.CreateLinkedTokenSource(m_cancelSource.Token, parentToken.Value);
                    token = tokenSource.Token;
                }
                await LoadChildren(token);

                if (m_parent.Model != null)
                {
                    IsExpandButtonVisible = (m_parent.Model?.HasChildren(m_item) ?? false)
                        ? DefaultBoolean.True
                        : DefaultBoolean.False;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other failures are logged and do not propagate, so the post-expand actions and
                // OnNodeLoaded below still run.
                Logging.WriteException(ex);
            }
            finally
            {
                IsLoading = false;
                tokenSource?.Dispose();
            }
            Action[] actions;
            // The list is snapshotted and cleared under the lock but run outside it, so an action
            // queued while these run waits for the next reload.
            lock (m_postExpandActions)
            {
                actions = m_postExpandActions.ToArray();
                m_postExpandActions.Clear();
            }
            foreach (Action a in actions)
            {
                a();
            }
            // Called after every attempt, including cancelled or failed ones.
            m_parent.OnNodeLoaded(this);
        }
        void CleanupChildNodes()
        {
            if (m_nodeSource != null)
            {
                m_nodeSource.CollectionChanged -= NodeSourceCollectionChanged;
            }

            // Parent is told about each child before the collection is cleared, and again after
            // each child is torn down.
            var removeNodes = m_nodes.OfType<FSNode>().ToArray();
            foreach (var n in removeNodes)
            {
                m_parent.OnRemovingNode(n);
            }
            // Collapses even when there are no child rows.
            IsExpanded = false;
            if (removeNodes.Length > 0)
            {
                m_parent?.DataControl?.BeginDataUpdate();
                m_nodes.Clear();
                m_parent?.DataControl?.EndDataUpdate();
                // A throw while tearing down one child is logged and skips the remaining children.
                try
                {
                    foreach (var n in removeNodes)
                    {
                        // Recurses into the child's own children; false keeps the child's Item
                        // reference while dropping its event subscriptions.
                        n.RemoveFromView(false);
                        m_parent.OnNodeRemoved(n);
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
            if (m_nodeSource != null)
            {
                m_nodeSource.Dispose();
                m_nodeSource = null;
            }
        }

        /// <summary>
        /// Writes m_item directly rather than through the Item setter, so no property change is
        /// raised and the expand button is left as it was.
        /// </summary>
        public void RemoveFromView(bool removeItemReference = true)
        {
            CleanupChildNodes();
            if (m_item != null)
            {
                m_item.StructureChanged -= ItemStructureChanged;
                m_item.PropertyChanged -= ItemPropertyChanged;
            }
            if (removeItemReference)
            {
                m_item = null;
            }
        }
        async Task LoadChildren(CancellationToken ct)
        {
            if (m_nodeSource != null)
            {
                m_nodeSource.CollectionChanged -= NodeSourceCollectionChanged;
                m_nodeSource.Dispose();
                m_nodeSource = null;
            }
            // GetChildren runs on the thread pool; the token only stops a task that has not
            // started yet. With no model the source is null.
            var srcSource = m_parent?.Model != null
                ? await Task.Run(async () => await m_parent.Model?.GetChildren(Item), ct)
                : null;

            // A source fetched after cancellation was never attached, so it is disposed here
            // before the throw.
            if (ct.IsCancellationRequested && srcSource != null)
            { 
                srcSource.Dispose();
            }
            ct.ThrowIfCancellationRequested();

            // Matched nodes are taken out of this list; whatever remains after the loop no longer
            // exists in the source and is removed from view.
            var removeNodes = m_nodes.OfType<FSNode>().ToList();
            var expanded = new List<FSNode>();
            var autoSelected = new List<FSNode>();

            m_parent.DataControl.BeginDataUpdate();
            m_nodes.Clear();
            // An empty list stands in for a missing source, so after a completed load m_nodeSource
            // is never null.
            if (srcSource == null)
                srcSource = BaseItem.EmptyList;
            m_nodeSource = srcSource;
            m_nodeSource.CollectionChanged += NodeSourceCollectionChanged;

            foreach (var tobj in m_nodeSource.ToArray())
            {
                // Matching uses Equals, so an expanded child A that comes back as an equal
                // instance A2 keeps its node, takes A2 through the setter, and is reloaded below.
                var n = removeNodes.FirstOrDefault(a => a.Item.Equals(tobj));
                if (n != null)
                {
                    n.Item = tobj;
                    removeNodes.Remove(n);
                    if (n.IsExpanded)
                        expanded.Add(n);
                }
                else
                {
                    n = new FSNode(m_parent, tobj);
                    // Only newly created nodes are auto-selected; reused nodes keep whatever
                    // selection they had.
                    if (m_parent.AutoselectNodes?.Contains(tobj.Id) == true)
                    {
                        autoSelected.Add(n);
                    }
                }
                m_nodes.Add(n);
            }

            m_parent.DataControl.EndDataUpdate();
            // Selection waits until EndDataUpdate so the new rows have valid row handles.
            foreach (var tr in autoSelected.Where(n => m_nodes.Contains(n)))
            {
                m_parent.DataControl.SelectItem(tr.RowHandle);
            }

            foreach (var tr in removeNodes)
            {
                tr.RemoveFromView();
            }

            // Expanded children reload one after another on this node's token; a child's
            // cancellation is swallowed and rethrown only if this node's own token was cancelled.
            foreach (var n in expanded.Where(m_nodes.Contains))
            {
                try
                {
                    await n.ReloadChildren(ct);
                }
                catch (OperationCanceledException) { }
                ct.ThrowIfCancellationRequested();
            }

            m_parent.RaiseDataChanged();
        }
        /// <summary>
        /// May be raised on any thread; the Add and Remove handlers run inline on the dispatcher
        /// thread and are posted to it otherwise.
        /// </summary>
        void NodeSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    Action removeAction = () =>
                    {
                        foreach (var t in e.OldItems.Cast<BaseItem>())
                        {
                            // Reference equality here, unlike the Equals match in LoadChildren.
                            var n = m_nodes.OfType<FSNode>().FirstOrDefault(tr => tr.Item == t);
                            if (n != null)
                            {
                                m_parent.OnRemovingNode(n);
                                // When the removed row is current and the last sibling, the
                                // current item moves up to this node's item.
                                if (m_parent.DataControl.CurrentItem == n.Item && m_nodes.Last() == n)
                                {
                                    m_parent.DataControl.CurrentItem = (n.ParentNode as FSNode)?.Item;
                                }
                                m_nodes.Remove(n);
                                m_parent.OnNodeRemoved(n);
                                // Through the setter this unsubscribes the removed node from its
                                // item's events.
                                n.Item = null;
                            }
                        }
                    };
                    if (m_parent.Dispatcher.CheckAccess())
                        removeAction();
                    else
                        m_parent.Dispatcher.BeginInvoke(removeAction);
                    break;
                case NotifyCollectionChangedAction.Add:
                    Action addAction = () =>
                    {
                        foreach (BaseItem t in e.NewItems.Cast<BaseItem>())
                        {
                            var n = m_nodes.OfType<FSNode>().FirstOrDefault(a => a.Item == t);
                            // An item that already has a node is skipped, so repeated adds create
                            // no duplicate rows.
                            if (n == null)
                            {
                                n = new FSNode(m_parent, t);

                                var ds = m_parent.DataProvider;
                                if (ds != null)
                                {
                                    // Sorting is turned off only for this single insert and always
                                    // turned back on in the finally block.
                                    ds.DisableSort = m_parent.DisableNewItemSort;
                                    try
                                    {
                                        m_nodes.Add(n);
                                    }
                                    finally
                                    {
                                        ds.DisableSort = false;
                                    }
                                }
                                else
                                    m_nodes.Add(n);
                                if (m_parent.AutoselectNodes?.Contains(t.Id) == true)
                                {
                                    m_parent.DataControl.SelectItem(n.RowHandle);
                                    m_parent.FocusedNode = n;
                                }
                            }
                        }
                    };
                    if (m_parent.Dispatcher.CheckAccess())
                        addAction();
                    else
                        m_parent.Dispatcher.BeginInvoke(addAction);
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    // Both actions become a removal of the old items followed by an addition of
                    // the new ones; a moved item gets a new node and loses its expansion.
                    var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, e.OldItems, e.OldStartingIndex);
                    NodeSourceCollectionChanged(sender, args);
                    args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e.NewItems, e.NewStartingIndex);
                    NodeSourceCollectionChanged(sender, args);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset rebuilds all children through a full reload on the dispatcher, with
                    // no parent token; any exception is discarded.
                    m_parent.Dispatcher.BeginInvoke((Action)(async () =>
                    {
                        try
                        {
                            await ReloadChildren(default(CancellationToken?));
                        }
                        catch
                        { }
                    }));
                    break;
            }
        }
        /// <summary>
        /// Does nothing while the node is expanded or loading, or when the model reports no
        /// children; otherwise the parent expands the row by its handle.
        /// </summary>
        public void Expand()
        {
            if (IsExpanded || IsLoading || m_parent.Model?.HasChildren(m_item) != true)
            {
                return;
            }

            m_parent.ExpandNode(RowHandle);
        }
        /// <summary>
        /// Runs the action at once when there is nothing to wait for. Otherwise it is queued; if a
        /// load is already running, that load runs it when it finishes.
        /// </summary>
        public void Expand(Action postExpandAction)
        {
            if (IsExpanded)
            {
                postExpandAction();
                return;
            }
            if (m_parent.Model?.HasChildren(m_item) != true)
            {
                postExpandAction();
                return;
            }
            lock (m_postExpandActions)
            {
                m_postExpandActions.Add(postExpandAction);
                if (IsLoading)
                    return;
            }

            Expand();
        }
    }
}
