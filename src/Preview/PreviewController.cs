/*
 * Hosts a WPF preview container whose data context is the controller itself, and keeps an
 * observable list of preview tab collections that the view binds to. The add and create methods
 * build preview items on the control's dispatcher thread through the InvokeAsyncIfNeeded helpers,
 * and the list is only readable from that thread. Any change to the list refreshes the header
 * placement and the HasPreviews flag. Selecting a tab records its preview type in a
 * most-recent-first history. Preview plugin state is saved to and restored from a UIState under
 * one key per plugin.
 */
using TorroNix.Preview.Models;
using TorroNix.Preview.Views;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix.Preview
{
    internal class PreviewController : ViewModelBase, IPreviewControllerInt, MelnoTec.DMS.ClientPlugin.API.IPreviewController, IDisposable
    {
        private int m_clearCnt;
        /// <summary>
        /// Holds the most recently selected preview types, newest first, with each type listed
        /// once; it is also the lock object for every read and write of the history.
        /// </summary>
        private List<PreviewType> m_lastTypes = new List<PreviewType>();
        private ObservableCollection<IPreviewItemCollection> m_items;
        /// <summary>
        /// The container is given this controller as its DataContext so its bindings resolve
        /// against the properties below. The change handler is attached before any collection can
        /// be added.
        /// </summary>
        public PreviewController(IParentWindow pwin)
        {
            Window = pwin;
            Control = new PreviewContainer { DataContext = this };
            m_items = new ObservableCollection<IPreviewItemCollection>();
            m_items.CollectionChanged += ItemsCollectionChanged;
            PreviewFallback = new PreviewControlModel();
        }

        public IParentWindow Window { get; }

        /// <summary>
        /// Raised on every add, remove or clear. HeaderLocation depends on the tab count, so it is
        /// re-announced, and HasPreviews is recomputed from the visible tabs.
        /// </summary>
        private void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(HeaderLocation));
            HasPreviews = PreviewItems?.Any(a => a.Visible) == true;
        }

        public string InfoText
        {
            get { return PreviewFallback.InfoText; }
            set { PreviewFallback.InfoText = value; }
        }

        /// <summary>
        /// When the value really changes and the tab name parses as a PreviewType, the type moves
        /// to the front of the history. FilePreview and PdfPreview are always pushed as a pair,
        /// with the selected one last so it ends up first. For example, history [FilePreview, X]
        /// plus selecting PdfPreview gives [PdfPreview, FilePreview, X].
        /// </summary>
        public IPreviewItemCollection SelectedItem
        {
            get { return GetValue<IPreviewItemCollection>(); }
            set
            {
                if (SetValue(value))
                {
                    var x = GetPreviewTabType(value);
                    if (x != null)
                    {
                        lock (m_lastTypes)
                        {
                            if (x == PreviewType.FilePreview)
                            {
                                AddTypeToHistory(PreviewType.PdfPreview);
                                AddTypeToHistory(PreviewType.FilePreview);
                            }
                            else if (x == PreviewType.PdfPreview)
                            {
                                AddTypeToHistory(PreviewType.FilePreview);
                                AddTypeToHistory(PreviewType.PdfPreview);
                            }
                            else
                            {
                                AddTypeToHistory(x.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the type to the front, or does nothing if it is already first. For example, [A, B,
        /// C] with C added becomes [C, A, B]. Callers hold the m_lastTypes lock.
        /// </summary>
        private void AddTypeToHistory(PreviewType pt)
        {
            if (m_lastTypes.FirstOrDefault() != pt)
            {
                if (m_lastTypes.Contains(pt))
                    m_lastTypes.Remove(pt);

                m_lastTypes.Insert(0, pt);
            }
        }

        /// <summary>
        /// Tabs whose Name does not parse as a PreviewType, and null tabs, give null, and the
        /// selection then leaves the history unchanged.
        /// </summary>
        private PreviewType? GetPreviewTabType(IPreviewItemCollection tab)
        {
            PreviewType typeresult;
            if (tab is not null && Enum.TryParse(tab.Name, out typeresult))
            {
                return typeresult;
            }
            return null;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while later selections
        /// change the history.
        /// </summary>
        public IEnumerable<PreviewType> LastTypes
        {
            get
            {
                lock (m_lastTypes)
                    return m_lastTypes.ToArray();
            }
        }

        public bool HasPreviews
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// If any tab is visible and the current selection is null or hidden, the first visible tab
        /// is selected. First cannot fail here because HasPreviews was just computed from the same
        /// list. Off the UI thread PreviewItems is null, so HasPreviews becomes false and the
        /// selection is not touched.
        /// </summary>
        internal void UpdateVisible()
        {
            HasPreviews = PreviewItems?.Any(a => a.Visible) == true;
            if (HasPreviews)
            {
                if (SelectedItem?.Visible != true)
                {
                    SelectedItem = PreviewItems?.First(a => a.Visible);
                }
            }
        }

        /// <summary>
        /// Hides the tab header when there are zero or one tabs, unless AlwaysShowDocumentTabHeader
        /// is set. For example, two tabs give Top.
        /// </summary>
        public HeaderLocation HeaderLocation
        {
            get { return !AlwaysShowDocumentTabHeader && PreviewItems.Count <= 1 ? HeaderLocation.None : HeaderLocation.Top; }
        }

        /// <summary>
        /// The callback runs only when the stored value actually changes, so HeaderLocation is
        /// re-announced just then.
        /// </summary>
        public bool AlwaysShowDocumentTabHeader
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue(value, () =>
                {
                    RaisePropertyChanged(nameof(HeaderLocation));
                });
            }
        }

        public UIElement Control { get; private set; }

        public PreviewControlModel PreviewFallback { get; set; }

        /// <summary>
        /// Returns null for a null item, a disabled control, an item that is not an IActionItem, or
        /// one whose CanOpen is false. Otherwise the item is wrapped in a new collection named
        /// after the item and appended, which fires ItemsCollectionChanged. Each call adds a new
        /// tab, even for an item that was already added.
        /// </summary>
        public async Task<IPreviewItem> AddItemPreview(BaseItem item, string displayName = null)
        {
            if (item == null)
                return null;

            return await InvokeAsyncIfNeeded(() =>
            {
                if (!Control.IsEnabled)
                    return null;

                PreviewItemBase itm;
                if (item is IActionItem v)
                {
                    if (v.CanOpen)
                    {
                        itm = new FilePreviewItem(this, item);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }

                var pitm = GetPreviewCollection(item.Name, displayName);
                pitm.Items.Add(itm);
                PreviewItems.Add(pitm);
                return (IPreviewItem)itm;
            });
        }

        /// <summary>
        /// Works like AddItemPreview but builds a FileDescriptionPreviewItem. A non-empty
        /// displayName selects the constructor overload that takes it.
        /// </summary>
        public async Task<IPreviewItem> AddItemDescriptionPreview(BaseItem item, string displayName = null)
        {
            if (item == null)
                return null;

            return await InvokeAsyncIfNeeded(() =>
            {
                if (!Control.IsEnabled)
                    return null;

                PreviewItemBase itm;
                if (item is IActionItem v)
                {
                    if (v.CanOpen)
                    {
                        itm = string.IsNullOrEmpty(displayName) ? new FileDescriptionPreviewItem(this, item) : new FileDescriptionPreviewItem(this, displayName, item);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }

                var pitm = GetPreviewCollection(item.Name, displayName);
                pitm.Items.Add(itm);
                PreviewItems.Add(pitm);
                return (IPreviewItem)itm;
            });
        }

        public bool IsPreviewSupported(BaseItem item)
        {
            return item is IActionItem v && IsPreviewSupported(v.FileName);
        }

        public bool IsPreviewSupported(string itemName)
        {
            if (!String.IsNullOrEmpty(itemName))
            {
                Singleton<PluginManager, PluginManager>.Instance.InitPreviewPlugins();
                var uri = new Uri("file://" + Uri.EscapeUriString(System.IO.Path.GetExtension(itemName ?? String.Empty).ToLowerInvariant()));
                return Singleton<PluginManager, PluginManager>.Instance.PreviewPlugins.Any(a => a.Value.SupportsPreview(uri));
            }
            return false;
        }

        /// <summary>
        /// Gives null when read off the control's dispatcher thread, so code that changes or reads
        /// the tabs runs through InvokeAsyncIfNeeded first.
        /// </summary>
        public IList<IPreviewItemCollection> PreviewItems
        {
            get
            {
                if (!Control.Dispatcher.CheckAccess())
                    return null;
                return m_items;
            }
        }

        public IPreviewItemCollection GetPreviewCollection(string itemName)
        {
            return GetPreviewCollection(itemName, String.Empty);
        }

        /// <summary>
        /// Creates a new, unattached collection on each call. It is not added to PreviewItems here.
        /// </summary>
        public IPreviewItemCollection GetPreviewCollection(string itemName, string displayName)
        {
            return new PreviewItemCollection(this, itemName, displayName);
        }

        /// <summary>
        /// Blocks the caller until the item has been built on the UI thread, then returns it
        /// without adding it to any collection.
        /// </summary>
        public IPreviewItem CreateUriPreview(string itemName)
        {
            var item = InvokeAsyncIfNeeded<IPreviewItem>(() => new UriPreviewItem(this, itemName));
            item.Wait();
            return item.Result;
        }

        /// <summary>
        /// The name is copied into a local that the lambda captures, and the caller waits for the
        /// result in the same way as CreateUriPreview.
        /// </summary>
        public IPreviewItem CreateFilePreview(string itemName)
        {
            var itm = itemName;
            var item = InvokeAsyncIfNeeded<IPreviewItem>(() => new FilePreviewItem(this, itm));
            item.Wait();
            return item.Result;
        }

        /// <summary>
        /// Builds a folder preview on the UI thread and blocks until it exists. The result is not
        /// attached to any tab.
        /// </summary>
        public IFolderPreviewItem CreateFolderPreview(string itemName)
        {
            var item = InvokeAsyncIfNeeded<IFolderPreviewItem>(() => new FolderPreviewItem(this, itemName));
            item.Wait();
            return item.Result;
        }

        public async Task ClearPreviews()
        {
            if (m_items is not null)
            {
                // Each call takes a new generation number. Only the latest pending clear empties
                // the list on the UI thread, so an older clear that arrives late cannot wipe
                // previews added after a newer one. The snapshot taken below is still disposed in
                // every case.
                int ccnt = ++m_clearCnt;
                await InvokeAsyncIfNeeded(() =>
                {
                    // The items are copied on the UI thread before the list is cleared, so the
                    // removed collections can still be disposed afterwards, on the same thread.
                    var curItems = PreviewItems.ToArray();
                    if (ccnt == m_clearCnt)
                        PreviewItems.Clear();
                    // HeaderLocation is raised even when a newer clear caused this one to skip the
                    // Clear, so the header always reflects the list as it now stands.
                    RaisePropertyChanged(() => HeaderLocation);
                    foreach (var itm in curItems)
                        itm.Dispose();
                });
            }
        }

        /// <summary>
        /// When already on the dispatcher thread the action runs inline and the returned task is
        /// already complete. Otherwise it is queued with Dispatcher.InvokeAsync and awaited.
        /// </summary>
        private async Task InvokeAsyncIfNeeded(Action func)
        {
            if (!Control.Dispatcher.CheckAccess())
            {
                await Control.Dispatcher.InvokeAsync(func);
            }
            else
            {
                func();
            }
        }

        /// <summary>
        /// Same as the Action version, but passes the function's result back, either directly or
        /// through the awaited dispatcher operation.
        /// </summary>
        private async Task<T> InvokeAsyncIfNeeded<T>(Func<T> func)
        {
            if (!Control.Dispatcher.CheckAccess())
            {
                return await Control.Dispatcher.InvokeAsync(func);
            }
            else
            {
                return func();
            }
        }

        /// <summary>
        /// Static form for other preview classes. A null control makes the action run on the
        /// caller's thread.
        /// </summary>
        internal static async Task InvokeAsyncIfNeeded(UIElement ctrl, Action func)
        {
            if (ctrl is not null && !ctrl.Dispatcher.CheckAccess())
            {
                await ctrl.Dispatcher.InvokeAsync(func);
            }
            else
            {
                func();
            }
        }

        /// <summary>
        /// Static generic form. A null control or a caller already on the control's thread gets the
        /// result computed inline.
        /// </summary>
        internal static async Task<T> InvokeAsyncIfNeeded<T>(UIElement ctrl, Func<T> func)
        {
            if (ctrl is not null && !ctrl.Dispatcher.CheckAccess())
            {
                return await ctrl.Dispatcher.InvokeAsync(func);
            }
            else
            {
                return func();
            }
        }

        #region IDisposable Implementation
        #region IDisposable Support

        private bool disposedValue = false;


        /// <summary>
        /// Only sets the flag, once. Later calls find it set and do nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
            Dispose(true);
        }
        #endregion
        #endregion

        #region Preview Plugin Management
        /// <summary>
        /// Reading Value creates each plugin that has not been created yet. A failure is logged per
        /// plugin, so one plugin that fails to load does not stop the others from being created.
        /// </summary>
        private static void InitPlugins()
        {
            if (Singleton<PluginManager, PluginManager>.Instance.PreviewPlugins.Any(a => !a.IsValueCreated))
            {
                foreach (var item in Singleton<PluginManager, PluginManager>.Instance.PreviewPlugins.Where(a => !(a.IsValueCreated)))
                {
                    try
                    {
                        var tmp = item.Value.ToString();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// The key is built from the plugin name with spaces turned into underscores and
        /// lowercased, so "My Plugin" gives "PreviewController_my_plugin". An empty or null result
        /// removes any stale entry. An exception stops the loop, so later plugins are skipped, and
        /// it is logged rather than thrown.
        /// </summary>
        public void SaveState(UIState state)
        {
            try
            {
                InitPlugins();
                foreach (var plug in Singleton<PluginManager, PluginManager>.Instance.PreviewPlugins)
                {
                    var key = nameof(PreviewController) + "_" + plug.Metadata.Name.Replace(' ', '_').ToLower();
                    var val = plug.Value.SaveState();
                    if (String.IsNullOrEmpty(val))
                    {
                        if (state.StringParameters.ContainsKey(key))
                            state.StringParameters.Remove(key);
                    }
                    else
                    {
                        state.StringParameters[key] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Uses the same key scheme as SaveState. A plugin with no stored entry receives null. An
        /// exception stops the remaining plugins and is logged.
        /// </summary>
        public void RestoreState(UIState state)
        {
            try
            {
                InitPlugins();
                foreach (var plug in Singleton<PluginManager, PluginManager>.Instance.PreviewPlugins)
                {
                    var key = nameof(PreviewController) + "_"  + plug.Metadata.Name.Replace(' ', '_').ToLower();
                    var val = state.StringParameters.ContainsKey(key) ? state.StringParameters[key] : null;
                    plug.Value.RestoreState(val);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
        #endregion

    }

}
