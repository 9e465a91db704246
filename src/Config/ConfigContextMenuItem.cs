/*
 * Describes one context menu entry for the config view. Name, icon, highlight and tooltip are
 * stored through the DevExpress ViewModelBase GetValue/SetValue pair, so changing them raises
 * PropertyChanged. Command and sub-entries are plain properties, and order, visibility and
 * separator state are fixed values.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;

namespace TorroNix.Config
{
    internal class ConfigContextMenuItem : ViewModelBase, IContextMenuItemModel
    {
        #region IContextMenuItemModel Members

        public string Name
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string IconName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool Highlight
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string ToolTip
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public ICommand Command { get; set; }

        public IEnumerable<IContextMenuItemModel> MenuActions { get; set; } = Enumerable.Empty<IContextMenuItemModel>();

        public int OrderIndex
        {
            get { return 0; }
        }

        public bool IsVisible
        {
            get { return true; }
        }

        public bool IsSeparator
        {
            get { return false; }
        }

        public bool IsEnabled
        {
            // FixedIsEnabled, when set, overrides the command. Otherwise CanExecute(null) decides,
            // and an entry without a command is disabled; for example, FixedIsEnabled null and
            // Command null gives false.
            get { return FixedIsEnabled ?? (Command?.CanExecute(null) ?? false); }
        }

        public bool? FixedIsEnabled { get; set; }

        #endregion
    }
}
