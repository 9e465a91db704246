/*
 * Tree-list data provider that holds the DisableSort switch and creates the controller that
 * honours it. FSFileTreeListDataController derives from that controller, so the file provider
 * keeps the switch.
 */
using TorroNix.FileView.Views;
using DevExpress.Xpf.Grid.TreeList;

namespace TorroNix.FileView
{
    class FSTreeListDataProvider : TreeListDataProvider
    {
        bool disableSort;

        public FSTreeListDataProvider(FSTreeListView view) :
            base(view)
        {
        }

        public bool DisableSort
        {
            get => disableSort;
            set => disableSort = value;
        }

        protected override TreeListDataController CreateDataController()
        {
            return new FSTreeListDataController(this);
        }
    }
}
