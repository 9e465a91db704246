using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Windows.Media;

namespace TorroNix
{
    /// <remarks>Add additional interface implementations as needed</remarks>
    public class DelegateToolbarAction : DelegateMenuAction, IToolbarAction
    {
        /// <summary>
        /// The selection delegate is stored as IsCheckedFunc, so IsChecked reports the toolbar's
        /// selected state.
        /// </summary>
        public DelegateToolbarAction(string name, Action execute = null, Func<bool> canExecute = null, Func<bool> isSelected = null)
            : base(name, execute, canExecute, isSelected)
        {
            
        }

        /// <summary>
        /// Toolbar type
        /// </summary>
        public ToolbarEntryType Type { get; set; }
        /// <summary>
        /// Image
        /// </summary>
        public ImageSource ToolbarIcon { get; set;}
        /// <summary>
        /// Tooltip
        /// </summary>
        public string ToolTip { get; set; }
    }
}
