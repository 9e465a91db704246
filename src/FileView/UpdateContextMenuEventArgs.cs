using System;
using System.Collections.Generic;
using System.Xml.XPath;
using DevExpress.Xpf.Bars;

namespace TorroNix.FileView
{
    /// <summary>
    /// Provides the <see cref="Models.FileViewViewModel.UpdateContextMenu"/>-event arguments.
    /// </summary>
    public class UpdateContextMenuEventArgs : EventArgs
    {
        /// <summary>
		/// Initializes a new <see cref="UpdateContextMenuEventArgs"/> instance.
		/// </summary>
		/// <param name="type">A value representing the type of context menu to create.</param>
		/// <param name="element">The element, for which to create a context menu.</param>
		/// <param name="items">The <see cref="BarManager"/>'s bar items.</param>
        public UpdateContextMenuEventArgs(MenuType type, object element, List<BarItem> items)
        {
            // No argument is checked, so element and items may be null.
            Type = type;
            Element = element;
            // The list is stored by reference, not copied. Handlers that add or remove entries
            // change the caller's own list.
            Items = items;
            // Cancel starts false. All handlers share this instance, so a later handler can reset
            // a value that an earlier one set.
            Cancel = false;
        }

        /// <summary>
        /// Represents the type of (context) menu.
        /// </summary>
        public enum MenuType
        {
            /// <summary>
            /// A menu on a <see cref="Models.FileViewViewModel"/>'s rows.
            /// </summary>
            Row,

            /// <summary>
            /// A menu anywhere on a <see cref="Models.FileViewViewModel"/>.
            /// </summary>
            DataArea,

            /// <summary>
            /// A menu on a <see cref="Models.FileViewViewModel"/>'s column headers.
            /// </summary>
            Column,
        }

        /// <summary>
        /// Gets the menu's type.
        /// </summary>
        /// <see cref="MenuType"/> for more details.
        public MenuType Type { get; }

        /// <summary>
        /// Gets the element, the context menu is associated with.
        /// </summary>
        public object Element { get; }

        /// <summary>
        /// Gets the <see cref="BarManager"/>'s items.
        /// </summary>
        public List<BarItem> Items { get; }

        /// <summary>
        /// Gets or sets, whether the menu's creation should be cancelled.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
