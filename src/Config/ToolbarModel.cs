/*
 * Adapts API context-menu and toolbar item models into view-side objects. Each wrapper passes its
 * scalar properties straight through to the wrapped model and re-raises the model's change
 * notifications under the same property names. The MenuActions child list is handled differently:
 * it is turned into wrapped SubItems, recursively, when the wrapper is built. It is rebuilt
 * whenever the model reports that MenuActions changed. Both classes follow the same pattern and
 * differ only in the interfaces they adapt and a few toolbar-only properties.
 */
using TorroNix.Collections;
using MelnoTec.Common.Expression;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Config.System;
using MelnoTec.DMS.ClientPlugin.API.Config.Ui;
using MelnoTec.SharedModels;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TorroNix.Config
{
    internal class APIContextMenuItemWrapper : INotifyPropertyChanged
    {
        private IContextMenuItemModel m_item;

        public APIContextMenuItemWrapper(IContextMenuItemModel item)
        {
            this.m_item = item;
            // Sub items are built before subscribing, so SubItems is ready before any change can
            // arrive. Building is recursive: wrapping a root wraps its whole menu tree.
            this.TransformSubItems();

            // The subscription goes through the weak PropertyChangedEventManager, so the model
            // does not keep the wrapper alive. The empty property name subscribes to every
            // property change.
            if (item as INotifyPropertyChanged != null)
                PropertyChangedEventManager.AddHandler(item as INotifyPropertyChanged, APIContextItemWrapper_PropertyChanged, string.Empty);
        }

        private void APIContextItemWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A MenuActions change is not forwarded under its own name. It is answered by
            // rebuilding the wrapped list and announcing SubItems instead.
            if (e.PropertyName == nameof(IContextMenuItemModel.MenuActions))
            {
                this.TransformSubItems();
                return;
            }

            // Other names are forwarded unchanged. This works for bindings because the wrapper's
            // pass-through properties carry the same names.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }

        private void TransformSubItems()
        {
            IEnumerable<IContextMenuItemModel> source = this.m_item.MenuActions;
            if (source == null)
            {
                this.SubItems = null;
            }
            else if (source is ObservableCollection<IContextMenuItemModel>)
            {
                // An observable source is handed to ProxyCollection together with a factory that
                // wraps each element, instead of being copied.
                this.SubItems = new ProxyCollection<APIContextMenuItemWrapper, IContextMenuItemModel>((ObservableCollection<IContextMenuItemModel>)this.m_item.MenuActions, (a => new APIContextMenuItemWrapper(a)));
            }
            else
            {
                // Any other enumerable is copied once into an array. Later changes to that
                // enumerable are not seen unless the model raises a MenuActions change.
                this.SubItems = source.Select(a => new APIContextMenuItemWrapper(a)).ToArray();
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubItems)));
        }

        public int OrderIndex => this.m_item.OrderIndex;

        public string Name => this.m_item.Name;

        public string IconName => this.m_item.IconName;

        public ICommand Command => this.m_item.Command;

        public bool Highlight => this.m_item.Highlight;

        public bool IsSeparator => this.m_item.IsSeparator;

        public bool IsVisible => this.m_item.IsVisible;

        public bool IsEnabled => this.m_item.IsEnabled;

        public string ToolTip => this.m_item.ToolTip;

        public IEnumerable<APIContextMenuItemWrapper> SubItems { get; private set; }

        /// <summary>
        /// Fixed values that the API model does not supply: no alternative names and no image.
        /// </summary>
        public IEnumerable<string> AlternativeNames => Array.Empty<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public ImageSource Image => null;
    }

    internal class APIToolbarItemWrapper : IToolbarItem, INotifyPropertyChanged
    {
        private IToolbarItemModel m_item;

        public APIToolbarItemWrapper(IToolbarItemModel item)
        {
            this.m_item = item;
            this.TransformSubItems();

            if (item as INotifyPropertyChanged != null)
                PropertyChangedEventManager.AddHandler(item as INotifyPropertyChanged, APIToolItemWrapper_PropertyChanged, string.Empty);
        }

        private void APIToolItemWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IToolbarItemModel.MenuActions))
            {
                this.TransformSubItems();
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }

        private void TransformSubItems()
        {
            IEnumerable<IToolbarItemModel> source = this.m_item.MenuActions;
            if (source == null)
            {
                this.SubItems = null;
            }
            else if (source is ObservableCollection<IToolbarItemModel>)
            {
                // Each ProxyCollection element is itself an APIToolbarItemWrapper, so nested
                // toolbar menus are wrapped to any depth.
                this.SubItems = new ProxyCollection<APIToolbarItemWrapper, IToolbarItemModel>((ObservableCollection<IToolbarItemModel>)this.m_item.MenuActions, (a => new APIToolbarItemWrapper(a)));
            }
            else
            {
                this.SubItems = source.Select(a => new APIToolbarItemWrapper(a)).ToArray();
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubItems)));
        }

        public int OrderIndex => this.m_item.OrderIndex;

        public string Name => this.m_item.Name;

        public string IconName => this.m_item.IconName;

        public ICommand Command => this.m_item.Command;

        public bool IsSeparator => this.m_item.IsSeparator;

        public bool IsVisible => this.m_item.IsVisible;

        public bool IsEnabled => this.m_item.IsEnabled;

        public bool AlignRight => this.m_item.AlignRight;

        public bool IsPermanent => this.m_item.IsPermanent;

        public string ToolTip => this.m_item.ToolTip;

        /// <summary>
        /// Typed as IToolbarItem to satisfy the interface. The elements are always
        /// APIToolbarItemWrapper instances, or the list is null when the model has no actions.
        /// </summary>
        public IEnumerable<IToolbarItem> SubItems { get; private set; }

        public IEnumerable<string> AlternativeNames => Array.Empty<string>();

        /// <summary>
        /// A plain settable value, not read from or written to the wrapped model, and no change
        /// notification is raised for it.
        /// </summary>
        public DisplayMode Mode { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ImageSource Image => null;

        /// <summary>
        /// The wrapped model has no checked state, so the wrapper always reports unchecked.
        /// </summary>
        public bool IsChecked => false;
    }
}
