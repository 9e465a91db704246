/*
 * Hosts a folder tree (folderView), a content tree (fileView) and a preview panel, and drives both
 * navigation and layout for them. Two-way dependency properties hold the splitter ratios:
 * PushLayout turns them into star sizes, and the size-changed handlers write dragged sizes back.
 * m_blockSizeUpdates stops each side from feeding the other. GotoPath(p) stores a pending request
 * with a TaskCompletionSource. The private GotoPath is then re-run on every node expand or load
 * event of either tree. Each run walks as far as the loaded nodes allow, expands the next node and
 * returns, until it completes the task with the found item or null.
 */
using TorroNix.FileView;
using TorroNix.FileView.Views;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Utils;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Printing;
using NGettext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TorroNix.FileView.Views
{
    /// <summary>
    /// Interaktionslogik für FSView.xaml
    /// </summary>
    public partial class FSView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// When set, navigation is confined to this connection, and the folder tree's root node
        /// stands for it; requests for any other server complete with null. When null, the folder
        /// tree's top-level nodes are searched for the requested server.
        /// </summary>
        public static readonly DependencyProperty RootConnectionProperty = DependencyProperty.Register(nameof(RootConnection), typeof(SystemConnection), typeof(FSView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Bound to the view model in the constructor; every change re-runs PushLayout, which
        /// shows, hides or reorients the preview panel.
        /// </summary>
        public static readonly DependencyProperty PreviewModeProperty = DependencyProperty.Register(nameof(PreviewMode), typeof(PreviewMode), typeof(FSView), new FrameworkPropertyMetadata(PreviewMode.None, PreviewModePropertyChanged));
        /// <summary>
        /// Share of the width given to the tree panel, 0.33 by default. TreePanel_SizeChanged
        /// writes it back after a drag, so the two-way binding can keep the splitter position; each
        /// change re-runs PushLayout.
        /// </summary>
        public static readonly DependencyProperty TreeContentFactorProperty = DependencyProperty.Register(nameof(TreeContentFactor), typeof(double), typeof(FSView), new FrameworkPropertyMetadata(0.33, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, TreeContentFactorPropertyChanged));
        /// <summary>
        /// Share of the content area given to the content list rather than the preview, 0.67 by
        /// default. It is measured along the width or the height, depending on the content group's
        /// orientation.
        /// </summary>
        public static readonly DependencyProperty ContentPreviewFactorProperty = DependencyProperty.Register(nameof(ContentPreviewFactor), typeof(double), typeof(FSView), new FrameworkPropertyMetadata(0.67, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ContentPreviewFactorPropertyChanged));
        /// <summary>
        /// True from a key going down inside this control until a key comes up, as set by the
        /// preview key handlers; it binds two-way so a bound consumer can read it.
        /// </summary>
        public static readonly DependencyProperty IsKeyboardPressedWithinProperty = DependencyProperty.Register(nameof(IsKeyboardPressedWithin), typeof(bool), typeof(FSView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        internal SystemConnection RootConnection
        {
            get { return (SystemConnection)GetValue(RootConnectionProperty); }
            set { SetValue(RootConnectionProperty, value); }
        }

        internal PreviewMode PreviewMode
        {
            get { return (PreviewMode)GetValue(PreviewModeProperty); }
            set { SetValue(PreviewModeProperty, value); }
        }

        internal double TreeContentFactor
        {
            get { return (double)GetValue(TreeContentFactorProperty); }
            set { SetValue(TreeContentFactorProperty, value); }
        }

        internal double ContentPreviewFactor
        {
            get { return (double)GetValue(ContentPreviewFactorProperty); }
            set { SetValue(ContentPreviewFactorProperty, value); }
        }

        internal bool IsKeyboardPressedWithin
        {
            get { return (bool)GetValue(IsKeyboardPressedWithinProperty); }
            set { SetValue(IsKeyboardPressedWithinProperty, value); }
        }

        /// <summary>
        /// The pending navigation request; null when none is waiting. Every event-driven GotoPath
        /// run resumes this request from the top of the folder tree.
        /// </summary>
        private GotoPath m_goto;
        /// <summary>
        /// Task of the pending request. On every terminal outcome it is completed and then cleared
        /// together with m_goto, so a finished request is never completed twice.
        /// </summary>
        private TaskCompletionSource<BaseItem> m_gotoTcs;
        /// <summary>
        /// Items whose ShowViewControl is set hand the rest of their content path to this wrapper;
        /// while it is null, such requests stay pending.
        /// </summary>
        private MelnoTec.DMS.ClientPlugin.API.IViewControlWrapper m_viewControlWrapper;
        /// <summary>
        /// Re-entrancy flag shared by PushLayout and the two size-changed handlers; while it is
        /// set, the others return at once.
        /// </summary>
        private bool m_blockSizeUpdates;

        public FSView()
        {
            InitializeComponent();
            // The view model's PreviewMode (preview off, right or below) drives the panel layout.
            SetBinding(PreviewModeProperty, new System.Windows.Data.Binding(nameof(PreviewMode)));
            // Applies the default factors and preview mode once before any property change has
            // occurred.
            PushLayout();
            // These four handlers resume a pending navigation. A walk that expanded a node and
            // returned continues when that node's children arrive in either tree.
            folderView.treeView.NodeExpanded += (s, a) => GotoPath();
            folderView.treeView.NodeLoaded += (s, a) => GotoPath();
            fileView.treeView.NodeExpanded += (s, a) => GotoPath();
            fileView.treeView.NodeLoaded += (s, a) => GotoPath();
        }

        /// <summary>
        /// Layout changes from the outside are pushed into the panels. When the change comes from a
        /// size-changed handler, the flag makes PushLayout return, so the user's dragged sizes are
        /// not overwritten.
        /// </summary>
        private static void PreviewModePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FSView)o).PushLayout();
        }

        private static void TreeContentFactorPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FSView)o).PushLayout();
        }

        private static void ContentPreviewFactorPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FSView)o).PushLayout();
        }

        /// <summary>
        /// Turns the factors into star lengths. Example: TreeContentFactor 0.33 gives the tree
        /// 0.33* and the content 0.67*, a third and two thirds of the width. In Horizontal mode
        /// with ContentPreviewFactor 0.67, the content list gets 0.67* of the width and the preview
        /// 0.33* beside it; Vertical splits the height the same way. None collapses the preview and
        /// leaves the orientation as it was.
        /// </summary>
        private void PushLayout()
        {
            if (m_blockSizeUpdates)
                return;

            // Any size-changed handler that runs while the flag is set returns without writing
            // factors back, so intermediate panel sizes are not recorded.
            m_blockSizeUpdates = true;

            try
            {
                treePanel.ItemWidth = new System.Windows.GridLength(TreeContentFactor, System.Windows.GridUnitType.Star);
                contentRootPanel.ItemWidth = new System.Windows.GridLength(1 - TreeContentFactor, System.Windows.GridUnitType.Star);

                switch (PreviewMode)
                {
                    case PreviewMode.None:
                        previewPanel.Visibility = Visibility.Collapsed;
                        contentPanel.ItemWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        contentPanel.ItemHeight = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        break;
                    case PreviewMode.Horizontal:
                        contentGroup.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        previewPanel.Visibility = Visibility.Visible;
                        previewPanel.ItemWidth = new System.Windows.GridLength(1 - ContentPreviewFactor, System.Windows.GridUnitType.Star);
                        previewPanel.ItemHeight = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        contentPanel.ItemWidth = new System.Windows.GridLength(ContentPreviewFactor, System.Windows.GridUnitType.Star);
                        contentPanel.ItemHeight = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        break;
                    case PreviewMode.Vertical:
                        contentGroup.Orientation = System.Windows.Controls.Orientation.Vertical;
                        previewPanel.Visibility = Visibility.Visible;
                        previewPanel.ItemWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        previewPanel.ItemHeight = new System.Windows.GridLength(1 - ContentPreviewFactor, System.Windows.GridUnitType.Star);
                        contentPanel.ItemWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        contentPanel.ItemHeight = new System.Windows.GridLength(ContentPreviewFactor, System.Windows.GridUnitType.Star);
                        break;
                }
            }
            finally
            {
                // Cleared in finally so that a throwing panel setter cannot leave both layout
                // paths blocked for good.
                m_blockSizeUpdates = false;
            }
        }

        /// <summary>
        /// Starts a navigation request and returns a task for its result. Awaiters of an earlier
        /// request get a canceled task, since only one request is pending at a time. The walk is
        /// tried at once, and tree events finish it later.
        /// </summary>
        internal Task<BaseItem> GotoPath(GotoPath p)
        {
            m_gotoTcs?.SetCanceled();
            m_goto = p;
            // The local copy is returned because the immediate run below can complete the request
            // and null m_gotoTcs before this method returns.
            var tcs = m_gotoTcs = new TaskCompletionSource<BaseItem>();
            GotoPath();
            return tcs.Task;
        }

        /// <summary>
        /// Resumable walk in three phases. First the StructurePath ids are followed in the folder
        /// tree, then the ContentPath ids in the content tree, then a version inside a file. Each
        /// run starts again at the top. A collapsed or still loading node on the way is expanded
        /// and the run returns; that node's expand or load event calls here again. A run ends when
        /// it completes the task or waits.
        /// </summary>
        private void GotoPath()
        {
            // Tree events and callers may arrive on other threads; the walk touches controls, so
            // it is re-posted to the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(GotoPath));
                return;
            }

            try
            {
                // Until the folder tree has a loaded root there is nothing to walk; the NodeLoaded
                // event resumes the walk later.
                if (folderView.treeView.RootNode == null || folderView.treeView.RootNode.IsLoading)
                    return;

                // Tree events fire all the time, so with no pending request the run does nothing.
                if (m_goto == null)
                    return;

                // A request without a server, or one for a server other than RootConnection,
                // cannot be shown here and completes with null.
                if (m_goto.Server == null || (RootConnection != null && RootConnection != m_goto.Server))
                {
                    m_gotoTcs?.SetResult(null);
                    m_gotoTcs = null;
                    m_goto = null;
                    return;
                }

                // The node reached so far. It is reused across all three phases and may still be a
                // folder tree node when the content phase begins.
                FSNode structureNode = null;

                fileView.Focus();

                // selektierte Knoten oben in das Stack legen:
                if (m_goto.TryKeepTree && m_goto.ContentPath != null && m_goto.ContentPath.Length > 0 &&
                    fileView.treeView.RootNode != null)
                {
                    // With TryKeepTree, ContentPath[0] is first searched among the selected
                    // content nodes and their ancestors. A hit skips the folder phase, so the
                    // folder selection stays as it is.
                    var stack = new Stack<FSNode>(fileView.grid.GetSelectedNodes()?.OfType<FSNode>() ?? Array.Empty<FSNode>());
                    // Keeps shared ancestors from being pushed twice. Two selected files in one
                    // folder push that folder only once.
                    var checkSet = new HashSet<FSNode>(stack);
                    // Only the first content id is looked for; the content phase later walks the
                    // whole ContentPath from the content tree root.
                    var id = m_goto.ContentPath[0];

                    while (stack.Any())
                    {
                        var n = stack.Pop();

                        if (ProxyItem.Is<BaseItem>(n.Item) && ProxyItem.As<BaseItem>(n.Item).Id == id)
                        {
                            structureNode = n;
                            break;
                        }

                        if (n.ParentNode is FSNode && !checkSet.Contains(n.ParentNode as FSNode))
                        {
                            stack.Push(n.ParentNode as FSNode);
                            checkSet.Add(n.ParentNode as FSNode);
                        }
                    }

                    // Fallback: a depth-first search over every node already present under the
                    // content root. Nothing is expanded here, so ids below unloaded nodes are not
                    // found.
                    if (structureNode == null)
                    {
                        stack.Push(fileView.treeView.RootNode);

                        while (stack.Any())
                        {
                            var n = stack.Pop();

                            if (ProxyItem.Is<BaseItem>(n.Item) && ProxyItem.As<BaseItem>(n.Item).Id == id)
                            {
                                structureNode = n;
                                break;
                            }

                            foreach (FSNode a in n.Nodes.OfType<FSNode>())
                            {
                                stack.Push(a);
                            }
                        }
                    }
                }

                // Ordnerstruktur durchlaufen
                int i = 0;
                // Set only when the content walk stops at a file with a path element left over;
                // that element is then the requested version.
                string version = null;

                // The folder phase runs only when the shortcut found no node.
                if (structureNode == null)
                {
                    if (RootConnection != null)
                    {
                        // While disconnected, a connect is queued unless the last attempt failed,
                        // so a failed server is not retried on every tree event. The request stays
                        // pending unless it has no structure path, in which case the folder
                        // selection is cleared and it completes with null.
                        if (!RootConnection.Connected)
                        {
                            if (!RootConnection.LastConnectFailed)
                                Dispatcher.BeginInvoke(new System.Action(() => RootConnection.Connect(false, true, false)));

                            if (m_goto.StructurePath == null || m_goto.StructurePath.GetLength(0) == 0)
                            {
                                folderView.grid.UnselectAll();
                                m_gotoTcs?.SetResult(null);
                                m_gotoTcs = null;
                                m_goto = null;
                            }

                            return;
                        }

                        // An empty structure path targets the connection root: the first top-level
                        // folder node is selected and the task completes with RootItem.
                        if (m_goto.StructurePath == null || m_goto.StructurePath.GetLength(0) == 0)
                        {
                            Select(folderView.grid, folderView.treeView.RootNode.Nodes.FirstOrDefault());
                            m_gotoTcs?.SetResult(RootConnection.RootItem);
                            m_gotoTcs = null;
                            m_goto = null;
                            return;
                        }

                        structureNode = folderView.treeView.RootNode;
                    }
                    else
                    {
                        // Without RootConnection, the top-level node whose ServerItem or PACItem
                        // uses the requested connection is the starting point.
                        foreach (FSNode a in folderView.treeView.Nodes.OfType<FSNode>())
                        {
                            // Server
                            if (a.Item is ServerItem || a.Item is PACItem)
                            {
                                var item = a.Item;

                                if (item.Connection == m_goto.Server)
                                {
                                    // Same connect handling as above, except that with no
                                    // structure path the server node is selected and returned.
                                    if (!item.Connection.Connected)
                                    {
                                        if (!item.Connection.LastConnectFailed)
                                            Dispatcher.BeginInvoke(new System.Action(() => item.Connection.Connect(false, true, false)));

                                        if (m_goto.StructurePath == null || m_goto.StructurePath.GetLength(0) == 0)
                                        {
                                            Select(folderView.grid, a);
                                            m_gotoTcs?.SetResult(item);
                                            m_gotoTcs = null;
                                            m_goto = null;
                                        }

                                        return;
                                    }

                                    // With StructurePath null, the server node is selected and
                                    // returned. With an empty array, it is selected and the run
                                    // goes on to the content phase at the server root, since the
                                    // loop below does nothing for length 0.
                                    if (m_goto.StructurePath == null || m_goto.StructurePath.Length == 0)
                                    {
                                        if (!a.IsExpanded && !a.IsLoading)
                                            a.Expand();
                                        Select(folderView.grid, a);

                                        if (m_goto?.StructurePath == null)
                                        {
                                            m_gotoTcs?.SetResult(item);
                                            m_gotoTcs = null;
                                            m_goto = null;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // A server node must be expanded and loaded before its
                                        // folders can be searched; the expand event resumes the
                                        // walk.
                                        if (!a.IsExpanded)
                                        {
                                            a.Expand();
                                            return;
                                        }

                                        if (a.IsLoading)
                                            return;
                                    }

                                    structureNode = a;
                                    break;
                                }
                            }
                        }
                    }

                    // No matching server node, or no structure path to follow, ends the request
                    // with null.
                    if (structureNode == null || m_goto.StructurePath == null)
                    {
                        m_gotoTcs?.SetResult(null);
                        m_gotoTcs = null;
                        m_goto = null;
                        return;
                    }

                    // i counts the StructurePath ids matched so far. Each pass steps one level
                    // deeper, returns to wait for loading, or completes.
                    while (i < m_goto.StructurePath.Length)
                    {
                        bool select = true;
                        FSNode childNode = null;
                        var children = structureNode.Nodes.OfType<FSNode>();

                        // At the first level, a lone child that is not a FolderItem is stepped
                        // into without using an id, since i stays 0. Example: the root's only
                        // child is a container; the next pass matches StructurePath[0] among that
                        // container's children.
                        if (i == 0 && children.Count() == 1 && !(children.FirstOrDefault()?.Item is FolderItem))
                        { // InfoContainerItem...
                            childNode = children.FirstOrDefault();
                        }
                        else
                        {
                            foreach (FSNode f in children)
                            {
                                if (f.Item != null)
                                {
                                    var item = f.Item;

                                    if (item.Id == m_goto.StructurePath[i])
                                    {
                                        childNode = f;

                                        // The last id is selected but not expanded, because select
                                        // becomes false. If its load failed, the parent is
                                        // selected and the request ends with null; with no content
                                        // path the folder itself is the result.
                                        if (i == m_goto.StructurePath.GetLength(0) - 1)
                                        {
                                            select = false;

                                            if (!item.LoadFailed)
                                            {
                                                Select(folderView.grid, f);
                                            }
                                            else
                                            {
                                                Select(folderView.grid, f.ParentNode);
                                                m_gotoTcs?.SetResult(null);
                                                m_gotoTcs = null;
                                                m_goto = null;
                                                return;
                                            }

                                            if (m_goto.ContentPath == null || m_goto.ContentPath.Length == 0)
                                            {
                                                m_gotoTcs?.SetResult(item);
                                                m_gotoTcs = null;
                                                m_goto = null;
                                                return;
                                            }
                                        }

                                        // i only advances on a match; an unmatched id leaves
                                        // childNode null and ends the request below.
                                        i++;
                                        break;
                                    }
                                }
                            }
                        }

                        // An id missing from the loaded children ends the request with null.
                        if (childNode == null)
                        {
                            m_gotoTcs?.SetResult(null);
                            m_gotoTcs = null;
                            m_goto = null;
                            return;
                        }

                        // Intermediate folders must be expanded and loaded before their children
                        // can be matched. A folder whose load failed ends the request rather than
                        // being expanded again.
                        if (select)
                        {
                            if (!childNode.IsExpanded)
                            {
                                if (childNode.Item.LoadFailed)
                                {
                                    m_gotoTcs?.SetResult(null);
                                    m_gotoTcs = null;
                                    m_goto = null;
                                    return;
                                }
                                else
                                    childNode.Expand();

                                return;
                            }

                            if (childNode.IsLoading)
                                return;
                        }

                        structureNode = childNode;
                    }
                }

                // With no content path, the node reached in the folder phase is the result.
                if (m_goto.ContentPath == null || m_goto.ContentPath.Length == 0)
                {
                    m_gotoTcs?.SetResult(structureNode?.Item);
                    m_gotoTcs = null;
                    m_goto = null;
                    return;
                }

                // For items that show their own view control, the rest of the path is handed to
                // the wrapper and the folder item is the result.
                if (ProxyItem.As<BaseItem>(structureNode.Item)?.ShowViewControl ?? false)
                {
                    if (m_viewControlWrapper == null)
                        return;

                    m_viewControlWrapper.Goto(m_goto.ContentPath);
                    m_gotoTcs?.SetResult(structureNode?.Item);
                    m_gotoTcs = null;
                    m_goto = null;
                    return;
                }

                // Id of the folder the content tree must show: the last structure id, or the
                // server root's id when the structure path is empty.
                string rootId = m_goto.StructurePath.Length != 0 ?
                    m_goto.StructurePath[m_goto.StructurePath.GetLength(0) - 1] :
                    m_goto.Server.RootItem.Id;

                // Until the content view's model and tree root show that folder and are loaded,
                // the run returns; a later tree event tries again.
                if (fileView.Model?.RootItem.Id != rootId)
                    return;

                // Inhaltsstruktur durchlaufen
                if (fileView.treeView.RootNode == null)
                    return;

                if (fileView.treeView.RootNode.Item?.Id != rootId || fileView.treeView.RootNode.IsLoading)
                    return;

                structureNode = fileView.treeView.RootNode;
                // i now indexes ContentPath. The loop below stops at a file, so a remaining
                // element is read as a version. Example: [folderId, fileId, "2.1"] matches the
                // folder and expands it, matches and selects the file with i = 2, and leaves
                // version = "2.1".
                i = 0;

                // Folder durchlaufen:
                while (i < m_goto.ContentPath.Length && !ProxyItem.Is<FileItem>(structureNode.Item))
                {
                    bool select = true;
                    FSNode childNode = null;
                    var children = structureNode.Nodes.OfType<FSNode>();
                    // Cleared so that it is non-null after the loop only if a child matched on the
                    // last pass.
                    structureNode = null;

                    foreach (FSNode c in children)
                    {
                        if (c.Item != null)
                        {
                            var item = c.Item;

                            if (item.Id == m_goto.ContentPath[i])
                            {
                                childNode = c;

                                // The last id, or any file, is selected and not expanded here; a
                                // file's versions are handled after the loop.
                                if (i == m_goto.ContentPath.Length - 1 || ProxyItem.Is<FileItem>(item))
                                {
                                    select = false;
                                    Select(fileView.grid, c);

                                    if (item.LoadFailed)
                                    {
                                        m_gotoTcs?.SetResult(null);
                                        m_gotoTcs = null;
                                        m_goto = null;
                                        return;
                                    }
                                }

                                i++;
                                break;
                            }
                        }
                    }

                    if (childNode == null)
                    {
                        m_gotoTcs?.SetResult(null);
                        m_gotoTcs = null;
                        m_goto = null;
                        return;
                    }

                    // As in the folder phase, intermediate content folders are expanded and the
                    // walk waits for their children.
                    if (select)
                    {
                        if (!childNode.IsExpanded)
                        {
                            if (childNode.Item.LoadFailed)
                            {
                                m_gotoTcs?.SetResult(null);
                                m_gotoTcs = null;
                                m_goto = null;
                                return;
                            }
                            else
                                childNode.Expand();

                            return;
                        }

                        if (childNode.IsLoading)
                            return;
                    }

                    structureNode = childNode;
                }

                // Folder oder Datei:
                if (i < m_goto.ContentPath.Length && ProxyItem.Is<FileItem>(structureNode.Item))
                    version = m_goto.ContentPath[i];

                // Selects the reached folder or file in the content tree before any version is
                // looked for.
                if (structureNode != null)
                {
                    var fileItem = ProxyItem.As<FileItem>(structureNode.Item);
                    Select(fileView.grid, structureNode);

                    // A folder, or a file with no version requested, is the result.
                    if (fileItem == null || String.IsNullOrEmpty(version))
                    {
                        m_gotoTcs?.SetResult(fileItem ?? structureNode.Item);
                        m_gotoTcs = null;
                        m_goto = null;
                        return;
                    }

                    // The file's info is requested when missing, because its VersionString is
                    // compared next.
                    if (!fileItem.HasInfo)
                        fileItem.UpdateInfo(false);

                    var gotoVersion = new CKVersion(version);
                    var currentVersion = new CKVersion(fileItem.VersionString);

                    // If the file's current version is the requested one, the file node itself is
                    // the result. A current version equal to CKVersion.Zero never counts as a
                    // match.
                    if (currentVersion != CKVersion.Zero && currentVersion == gotoVersion)
                    {
                        m_gotoTcs?.SetResult(fileItem);
                        m_gotoTcs = null;
                        m_goto = null;
                        return;
                    }

                    // Otherwise the file node is expanded so that its version nodes load; the
                    // expand event resumes the walk.
                    if (!structureNode.IsExpanded)
                    {
                        structureNode.Expand();
                        return;
                    }

                    if (structureNode.IsLoading)
                        return;
                }

                // Versionsstruktur durchlaufen:
                while (structureNode != null && (!String.IsNullOrEmpty(version)))
                {
                    // Records whether a group containing the version was entered on this pass;
                    // without one, the loop ends.
                    bool selected = false;

                    foreach (FSNode a in structureNode.Nodes.OfType<FSNode>())
                    {
                        var gotoVersion = new CKVersion(version);

                        // A group whose MinVersion..MaxVersion range holds the target is entered
                        // after it has loaded. Example: a group from 1.0 to 1.9 holds 1.4.
                        if (a.Item is VersionGroupItem vg)
                        {
                            if (vg.MinVersion <= gotoVersion && vg.MaxVersion >= gotoVersion)
                            {
                                if (!a.IsExpanded)
                                {
                                    a.Expand();
                                    return;
                                }

                                if (a.IsLoading)
                                    return;

                                structureNode = a;
                                selected = true;
                                break;
                            }
                        }

                        // An exact version match is selected and returned.
                        if (a.Item is VersionItem v)
                        {
                            if (v.Version == gotoVersion)
                            {
                                Select(fileView.grid, a);
                                m_gotoTcs?.SetResult(v);
                                m_gotoTcs = null;
                                m_goto = null;
                                return;
                            }
                        }
                    }

                    if (!selected)
                        break;

                    if (structureNode == null)
                        break;
                }

                // Every path that found nothing ends here with null.
                m_gotoTcs?.SetResult(null);
                m_gotoTcs = null;
                m_goto = null;
            }
            catch (Exception ex)
            {
                // The pending request is left as it is, so the next tree event runs the walk
                // again.
                MelnoTec.Common.Logging.WriteException(ex);
                Message.Error(folderView.Model.Window, 106, ex, null, MelnoTec.Common.tr._("Could not navigate to item"));
            }
        }

        /// <summary>
        /// Clears the selection, then focuses and selects the node; a null node only clears it.
        /// Used for both trees.
        /// </summary>
        private void Select(FSTreeList tree, TreeListNode node)
        {
            tree.UnselectAll();

            if (node != null)
            {
                tree.View.FocusedNode = node;
                tree.SelectItem(node.RowHandle);
            }
        }

        private void fsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Releases navigation requests, which wait in FileSystemViewModel.GotoPath until the
            // view exists.
            (DataContext as FileView.Models.FileSystemViewModel)?.FSViewLoaded();
        }

        private void fsView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Reset by the matching key-up handler below.
            IsKeyboardPressedWithin = true;
        }

        private void fsView_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsKeyboardPressedWithin = false;
        }

        /// <summary>
        /// Only nodes already present in the folder tree can be focused; nothing is expanded or
        /// loaded, and false reports that the item has no node.
        /// </summary>
        internal bool TryGotoFolder(BaseItem item)
        {
            if (item == null)
                return false;

            var node = folderView.treeView.GetNodeByContent(item) as TreeListNode;

            if (node == null)
                return false;

            folderView.treeView.FocusedNode = node;
            return true;
        }

        /// <summary>
        /// As with TryGotoFolder, an item without a loaded node is ignored.
        /// </summary>
        internal void ExpandNode(BaseItem item)
        {
            if (item == null)
                return;

            var node = folderView.treeView.GetNodeByContent(item) as TreeListNode;

            if (node == null)
                return;

            folderView.treeView.ExpandNode(node.RowHandle);
        }

        /// <summary>
        /// Opening a folder-like item in the content view selects it in the folder tree under its
        /// parent node. If the parent is collapsed, selection waits for the expansion to finish. If
        /// no parent node is found, a folder item falls back to a full GotoPath.
        /// </summary>
        private void FileView_NavigateToChild(object sender, MelnoTec.Common.EventArgs<BaseItem> e)
        {
            if (FolderLinkItem.IsFolderItem(e.Data) || e.Data is VirtualFolderItem || e.Data is PluginItem)
            {
                var item = e.Data;
                var parent = item.Parent;
                // Links are not looked up under their Parent; they always go through the GotoPath
                // fallback.
                if (e.Data is ILinkItem)
                    parent = null;
                FSNode node = null;

                if (parent != null)
                    node = folderView.treeView.GetNodeByContent(parent) as FSNode;

                if (node != null)
                {
                    if (!node.IsExpanded)
                    {
                        // wait for folder expansion to finish before selecting an item:
                        node.Expand(() => Select(folderView.grid, node.Nodes.FirstOrDefault(a => a.Content == item)));
                    }
                    else
                        Select(folderView.grid, node.Nodes.FirstOrDefault(a => a.Content == item));
                }
                else
                {
                    if (FolderLinkItem.IsFolderItem(item))
                    {
                        // The returned task is not awaited; the walk runs on tree events by
                        // itself.
                        GotoPath(FolderLinkItem.AsFolderItem(item).GotoPath);
                    }
                }
            }
        }

        /// <summary>
        /// Records the dragged splitter position as a ratio. Example: a tree 300 wide and content
        /// 600 wide give 300 / 900 ≈ 0.333. A zero width would store 0, or NaN when both are zero,
        /// so the ratio is only taken when both are positive.
        /// </summary>
        private void TreePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_blockSizeUpdates)
                return;

            // Setting TreeContentFactor fires its change callback into PushLayout, which returns
            // early because of the flag; the panels keep the sizes the user dragged.
            m_blockSizeUpdates = true;

            try
            {
                if (treePanel.ActualWidth > 0 && contentRootPanel.ActualWidth > 0)
                {
                    TreeContentFactor = treePanel.ActualWidth / (treePanel.ActualWidth + contentRootPanel.ActualWidth);
                }
            }
            finally
            {
                m_blockSizeUpdates = false;
            }
        }

        /// <summary>
        /// Same as the tree splitter, but measured along the content group's orientation. Example:
        /// in vertical mode, content 400 high and preview 200 high give 400 / 600 ≈ 0.667.
        /// </summary>
        private void ContentPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_blockSizeUpdates)
                return;

            m_blockSizeUpdates = true;

            try
            {
                if (contentGroup.Orientation == System.Windows.Controls.Orientation.Horizontal)
                {
                    if (contentPanel.ActualWidth > 0 && previewPanel.ActualWidth > 0)
                        ContentPreviewFactor = contentPanel.ActualWidth / (contentPanel.ActualWidth + previewPanel.ActualWidth);
                }
                else
                {
                    if (contentPanel.ActualHeight > 0 && previewPanel.ActualHeight > 0)
                        ContentPreviewFactor = contentPanel.ActualHeight / (contentPanel.ActualHeight + previewPanel.ActualHeight);
                }
            }
            finally
            {
                m_blockSizeUpdates = false;
            }
        }

        // The views report selection and context-menu changes to their models' commands (toolbar actions, focus state).
        private void FolderView_UpdateActions(object sender, EventArgs e) => (folderView.DataContext as FileView.Models.FolderViewModel)?.OnUpdateActions();
        private void FolderView_ContextMenuOpenOrClose(object sender, EventArgs<bool> e) => (folderView.DataContext as FileView.Models.FolderViewModel)?.UpdateContextMenuState(e);
        private void FileView_UpdateActions(object sender, EventArgs e) => (fileView.DataContext as FileView.Models.FileViewModel)?.OnUpdateActions();
        /// <summary>
        /// Selection changes go to the outer FileSystemViewModel rather than to the file view
        /// model.
        /// </summary>
        private void FileView_SelectionChanged(object sender, EventArgs e) => (DataContext as FileView.Models.FileSystemViewModel)?.OnSelectionChanged();
        private void FileView_ContextMenuOpenOrClose(object sender, EventArgs<bool> e) => (fileView.DataContext as FileView.Models.FileViewModel)?.UpdateContextMenuState(e);

        /// <summary>
        /// Adds entries at the top of the column header menu of the content view only; other menu
        /// types are left unchanged. i is the running insert position, so the entries appear first,
        /// in the order created, ahead of the existing ones.
        /// </summary>
        private void FileView_UpdateContextMenu(object sender, UpdateContextMenuEventArgs e)
        {
            if (e.Type == UpdateContextMenuEventArgs.MenuType.Column)
            {
                int i = 0;

                var bbi = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Copy to clipboard")
                };
                // Copy, Print and Print preview bind their visibility to the view's Can... flags
                // and are hidden when unavailable; Open has no visibility binding and always
                // shows.
                bbi.SetBinding(BarItem.IsVisibleProperty, new System.Windows.Data.Binding("Model.View.CanCopyToClipboard") { Source = this.DataContext });
                bbi.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("Model.View.CopyToClipboardCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbi);

                var bbiOpen = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Open")
                };
                bbiOpen.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("Model.OpenCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiOpen);

                var bbiPrint = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Print")
                };
                bbiPrint.SetBinding(BarItem.IsVisibleProperty, new System.Windows.Data.Binding("Model.View.CanPrint") { Source = this.DataContext });
                bbiPrint.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("Model.View.PrintCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiPrint);

                var bbiPrintPreview = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Print preview")
                };
                bbiPrintPreview.SetBinding(BarItem.IsVisibleProperty, new System.Windows.Data.Binding("Model.View.CanPrintPreview") { Source = this.DataContext });
                bbiPrintPreview.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("Model.View.PrintPreviewCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiPrintPreview);

                // Separates the item actions from the column layout entries.
                e.Items.Insert(i++, new BarItemSeparator());

                // Column layout entries: the view model's commands, each enabled by its Can... property.
                var bbiSaveColumns = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Save column layout for all users")
                };
                // Saving and both recursive handovers bind IsEnabled, so they appear but are
                // greyed out; Reset has no such binding and is always enabled.
                bbiSaveColumns.SetBinding(BarItem.IsEnabledProperty, new System.Windows.Data.Binding("CanSaveGlobalColumDefinition") { Source = this.DataContext });
                bbiSaveColumns.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("SaveColumnsCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiSaveColumns);

                var bbiResetColumns = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Reset column layout")
                };
                bbiResetColumns.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("ResetColumnsCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiResetColumns);

                var bbiSaveColumnsRecursive = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Hand column layout to subfolders")
                };
                bbiSaveColumnsRecursive.SetBinding(BarItem.IsEnabledProperty, new System.Windows.Data.Binding("CanSaveColumnsRecursive") { Source = this.DataContext });
                bbiSaveColumnsRecursive.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("SaveColumnsRecursiveCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiSaveColumnsRecursive);

                var bbiSaveColumnsRecursiveGlobal = new BarButtonItem()
                {
                    Content = MelnoTec.Common.tr._("Hand column layout to subfolders for all users")
                };
                bbiSaveColumnsRecursiveGlobal.SetBinding(BarItem.IsEnabledProperty, new System.Windows.Data.Binding("CanSaveColumnsRecursiveGlobal") { Source = this.DataContext });
                bbiSaveColumnsRecursiveGlobal.SetBinding(BarItem.CommandProperty, new System.Windows.Data.Binding("SaveColumnsRecursiveGlobalCommand") { Source = this.DataContext });
                e.Items.Insert(i++, bbiSaveColumnsRecursiveGlobal);

                // Separates the inserted block from the entries the menu already had.
                e.Items.Insert(i++, new BarItemSeparator());
            }
        }

        /// <summary>
        /// Only the folder tree is searched; a null item, or one without a node there, does
        /// nothing.
        /// </summary>
        internal void LoadFailed(BaseItem item)
        {
            FSNode node = null;

            if (item != null)
                node = folderView.treeView.GetNodeByContent(item) as FSNode;

            node?.ResetNodeChildren();
        }

        internal void Reload()
        {
            // Both trees are refreshed; their load events then resume any pending navigation.
            folderView.treeView.Refresh();
            fileView.treeView.Refresh();
        }
    }
}
