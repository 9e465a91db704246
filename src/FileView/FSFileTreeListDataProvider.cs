/*
 * Data provider for the file tree view. It plugs in the file-aware data controller and lets the
 * view rebuild its own rows when it shows the tree column. After each sort synchronization it
 * notifies the view.
 */
using TorroNix.FileView.Views;
using DevExpress.Xpf.Grid.TreeList;
using DevExpress.Xpf.Data;
using DevExpress.Xpf.Grid;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using System.Collections.Generic;

namespace TorroNix.FileView
{
    internal class FSFileTreeListDataProvider : FSTreeListDataProvider
    {
        public FSFileTreeListDataProvider(FSFileTreeListView view) :
            base(view)
        {
        }

        protected override TreeListDataController CreateDataController()
        {
            return new FSFileTreeListDataController(this);
        }

        protected override void UpdateRows()
        {
            // While updates are locked, no row rebuild happens at all.
            if (IsUpdateLocked) return;
            if (View is FSFileTreeListView v && v.ShowsTreeColumn)
            {
                // The visible depth is reset to zero, and then the view builds its rows itself in
                // place of the base row update.
                MaxVisibleLevel = 0;
                v.UpdateRowsInt();
            }
            else
            {
                base.UpdateRows();
            }
        }

        public override void Synchronize(IList<GridSortInfo> sortList, int groupCount, CriteriaOperator filterCriteria, bool sortUpdate)
        {
            // The view is notified only after the base has applied the new sort list, so
            // OnSyncSortInfo reads the updated sort info.
            base.Synchronize(sortList, groupCount, filterCriteria, sortUpdate);
            (View as FSFileTreeListView)?.OnSyncSortInfo();
        }
    }
}
