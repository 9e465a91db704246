/*
 * Row data for the file tree view. While the row indent is computed, it publishes the tree
 * column's width plus one indent step through the MaxRowMarginWidth dependency property. The
 * indent value itself is still computed by the base.
 */
using System.Windows;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Native;
using DevExpress.Xpf.Grid.TreeList;
using MelnoTec.SME.GUI.Icons;
using TorroNix.FileView.Models;

namespace TorroNix.FileView
{
    internal class FSFileTreeListRowData : TreeListRowData
    {
        public FSFileTreeListRowData(DataTreeBuilder treeBuilder) : base(treeBuilder)
        {
            
        }

        /// <summary>
        /// Stays at positive infinity until a tree column passes through GetRowIndent.
        /// </summary>
        public static readonly DependencyProperty MaxRowMarginWidthProperty =
            DependencyProperty.Register(nameof(MaxRowMarginWidth), typeof(double), typeof(FSFileTreeListRowData),
                                         new UIPropertyMetadata(double.PositiveInfinity));

        public double MaxRowMarginWidth
        {
            get { return (double)GetValue(MaxRowMarginWidthProperty); }
            set { SetValue(MaxRowMarginWidthProperty, value); }
        }

        protected override double GetRowIndent(ColumnBase column)
        {
            if (column.DataContext is FileViewSystemTreeColumn c)
            {
                // For example, a tree column 200 wide with a RowIndent of 17 gives 217. Other
                // columns leave the value unchanged.
                MaxRowMarginWidth = column.Width.Value + View.RowIndent;
            }
            return base.GetRowIndent(column);
        }
    }
}
