using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Windows.Media;

namespace TorroNix
{
    /// <remarks>Add additional interface implementations as needed</remarks>
    public class DelegateMenuAction : DelegateAction, IMenuAction
    {
        /// <summary>
        /// Without isChecked, SupportsCheck is false and IsChecked is always false.
        /// </summary>
        public DelegateMenuAction(string name, Action execute = null, Func<bool> canExecute = null, Func<bool> isChecked = null)
            : base(name, execute, canExecute)
        {
            this.IsCheckedFunc = isChecked;
        }

        /// <summary>
        /// The is checked method
        /// </summary>
        public Func<bool> IsCheckedFunc { get; set; }
        /// <summary>
        /// Make this menu default
        /// </summary>
        public bool IsDefault { get; set; }
        /// <summary>
        /// Image to be display
        /// </summary>
        public ImageSource Icon { get; set; }
        /// <summary>
        /// Name of the image or null
        /// </summary>
        public string IconName { get; set; }
        /// <summary>
        /// Indicate if this support checked
        /// </summary>
        public bool SupportsCheck => IsCheckedFunc != null;
        /// <summary>
        /// Indicates if this item is checked
        /// </summary>
        public bool IsChecked => IsCheckedFunc?.Invoke() ?? false;
    }
}
