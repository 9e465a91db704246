/*
 * Tree-list data controller that lets its provider switch node sorting off.
 */
using DevExpress.Xpf.Grid.TreeList;
using DevExpress.Data.TreeList;

namespace TorroNix.FileView
{
    class FSTreeListDataController : TreeListDataController
    {
        FSTreeListDataProvider dataProvider;

        public FSTreeListDataController(FSTreeListDataProvider dataProvider) : base(dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        public override bool DoSortNodes(TreeListNodeBase parentNode)
        {
            // With DisableSort set, no child list is reordered and false is returned without
            // calling the base.
            if (dataProvider.DisableSort) return false;
            return base.DoSortNodes(parentNode);
        }
    }
}
