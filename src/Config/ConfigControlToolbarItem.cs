/*
 * Describes a plain toolbar button for the config view whose only settable parts are name, icon,
 * command and display mode. Every other IToolbarItem member returns a fixed value: enabled,
 * visible, unchecked, not right-aligned, not permanent, with no image and no sub-items. The
 * backing fields are assigned without raising PropertyChanged, so values have to be in place
 * before the item reaches a toolbar, as the object initializers in ConfigModel do.
 */
using MelnoTec.Common.WPF.Toolbar;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace TorroNix.Config
{
    internal class ConfigControlToolbarItem : ViewModelBase, IToolbarItem
    {
        #region IToolbarItem Members

        DisplayMode _Mode;
        public DisplayMode Mode
        {
            get { return _Mode; }
            set { _Mode = value; }
        }

        public ImageSource Image
        {
            get { return null; }
        }

        public bool IsChecked
        {
            get { return false; }
        }

        ICommand _Command;
        public ICommand Command
        {
            get { return _Command; }
            set { _Command = value; }
        }

        string _IconName;
        public virtual string IconName
        {
            get { return _IconName; }
            set { _IconName = value; }
        }

        public bool AlignRight
        {
            get { return false; }
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        public bool IsPermanent
        {
            get { return false; }
        }

        public bool IsSeparator
        {
            get { return false; }
        }

        public bool IsVisible
        {
            get { return true; }
        }

        public IEnumerable<IToolbarItem> SubItems
        {
            get { return null; }
        }

        public int OrderIndex
        {
            get { return 0; }
        }

        string _Name;
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// The tooltip is always the current Name, so setting Name covers both.
        /// </summary>
        public string ToolTip
        {
            get { return this.Name; }
        }

        public IEnumerable<string> AlternativeNames
        {
            get { return Array.Empty<string>(); }
        }

        #endregion
    }
}
