/*
 * Holds a named group of preview items, with an optional separate display name, and tracks which
 * item is selected and whether tabs should be shown. The items live in a nested observable
 * collection that hooks PropertyChanged on each added item. That collection calls back into
 * UpdateTabState whenever items are added, removed, replaced or reset, or whenever an item's
 * Visible property changes. UpdateTabState first fixes the selection, then raises notifications
 * for Items and ShowTabs. Disposing the group disposes the collection, which in turn disposes
 * every item it still holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;
using System.Collections.ObjectModel;
using TorroNix.Preview.Views;
using System.Windows.Controls;

namespace TorroNix.Preview
{
    internal class PreviewItemCollection : DevExpress.Mvvm.ViewModelBase, IPreviewItemCollection, IDisposable
    {
        private PreviewController m_controller;

        #region Constructor & Destructor

        public PreviewItemCollection(PreviewController controller, string name, string displayName = null)
        {
            m_controller = controller;
            Name = name;
            // A null or empty display name falls back to the internal name.
            DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : name;
            Visible = true;
                        
            // Must run in the constructor: Items and ShowTabs read m_items, and the callback wired
            // here keeps the selection in step with later changes.
            InitItems();
        }
        #endregion Constructor & Destructor

        #region Public Properties

        private ThreadSafeObservableCollection<IPreviewItem> m_items;
        public IList<IPreviewItem> Items => m_items;

        private void InitItems()
        {
            m_items = new ThreadSafeObservableCollection<IPreviewItem>(delegate ()
            {
                UpdateTabState();
            });
            RaisePropertyChanged(nameof(Items));
        }

        public IPreviewItem SelectedItem
        {
            get { return GetValue<IPreviewItem>(nameof(SelectedItem)); }
            set { SetValue(value, nameof(SelectedItem)); }
        }

        public string Name
        {
            get { return GetValue<string>(nameof(Name)); }
            set { SetValue(value, nameof(Name)); }
        }

        public string DisplayName
        {
            get { return GetValue<string>(nameof(DisplayName)); }
            set { SetValue(value, nameof(DisplayName)); }
        }

        public bool Visible
        {
            get { return GetValue<bool>(nameof(Visible)); }
            set
            {

                // SetValue returns true only when the value differs, so the controller is notified
                // once per real change and not on repeated assignments.
                bool changed = SetValue(value, nameof(Visible));
                if (changed)
                    m_controller?.UpdateVisible();
            }
        }

        /// <summary>
        /// Computed on each read, so bindings only see a new value through the notification raised
        /// in UpdateTabState. True only when two or more items are visible; a null collection
        /// counts as zero.
        /// </summary>
        public bool ShowTabs => (m_items?.Where(a => a.Visible).Count() ?? 0) > 1;
        #endregion Public Properties

        private void UpdateTabState()
        {
            // Runs before the notifications, so bindings that read Items or ShowTabs see the
            // corrected selection.
            UpdateSelection();
            RaisePropertyChanged(nameof(Items));
            RaisePropertyChanged(nameof(ShowTabs));
        }

        private void UpdateSelection()
        {
            // The current selection is kept while it is visible; otherwise the first visible item
            // is chosen, or null when none is visible. Example: with A hidden and selected and B
            // visible, A is replaced by B.
            if (SelectedItem?.Visible != true)
                SelectedItem = m_items?.FirstOrDefault(a => a.Visible);
        }

        #region IDispose Members
        #region IDisposable Support

        private bool disposedValue = false; // Ermitteln, ob redundante Aufrufe vorliegen.

        /// <summary>
        /// Overrideable dispose method
        /// </summary>
        /// <param name="disposing">True if off disposing (otherwise destructed / called by Finalize)</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // Errors from disposing the items are logged and swallowed. The flag below
                        // is still set, so a second call does nothing.
                        m_items?.Dispose();
                    }
                    catch (Exception exc) { Logging.WriteError(GetType().Name, exc); }                    
                }
                disposedValue = true;
            }

            
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in die Methode "Dispose(bool disposing)" weiter oben ein.
            Dispose(true);
        }

        /// <summary>
        /// Collection with disposable items, disposes all items when the collection is disposed
        /// </summary>
        /// <typeparam name="T">Item type</typeparam>
        internal class ThreadSafeObservableCollection<T> : ObservableCollection<T>, IDisposable where T : class
        {
            /// <summary>
            /// Invoked after membership changes and after any contained item's Visible property
            /// changes.
            /// </summary>
            private Action m_onStateChanged;
            private bool m_disposed = false;
                        
            public ThreadSafeObservableCollection()
            {
                
            }
            public ThreadSafeObservableCollection(Action onStateChanged) : this()
            {
                m_onStateChanged = onStateChanged;                
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The base notification runs first, so collection listeners see the change before
            /// handlers are moved and the callback fires.
            /// </summary>
            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                base.OnCollectionChanged(e);
                OnCollectionCh(e);
            }

            private void OnCollectionCh(NotifyCollectionChangedEventArgs e)
            {
                // Move is not listed in the switch, so reordering neither moves handlers nor
                // triggers the callback.
                switch (e?.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                    case NotifyCollectionChangedAction.Remove:
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Reset:
                        if (!m_disposed)
                        {
                            // Detaches the handler from items that left, then attaches it to items
                            // that arrived, before the owner is told about the change.
                            AddItemHandler(e.OldItems);
                            RemItemHandler(e.NewItems);
                            m_onStateChanged?.Invoke();
                        }
                        break;
                }
            }
            private void RemItemHandler(IList newItems)
            {
                if (newItems != null && newItems.Count > 0)
                {
                    foreach (var item in newItems.OfType<INotifyPropertyChanged>())
                        item.PropertyChanged += OnItemPropertyChanged;
                }
            }
            private void AddItemHandler(IList oldItems)
            {
                if (oldItems != null && oldItems.Count > 0)
                {
                    foreach (var item in oldItems.OfType<INotifyPropertyChanged>())
                        item.PropertyChanged -= OnItemPropertyChanged;                    
                }
            }
            /// <summary>
            /// Only changes to Visible matter here; other property changes are ignored.
            /// </summary>
            private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(IPreviewItem.Visible))
                    m_onStateChanged?.Invoke();
            }

            protected void Dispose(bool disposing)
            {
                if (!m_disposed)
                {
                    // Set first, so later change notifications no longer move handlers or invoke
                    // the callback.
                    m_disposed = true;
                    if (disposing)
                    {
                        // A copy of the items is walked here. Each item is cast to IDisposable, so
                        // an item that does not implement it makes the cast throw. Disposed items
                        // stay in the collection.
                        var oldItems = Items.ToList();
                        AddItemHandler(oldItems);
                        foreach (var i in oldItems)
                            ((IDisposable)i).Dispose();
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
