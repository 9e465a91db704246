/*
 * View behavior that makes the tree view's rows use FSFileTreeListRowData, so each row can track
 * the tree column width.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Native;
using DevExpress.Xpf.Grid.TreeList;

namespace TorroNix.FileView
{
    internal class FSFileTreeListViewBehavior : TreeListViewBehavior
    {
        public FSFileTreeListViewBehavior(TreeListView view) : base(view)
        {
        }

        /// <summary>
        /// updateDataOnly is ignored, and a new row data object is created on every call.
        /// </summary>
        protected override RowData CreateRowDataCore(DataTreeBuilder treeBuilder, bool updateDataOnly)
        {
            return new FSFileTreeListRowData(treeBuilder);
        }
    }
}
