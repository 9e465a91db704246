/*
 * Adapts the search grid to the drag-and-drop view contract, so a drag started from search results
 * can report the window it belongs to and hand keyboard focus back to the grid. Both values are
 * captured once, at construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using TorroNix.FileView.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Data.Filtering;

namespace TorroNix.FileView.Views
{
    public partial class SearchView : UserControl, ICopyData, IDisposable
    {
        private sealed class WorkItemDragDropView : IFileSystemDragDropView
        {
            private IInputElement searchGrid;

            private IParentWindow _Window;

            /// <summary>
            /// Stores the parent window and the grid as given. Neither is checked for null here;
            /// only Focus guards against a null grid.
            /// </summary>
            public WorkItemDragDropView(IParentWindow p, IInputElement searchGridView)
            {
                this._Window = p;
                this.searchGrid = searchGridView;
            }

            public IParentWindow Window => _Window;

            public void ClearSelection()
            {
            }

            public void Focus()
            {
                if (searchGrid != null)
                    searchGrid.Focus();
            }

            public void SelectItem(BaseItem item)
            {
            }
        }
    }
}
