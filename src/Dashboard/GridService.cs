/*
 * Exposes the element this service is attached to as a GridControl, or null when it is some other
 * type.
 */
namespace TorroNix.Dashboard
{
    using System.Windows;

    using DevExpress.Mvvm;
    using DevExpress.Mvvm.UI;

    using DevExpress.Xpf.Grid;

    internal class GridService : ServiceBase, IGridService
    {
        public GridService()
        {
        }

        public GridControl GridControl => AssociatedObject as GridControl;
    }
}
