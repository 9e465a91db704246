using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Native;
using DevExpress.Xpf.Grid.TreeList;

namespace TorroNix.FileView.Views
{
    using Models;

    /// <summary>
    /// Displays grid data in a tree list view suitable for <b>file</b> grids.
    /// </summary>
    /// <remarks>
    /// This extension provides:
    /// <list type="bullet">
    ///   <item>file icons,</item>
    ///   <item>atomic ('git-like') item refresh,</item>
    ///   <item>strong-typed column headers and</item>
    ///   <item>'status' column header templates.</item>
    /// </list>
    /// </remarks>
    internal class FSFileTreeListView : FSTreeListView
    {
        /// <summary>
        /// Initializes a new <see cref="FSFileTreeListView"/> instance.
        /// </summary>
        public FSFileTreeListView()
            : base()
        {
        }

        /// <summary>
        /// Occurs when the sort info is to be synchronized.
        /// </summary>
        public event EventHandler SyncSortInfo;

        /// <summary>
        /// Creates a data provider.
        /// </summary>
        protected override TreeListDataProvider CreateDataProvider()
        {
            // using custom data provider
            return new FSFileTreeListDataProvider(this);
        }

        /// <summary>
        /// Creates a view behavior.
        /// </summary>
        protected override DataViewBehavior CreateViewBehavior()
        {
            return new FSFileTreeListViewBehavior(this);
        }

        /// <summary>
        /// Gets a value indicating whether a tree column is on the grid.
        /// </summary>
        public bool ShowsTreeColumn
        {
            get
            {
                // When TreeListViewBehavior is null, the comparison becomes null > 0, which is
                // false, so false is returned.
                if (TreeListViewBehavior?.ViewInfo.VisibleColumns.Count > 0)
                {
                    // Only the first visible column counts, so the tree column must be leftmost. A
                    // null column also gives false, because "is" is false on null.
                    return (TreeListViewBehavior?.ViewInfo.VisibleColumns[0]?.DataContext is FileViewSystemTreeColumn);
                }

                return false;
            }
        }

        /// <summary>
        /// Provides functionality for the <see cref="SyncSortInfo"/>-event.
        /// </summary>
        internal void OnSyncSortInfo()
        {
            // This does nothing when there are no subscribers.
            SyncSortInfo?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates the grid's view info.
        /// </summary>
        /// <remarks>
        /// This is an internal wrapper on <see cref="DataViewBase.UpdateRows"/> for <see cref="FSFileTreeListDataProvider"/>.
        /// </remarks>
        internal void UpdateRowsInt()
        {
            // FSFileTreeListDataProvider calls this to refresh rows, because it cannot call the
            // view's UpdateRows directly.
            UpdateRows();
        }

        /// <summary>
        /// Creates a selection strategy.
        /// </summary>
        protected override SelectionStrategyBase CreateSelectionStrategy()
        {
            return new TreeListSelectionStrategyRowEx(this);
        }

        /// <summary>
        /// Sets a value indicating whether to blur the current (selected) cell when an element is left-clicked
        /// either within a selected or an unselected row.
        /// </summary>
        internal void SetEditorSetInactiveAfterClick(bool value)
        {
            EditorSetInactiveAfterClick = value;
        }
    }
}
