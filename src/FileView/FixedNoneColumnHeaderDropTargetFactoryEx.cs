/*
 * Keeps grid columns from being dropped into the first header position. The factory hands
 * DevExpress a custom drop target that refuses any drop whose index is 0 and defers every other
 * index to the stock rules.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Native;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView
{
    public class FixedNoneColumnHeaderDropTargetFactoryEx : FixedNoneColumnHeaderDropTargetFactory
    {
        public FixedNoneColumnHeaderDropTargetFactoryEx()
        { }

        protected override IDropTarget CreateDropTargetCore(Panel panel)
        {
            return new FixedNoneDropTargetEx(panel);
        }
    }

    public class FixedNoneDropTargetEx : FixedNoneDropTarget
    {
        public FixedNoneDropTargetEx(Panel panel) : base(panel)
        {
        }

        protected override bool CanDropCore(UIElement source, Point pt, out object dragAnchor, bool isDrag)
        {
            if (GetDropIndexFromDragSource(source, pt) == 0)
            {
                // A refused drop must still assign the out anchor, so -1 goes out along with
                // false.
                dragAnchor = -1;
                return false;
            }
            return base.CanDropCore(source, pt, out dragAnchor, isDrag);
        }

        protected override bool CanDropCore(int dropIndex, ColumnBase sourceColumn, HeaderPresenterType headerPresenterType)
        {
            // Same rule as the drag-based check above, applied when the drop index is already
            // known.
            if (dropIndex == 0)
                return false;

            return base.CanDropCore(dropIndex, sourceColumn, headerPresenterType);
        }
    }
}
