/*
 * Code-behind for a themed window that shows a field tree in a DevExpress tree list and keeps its
 * checkboxes in step with a FieldManagementModel. When the data context changes, the old model's
 * listeners are removed, the grid and tree are bound to the new context as IFSModel, and the new
 * model's listeners are attached; closing the window removes them again. Unmodified Left and Right
 * keys navigate, collapse and expand nodes, sorting is handed to FolderViewComparer, and
 * TrySelectItem focuses a child by id. Checking a group node pushes the state down its subtree and
 * recomputes parent tri-states, with a flag that stops nested check events from propagating again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorroNix.FieldManagement.Models;
using TorroNix.FileView.Models;
using TorroNix.FileView.Views;
using TorroNix.SystemItems;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.Common.Commands;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;

namespace TorroNix.FieldManagement.Views
{
    /// <summary>
    /// Interaktionslogik für FieldManagement.xaml
    /// </summary>
    internal partial class FieldManagement : DevExpress.Xpf.Core.ThemedWindow
    {
        #region Designer-Abhängigkeitseigenschaften

        /// <summary>
        /// Backing store for ShowBorder, registered on this window type with a default of true; the
        /// ShowBorder property below only reads and writes this value.
        /// </summary>
        public static readonly DependencyProperty ShowBorderProperty = DependencyProperty.Register("ShowBorder",
            typeof(bool), typeof(FieldManagement), new PropertyMetadata(true));

        #endregion

        // Konstruktor
        public FieldManagement()
        {
            InitializeComponent();
        }


        #region Ereignismemberfunktionen

        /// <summary>
        /// The outgoing model unsubscribes before anything is rebound, so it stops reacting to
        /// events once it is replaced. The grid and tree then get the new context cast to IFSModel,
        /// which is null when the context is not one.
        /// </summary>
        private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is FieldManagementModel model)
            {
                model.RemoveListeners();
            }

            IFSModel fileViewModel = DataContext as IFSModel;

            grid.Model = fileViewModel;
            treeView.Model = fileViewModel;

            // Only a FieldManagementModel gets listeners and an initial focus. Row handle 0 is the
            // first visible row, so with nothing focused the first row is focused and the tree
            // takes keyboard focus.
            if (e.NewValue is FieldManagementModel)
            {
                FieldManagementModel FieldModel = e.NewValue as FieldManagementModel;
                FieldModel.AddListeners();

                // Select root node if nothing is selected
                if (treeView.FocusedNode == null)
                {
                    treeView.FocusedRowHandle = 0;
                    treeView.Focus();
                }
            }
        }

        public bool ShowBorder
        {
            get
            {
                return (bool)GetValue(ShowBorderProperty);
            }
            set
            {
                SetValue(ShowBorderProperty, value);
            }
        }

        /// <summary>
        /// The hit test runs against treeView even though the event comes from the grid; a click
        /// that lands in the data area clears the focused node.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            GridViewHitInfoBase hitInfo = treeView.CalcHitInfo(e.GetPosition(treeView));

            // if no grid element is selected -> deselect items to unset the IsFocusedRow inxet to collapsed create file button
            if (hitInfo.IsDataArea)
            {
                treeView.FocusedNode = null;
            }
        }

        /// <summary>
        /// Unmodified Left and Right are marked handled so the tree's own key handling does not
        /// also run; keys pressed with any modifier, and all other keys, pass through unchanged.
        /// </summary>
        private void grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    TreeListNode node = treeView.FocusedNode;

                    // Select root node if nothing is selected
                    if (node == null)
                    {
                        // With no focused node, the first row is focused and the keystroke goes no
                        // further.
                        treeView.FocusedRowHandle = 0;
                        return;
                    }

                    if (e.Key == Key.Left)
                    {
                        // Select paren node if left key is pressed except if the node is a root node
                        if (!node.IsExpanded || node.IsExpandButtonVisible != DevExpress.Utils.DefaultBoolean.True)
                        {
                            // A collapsed or non-expandable node moves focus to its parent, while
                            // a top-level node keeps focus. An expanded node keeps focus here and
                            // is collapsed below.
                            if (node.ParentNode != null)
                            {
                                treeView.FocusedNode = node.ParentNode;
                            }
                        }

                        // Collapse focused node with childs if necessary
                        if (treeView.FocusedNode.IsExpanded)
                        {
                            // Acts on whichever node now has focus. Example: Left on a leaf under
                            // an expanded group first moves focus to the group, then collapses the
                            // group and all its descendants in the same keystroke.
                            treeView.FocusedNode.CollapseAll();
                        }
                    }
                    else if (e.Key == Key.Right)
                    {
                        // Expand node recursively if right key is pressed
                        // if the node has child elements and is expandable also expand the child elements
                        // if at least one child node is set to expandable
                        if ((node.IsExpandButtonVisible == DevExpress.Utils.DefaultBoolean.True) && (!node.IsExpanded))
                        {
                            // Right acts only on an expandable, collapsed node and opens all its
                            // descendants at once; an already expanded node is left as it is.
                            node.ExpandAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When both nodes hold BaseItem content, FolderViewComparer decides the order and the
        /// event is marked handled; otherwise the tree's default comparison applies.
        /// </summary>
        private void treeView_CustomColumnSort(object sender, TreeListCustomColumnSortEventArgs e)
        {
            BaseItem item1 = e.Node1.Content as BaseItem;
            BaseItem item2 = e.Node2.Content as BaseItem;
            if (item1 == null || item2 == null)
                return;
            e.Result = FolderViewComparer.StaticCompare(item1, item2);
            e.Handled = true;
        }

        /// <summary>
        /// Mirrors the listener removal in ViewDataContextChanged, so a model still bound when the
        /// window closes is detached too.
        /// </summary>
        private void FieldManagement_Closed(object sender, EventArgs e)
        {
            if (DataContext is FieldManagementModel model)
            {
                model.RemoveListeners();
            }
        }

        /// <summary>
        /// Calls from other threads are re-run synchronously on the dispatcher. A null parent or an
        /// empty id does nothing.
        /// </summary>
        internal void TrySelectItem(BaseItem parent, string id)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => TrySelectItem(parent, id));

                return;
            }

            if ((parent == null) || (string.IsNullOrEmpty(id)))
                return;

            try
            {
                // The lambda scans only the direct children of the collection it is given and
                // focuses the first FSNode whose item Id equals id; focus stays unchanged if none
                // matches.
                Action<TreeListNodeCollection> checkChilds = null;
                checkChilds = a =>
                {
                    FSNode FSNParent = a.OfType<FSNode>().Where(p => p.Item.Id == id).FirstOrDefault();
                    if (FSNParent != null)
                    {
                        treeView.FocusedNode = FSNParent;
                    }
                };

                // When parent is the model's root item, its children are searched among the tree's
                // top-level nodes instead of looking up a node for parent.
                if (parent.Id == grid.Model?.RootItem?.Id)
                {
                    checkChilds(treeView.Nodes);
                    return;
                }

                FSNode node = treeView.GetNodeByContent(parent) as FSNode;
                if (node == null)
                    return;

                // A collapsed parent is expanded first and the search runs in the callback passed
                // to Expand; an expanded parent is searched at once.
                if (!node.IsExpanded)
                    node.Expand(() => checkChilds(node.Nodes));
                else
                    checkChilds(node.Nodes);
            }
            catch (Exception)
            {
            }

        }

        #region Check State Changed
        /// <summary>
        /// Set while a group's subtree is being changed from code, so the check-state events raised
        /// by those changes only sync the model and skip group propagation.
        /// </summary>
        private bool m_IgnoreCheckStateChangedEvents;
        /// <summary>
        /// Must be true for CheckAllChilds to change any child; it is set when a group propagation
        /// starts.
        /// </summary>
        private bool m_CheckChilds;

        /// <summary>
        /// Applies only while checkboxes are shown. Each direct child that the model blocks for
        /// selection gets a disabled checkbox and is forced checked; unblocked children stay
        /// enabled and keep their current state.
        /// </summary>
        private void TreeView_NodeLoaded(object sender, TreeListNodeEventArgs e)
        {
            var model = DataContext as FieldManagementModel;
            if (model != null && model.ShowCheckBoxes)
            {
                var node = e?.Node as FSNode;
                if (node != null)
                {
                    foreach (var child in node.Nodes.OfType<FSNode>())
                    {
                        var blocked = model.IsBlockedForSelection(child.Item.Id);
                        child.IsCheckBoxEnabled = !blocked;
                        if (blocked)
                        {
                            child.IsChecked = blocked;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The model is synced first, then the change is propagated. For a FieldItem that is not
        /// blocked, a definite checked state is written to the model; an indeterminate (null) state
        /// is not.
        /// </summary>
        private void TreeView_NodeCheckStateChanged(object sender, TreeListNodeEventArgs e)
        {
            var model = DataContext as FieldManagementModel;
            if (model != null && model.ShowCheckBoxes)
            {
                var node = e?.Node;
                var n = node as FSNode;
                if (n != null)
                {
                    FieldItem f = n.Item as FieldItem;
                    if (f != null)
                    {
                        if (!model.IsBlockedForSelection(f.Id))
                        {
                            // Setze korrekten Wert im Model
                            if (n.IsChecked.HasValue)
                            {
                                model.SetSelection(f.Id, n.IsChecked.Value);
                            }
                        }
                    }
                    // During an update made from code, the handler stops here, so neither group
                    // propagation nor the parent update at the end runs for nested events.
                    if (m_IgnoreCheckStateChangedEvents)
                        return;
                    // If a field group item is checked set the state of all subitems to this value
                    if (n.Item is FieldGroupItem)
                    {

                        try
                        {
                            // The flag is raised before any child changes and cleared in finally,
                            // so it is reset even if the update throws.
                            m_IgnoreCheckStateChangedEvents = true;
                            m_CheckChilds = true;
                            if (n.IsChecked.HasValue)
                            {
                                bool b = n.IsChecked.GetValueOrDefault();
                                Action code = () =>
                                {
                                    UpdateSubtree(model, n, b);
                                    UpdateNode(n);
                                };

                                // Checking expands nodes on the way down (see UpdateSubtree), so
                                // it runs through ProgressWrapper with a please-wait message;
                                // unchecking runs inline.
                                if (b)
                                {
                                    ProgressWrapper.RunJob(new WpfParentWindow(this), tr._("MsgPleaseWait"),
                                        a =>
                                        {
                                            code();
                                        }
                                    );
                                }
                                else
                                {
                                    code();
                                }
                            }
                        }
                        finally
                        {
                            m_IgnoreCheckStateChangedEvents = false;
                        }
                    }

                    // Recomputes the parent's tri-state after each user change; a top-level node
                    // has no FSNode parent, and UpdateNode ignores null.
                    UpdateNode(n.ParentNode as FSNode);
                }
            }
        }



        /// <summary>
        /// Derives a node's tri-state from its direct children: true if all are checked, false if
        /// all are unchecked, otherwise null. Example: children true, false, true give null. With
        /// no children the first All test is true, so the node becomes checked. The value is only
        /// written when it differs.
        /// </summary>
        private void UpdateNode(FSNode fsNode)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateNode(fsNode));
                return;
            }
            if (fsNode != null)
            {
                bool? newState = null;
                if (fsNode.Nodes.All(a => a.IsChecked == true))
                    newState = true;
                else if (fsNode.Nodes.All(a => a.IsChecked == false))
                    newState = false;

                if (fsNode.IsChecked != newState)
                    fsNode.IsChecked = newState;

            }
        }

        /// <summary>
        /// Applies state to a node's descendants. For true, the work runs in the callback passed to
        /// Expand; for false, it runs at once. After the children are set, a group node's own
        /// tri-state is recomputed from them.
        /// </summary>
        private void UpdateSubtree(FieldManagementModel model, FSNode fsNode, bool state)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateSubtree(model, fsNode, state));
                return;
            }
            Action action = () =>
            {
                CheckAllChilds(model, fsNode, state);
                if (fsNode.Item is FieldGroupItem)
                {
                    UpdateNode(fsNode);
                }
            };
            // we need to expand the node if the state is set to true! Otherwise the filter will always return false.
            if (state)
                fsNode.Expand(action);
            else
                action();
        }

        /// <summary>
        /// Children whose checkbox is disabled, meaning blocked items, are skipped. A differing
        /// child has its state set only if it is a FieldItem, but UpdateSubtree then recurses into
        /// every differing child, so group children are reached through their descendants and
        /// recomputed by UpdateNode.
        /// </summary>
        private void CheckAllChilds(FieldManagementModel model, FSNode fsNode, bool state)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => CheckAllChilds(model, fsNode, state));
                return;
            }

            // The ToArray snapshot keeps the loop off the live collection while states are being
            // set.
            foreach (FSNode n in fsNode.Nodes.OfType<FSNode>().ToArray())
            {
                if (n.IsCheckBoxEnabled)
                {
                    // A child already in the target state is skipped together with its whole
                    // subtree.
                    if (n.IsChecked != state && m_CheckChilds)
                    {
                        if (m_CheckChilds)
                            if (n.Item is FieldItem)
                            {
                                n.IsChecked = state;
                            }
                        UpdateSubtree(model, n, state);
                    }
                }
            }
        }
        #endregion
    }
    #endregion
}
