using System.Windows;
using DevExpress.Xpf.Core;

namespace TorroNix.FileView.Views
{
    /// <summary>
    /// Provides a wait indicator for <b>file</b> columns.
    /// </summary>
    internal class FSColumnWaitIndicator : ColumnWaitIndicator
    {
        /// <summary>
        /// Initializes a new <see cref="FSColumnWaitIndicator"/> instance.
        /// </summary>
        public FSColumnWaitIndicator()
            : base()
        {
            // Mouse input passes through the indicator to the elements behind it instead of being
            // caught by it.
            IsHitTestVisible = false;
        }
    }
}
