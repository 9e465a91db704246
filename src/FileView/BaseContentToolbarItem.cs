// Toolbar entry that shows custom content (ContentTemplate, bound to the item) instead of a button, e.g. the path display.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Mvvm;
using MelnoTec.Common.WPF.Toolbar;

namespace TorroNix.FileView
{
    internal abstract class BaseContentToolbarItem : ViewModelBase, IToolbarItem
    {
        /// <summary>
        /// Template the toolbar uses to show this item; the item is its data context.
        /// </summary>
        public DataTemplate ContentTemplate
        {
            get { return GetValue<DataTemplate>(nameof(ContentTemplate)); }
            set { SetValue(value, nameof(ContentTemplate)); }
        }

        public DisplayMode Mode { get; set; }
        public ImageSource Image => null;
        public bool IsChecked => false;
        public ICommand Command => null;
        public string IconName => null;
        public bool AlignRight => false;
        public bool IsEnabled => true;
        public bool IsPermanent => false;
        public bool IsSeparator => false;
        public bool IsVisible => true;
        public IEnumerable<IToolbarItem> SubItems => null;
        public int OrderIndex => 0;
        public string Name => null;
        public string ToolTip => null;
        public IEnumerable<string> AlternativeNames => Array.Empty<string>();
    }
}
