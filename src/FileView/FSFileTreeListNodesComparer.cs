/*
 * Orders two tree nodes by delegating to FileViewComparer with the SortBy mode and meta field that
 * the data controller picked. The sort direction is read once from the controller's first sort
 * entry at construction. Nodes whose content is not a BaseItem use the base single-column
 * comparison.
 */
using DevExpress.Data;
using DevExpress.Data.TreeList;
using DevExpress.Xpf.Grid.TreeList;
using MelnoTec.DMS.Connection.Types;
using WinForms = System.Windows.Forms;
using TorroNix.SystemItems;

namespace TorroNix.FileView
{
    internal class FSFileTreeListNodesComparer : SingleColumnTreeListNodeComaprer
    {
        ColumnSortOrder order;
        FileViewComparer.SortBy sortBy;
        MetaField field;

        public FSFileTreeListNodesComparer(TreeListDataControllerBase controller,
                                           FileViewComparer.SortBy sortBy,
                                           MetaField field) : base(controller)
        {
            // This reads SortInfo[0], so the controller must hold at least one sort entry. The
            // data controller creates this comparer only when it has exactly one.
            var s = Controller.SortInfo[0];
            order = s.SortOrder;
            this.sortBy = sortBy;
            this.field = field;
        }

        public override int Compare(TreeListNodeBase node1, TreeListNodeBase node2)
        {
            if (!(node1.Content is BaseItem item1) || !(node2.Content is BaseItem item2))
            {
                return base.Compare(node1, node2);
            }

            // The direction is passed inverted and the sign is adjusted afterwards. Ascending
            // sends WinForms Descending and keeps the result. Descending sends WinForms Ascending
            // and negates the result, so a raw 1 becomes -1.
            int result = FileViewComparer.Compare(item1, item2, sortBy,
                                            order == ColumnSortOrder.Ascending ? WinForms.SortOrder.Descending : WinForms.SortOrder.Ascending,
                                            field);
            return order == ColumnSortOrder.Descending ? -result : result;
        }
    }
}
