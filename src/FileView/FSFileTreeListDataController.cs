/*
 * Decides how tree-list nodes are ordered. When the grid is sorted by exactly one custom-mode
 * column whose grid column maps to a file-view column with a SortBy value, nodes are compared with
 * the file-specific comparer built from that column's SortBy and SortMetaField. Every other case
 * falls back to the default DevExpress comparer. The provider passed in supplies the view for the
 * column lookup, and through the base class the sort-disable switch.
 */
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Data.Helpers;
using DevExpress.Data.TreeList;
using DevExpress.XtraGrid;
using DevExpress.Xpf.Grid.TreeList;
using DevExpress.Xpf.Grid;
using TorroNix.FileView.Models;
using TorroNix.FileView.Views;
using TorroNix.SystemItems;

namespace TorroNix.FileView
{
    class FSFileTreeListDataController : FSTreeListDataController
    {
        FSFileTreeListDataProvider dataProvider;

        public FSFileTreeListDataController(FSFileTreeListDataProvider dataProvider) :
            base(dataProvider)
        {
            this.dataProvider = dataProvider;
        }
        protected override TreeListNodeComparerBase CreateNodesComparer()
        {
            // Unsorted and multi-column sort states never get the custom comparer.
            if (SortInfo.Count == 1)
            {
                var s = SortInfo[0];
                if (s.SortMode == ColumnSortMode.Custom)
                {
                    if (dataProvider.View.DataControl is FSTreeList t)
                    {
                        // The sort entry is matched to a grid column by field name. With no match,
                        // column is null and the checks below fall through to the default
                        // comparer.
                        var column = t.Columns.FirstOrDefault(a => a.FieldName == s.ColumnInfo.Name);
                        if (column?.DataContext is FileViewColumnBase c)
                        {
                            if (c.SortBy.HasValue)
                            {
                                return new FSFileTreeListNodesComparer(this, c.SortBy.Value, c.SortMetaField);
                            }
                        }
                    }
                }
            }

            return base.CreateNodesComparer();
        }
    }
}
