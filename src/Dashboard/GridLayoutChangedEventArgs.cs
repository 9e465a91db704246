/*
 * Event data carrying a list of LayoutChangedType values; the list stays null until a caller
 * assigns LayoutChangedTypes.
 */
namespace TorroNix.Dashboard
{
    using System;
    using System.Collections.Generic;

    public class GridLayoutChangedEventArgs : EventArgs
    {
        private List<LayoutChangedType> _layoutChangedTypes;

        public GridLayoutChangedEventArgs()
        {
        }

        public List<LayoutChangedType> LayoutChangedTypes {  get => _layoutChangedTypes; set => _layoutChangedTypes = value; }
    }
}
