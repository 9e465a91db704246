using MelnoTec.Common.WPF.Toolbar;
using DevExpress.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows.Media;
using System.Windows.Input;


namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Represents a action entry in the toolbar. Can have sub-actions
    /// </summary>
    internal class FSToolbarAction : ViewModelBase, IToolbarItem
    {
        /// <summary>
        /// Sub-actions. Will cause an button with a chevrone/menu-icon
        /// </summary>
        public ObservableCollection<IToolbarItem> SubItems { get; } = new ObservableCollection<IToolbarItem>();

        /// <summary>
        /// Extra names for the entry. The toolbar model adds one for Move.
        /// </summary>
        public ObservableCollection<string> AlternativeNames { get; } = new ObservableCollection<string>();

        public FSToolbarAction()
        {
            IsVisible = true;
        }

        /// <summary>
        /// Display mode of the entry
        /// </summary>
        public DisplayMode Mode
        {
            get { return GetValue<DisplayMode>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Icon-Image
        /// </summary>
        public ImageSource Image
        {
            get { return GetValue<ImageSource>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Used to sort visibile toolbar entries
        /// </summary>
        public int OrderIndex
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Display Name for Toolbar and Menu
        /// </summary>
        public string Name
        {
            get { return GetValue<string>(); }
            // ToolTip falls back to Name, so bindings to ToolTip are notified whenever Name
            // changes.
            set { if (SetValue(value)) RaisePropertiesChanged(nameof(ToolTip)); }
        }

        /// <summary>
        /// some toolbar-icon-name (use given names, could be custom names... but I'll prefer the default names...)
        /// </summary>
        public string IconName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Command to exec (when clicked in toolbar)
        /// </summary>
        public ICommand Command
        {
            get { return GetValue<ICommand>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Show as Separator
        /// </summary>
        public bool IsSeparator
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Show/hide the entry
        /// </summary>
        public bool IsVisible
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Enable/Disable Button
        /// </summary>
        public bool IsEnabled
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Align to the right side of the ab bar
        /// </summary>
        public bool AlignRight
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool IsPermanent
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool IsChecked
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// An empty or null tooltip shows Name instead. Setting ToolTip does not raise a change for
        /// Name.
        /// </summary>
        public string ToolTip
        {
            get
            {
                string toolTip = GetValue<string>();
                return string.IsNullOrEmpty(toolTip) ? Name : toolTip;
            }
            set => SetProperty(() => ToolTip, value);
        }

        /// <summary>
        /// Sub-Actions
        /// </summary>
        IEnumerable<IToolbarItem> IToolbarItem.SubItems => SubItems;

        IEnumerable<string> IToolbarItem.AlternativeNames => AlternativeNames;
    }
}
