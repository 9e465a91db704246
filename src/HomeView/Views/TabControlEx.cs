/*
 * Extends the DevExpress tab control so it reports when a tab the user began dragging is then
 * hidden. A tab whose drag start is not cancelled is remembered. If HideTabItem later hides that
 * same tab, TabDragged is raised with its index and item. The remembered tab is cleared in either
 * case.
 */
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.HomeView.Views
{
    #region Private Classes

    internal class TabControlEx : DXTabControl
    {
        #region Private Fields

        /// <summary>
        /// Weak, so a remembered tab can still be collected; null when no drag is pending.
        /// </summary>
        private WeakReference<DXTabItem> m_lastDragItem;
        #endregion

        #region Public Constructors

        public TabControlEx() : base()
        {
        }

        #endregion

        #region Public Events

        public event EventHandler<TabControlItemDraggedEventArgs> TabDragged;

        #endregion

        #region Protected Methods

        protected override TabControlTabStartDraggingEventArgs RaiseTabStartDragging(DXTabItem item)
        {
            var args = base.RaiseTabStartDragging(item);
            if (args.Cancel)
            {
                m_lastDragItem = null;
                return args;
            }

            m_lastDragItem = new WeakReference<DXTabItem>(item);
            return args;
        }

        #endregion

        #region Public Methods

        public override void HideTabItem(int index, bool raiseEvents = true)
        {
            base.HideTabItem(index, raiseEvents);

            DXTabItem lastDragTabItem = null;
            m_lastDragItem?.TryGetTarget(out lastDragTabItem);

            // The index check ties the event to the dragged tab only. Hiding any other tab still
            // drops the pending drag below.
            if (lastDragTabItem != null && IndexOf(lastDragTabItem) == index)
                TabDragged?.Invoke(this, new TabControlItemDraggedEventArgs(index, Items[index]));

            m_lastDragItem = null;
        }

        #endregion
    }

    #endregion

    #region TabControlItemDraggedEventArgs

    /// <inheritdoc/>
    public class TabControlItemDraggedEventArgs : TabControlCommonEventArgsBase
    {
        public TabControlItemDraggedEventArgs(int index, object item) : base(index, item)
        {
            // nothing to do here
        }
    }
    #endregion
}
