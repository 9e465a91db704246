/*
 * View model for a preview pane whose content comes from preview plugins, loaded in the
 * background. SelectionChanged validates the selection on the calling thread, subscribes to its
 * item and hands it to a BackgroundWorker, which picks a plugin, downloads the file and preloads a
 * model. LoadingCompleted then has the plugin build the preview control, and it starts any load
 * that was queued while the worker was busy. A selection is identified by its hash and extension,
 * so a reselected file with the same content and type only updates the loaded model. SaveState and
 * RestoreState keep one string per plugin in UIState under a key made from the plugin's name.
 */
using TorroNix.Preview.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix.Preview.Models
{
    class PreviewControlModel : INotifyPropertyChanged, IDisposable
    {
        private PreviewControl m_ctrl;
        /// <summary>
        /// The single loader; only one load runs at a time and later selections are queued in
        /// m_itemToLoad.
        /// </summary>
        private BackgroundWorker m_bgWorker = new BackgroundWorker();

        /// <summary>
        /// The plugin preview currently held; it is disposed when a different one replaces it.
        /// </summary>
        private IPreview m_preview;
        private Visibility m_progressVisibility = Visibility.Hidden;
        private int m_progressValue = 0;
        private bool m_progressIsIndeterminate = true;
        private string m_infoText;
        private bool m_showInfoText = true;
        /// <summary>
        /// A selection waiting for the busy worker to finish; LoadingCompleted starts it and clears
        /// the field.
        /// </summary>
        private BaseItemPreviewInfo m_itemToLoad;
        private BaseItemPreviewInfo m_selectedItem;
        /// <summary>
        /// The model preloaded for the current item; UpdateItem passes it fresh info when the same
        /// file is selected again.
        /// </summary>
        private IPreviewModel m_loadedModel;
        /// <summary>
        /// Hash and extension of the current selection, cleared at the start of each change and
        /// compared to decide whether a reload is needed.
        /// </summary>
        private string m_selectedItemHash;
        private string m_selectedItemExt;
        private bool m_showPreviewElement;

        public PreviewControlModel()
        {
            m_ctrl = new PreviewControl();
            m_ctrl.DataContext = this;
            m_infoText = tr._("Bitte wählen Sie eine einzelne Datei aus");

            // RunWorkerCompleted is raised on the synchronization context captured by the
            // RunWorkerAsync caller, while DoWork runs on a pool thread.
            m_bgWorker.DoWork += BackgroundSelectionChanged;
            m_bgWorker.WorkerSupportsCancellation = true;
            m_bgWorker.RunWorkerCompleted += LoadingCompleted;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // Worker-thread setters such as InfoText reach the bindings through this re-post to
            // the UI thread.
            if(!m_ctrl.Dispatcher.CheckAccess())
            {
                m_ctrl.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(name)));
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public UIElement Control => m_ctrl;

        public UIElement PreviewElement => m_preview?.Control;

        public bool ShowPreviewElement => m_showPreviewElement;

        /// <summary>
        /// A null argument only hides the element and keeps the current preview; a different
        /// preview disposes the old one and raises PreviewElement twice, so bindings see null
        /// before the new control.
        /// </summary>
        private void SetPreviewElement(IPreview pref)
        {
            if(pref == null)
            {
                m_showPreviewElement = false;
                OnPropertyChanged(nameof(ShowPreviewElement));
                return;
            }


            if(m_preview != pref)
            {
                m_preview?.Dispose();
                m_preview = null;
                OnPropertyChanged(nameof(PreviewElement));

                m_preview = pref;

                OnPropertyChanged(nameof(PreviewElement));
            }
            // Shown again also when the plugin hands back the preview that is already loaded.
            m_showPreviewElement = true;
            OnPropertyChanged(nameof(ShowPreviewElement));
        }

        public string InfoText
        {
            get
            {
                return m_infoText;
            }
            set
            {
                if(value != m_infoText)
                {
                    m_infoText = value;
                    OnPropertyChanged("InfoText");
                }
            }
        }

        public bool ShowInfoText
        {
            get
            {
                return m_showInfoText;
            }
            set
            {
                if(value != m_showInfoText)
                {
                    m_showInfoText = value;
                    OnPropertyChanged("ShowInfoText");
                    OnPropertyChanged("ProgressIsIndeterminate");
                }
            }
        }

        public Visibility ProgressVisibility
        {
            get
            {
                return m_progressVisibility;
            }
            set
            {
                if(value != m_progressVisibility)
                {
                    m_progressVisibility = value;
                    OnPropertyChanged("ProgressVisibility");
                    OnPropertyChanged("ProgressIsIndeterminate");
                }
            }
        }

        public int ProgressValue
        {
            get
            {
                return m_progressValue;
            }
            set
            {
                if(value != m_progressValue)
                {
                    m_progressValue = value;
                    OnPropertyChanged("ProgressValue");
                }
            }
        }

        public bool ProgressIsIndeterminate
        {
            get
            {
                // Reports true only while the flag is set, the info text is shown and progress is
                // visible; this is why the ShowInfoText and ProgressVisibility setters also raise
                // this property.
                return m_progressIsIndeterminate && m_showInfoText && m_progressVisibility == Visibility.Visible;
            }
            set
            {
                if(value != m_progressIsIndeterminate)
                {
                    m_progressIsIndeterminate = value;
                    OnPropertyChanged("ProgressIsIndeterminate");
                }
            }
        }

        private bool GetIsEnabled()
        {
            if(!m_ctrl.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the UI thread has read IsEnabled.
                return m_ctrl.Dispatcher.Invoke(new Func<bool>(() => GetIsEnabled()));
            }
            return m_ctrl.IsEnabled;
        }

        public void SelectionChanged(BaseItemPreviewInfo info)
        {
            // Same hash and extension means the same file, e.g. renaming "a.pdf" to "b.pdf" only
            // updates the loaded model, while renaming it to "a.txt" reloads.
            if(m_selectedItem != null && m_selectedItemHash == info?.Hash && info?.Extension == m_selectedItemExt)
            {
                UpdateItem(info);
                return;
            }

            // Cancellation is cooperative; the running load keeps going until it notices the
            // request.
            if(m_bgWorker.IsBusy)
            {
                m_bgWorker.CancelAsync();
            }

            // Stays false on every path that does not start or queue a load, so the finally hides
            // the preview element.
            bool starting = false;
            ShowInfoText = true;
            try
            {
                if(m_selectedItem?.Item != null)
                {
                    m_selectedItem.Item.PropertyChanged -= SelectedItemPropertyChanged;
                }

                // Cleared before validation so that an invalid selection cannot match a later one.
                m_selectedItemHash = null;
                m_selectedItemExt = null;

                if(!GetIsEnabled() || info?.IsValid != true)
                {
                    ProgressVisibility = Visibility.Hidden;
                    InfoText = tr._("Bitte wählen Sie eine einzelne Datei aus");
                    m_selectedItem = null;
                    return;
                }

                m_selectedItem = info;
                m_selectedItemHash = info.Hash;
                m_selectedItemExt = info.Extension;
                m_selectedItem.Item.PropertyChanged += SelectedItemPropertyChanged;

                m_selectedItem.Update();

                if(!m_selectedItem.CanOpen)
                {
                    ProgressVisibility = Visibility.Hidden;

                    if(m_selectedItem.HasFileName)
                    {
                        InfoText = tr._("Diese Datei kann nicht geöffnet werden");
                    }
                    else
                    {
                        InfoText = tr._("Bitte wählen Sie eine einzelne Datei aus");
                    }
                    return;
                }

                InfoText = tr._("Datei wird heruntergeladen");
                ProgressIsIndeterminate = true;
                ProgressVisibility = Visibility.Visible;

                starting = true;

                // RunWorkerAsync throws while the worker is busy, so the item is queued for
                // LoadingCompleted to start instead.
                if(m_bgWorker.IsBusy)
                {
                    m_itemToLoad = m_selectedItem;
                    m_bgWorker.CancelAsync();
                }
                else
                {
                    m_bgWorker.RunWorkerAsync(m_selectedItem);
                }

            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
                ProgressVisibility = Visibility.Hidden;
                InfoText = tr._("Beim Laden der Datei ist ein Fehler aufgetreten:\n{0}", ex.Message);
            }
            finally
            {
                // Covers the early returns and the catch alike.
                if(!starting)
                    SetPreviewElement(null);
            }
        }

        private void SelectedItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a changed hash or extension causes a reload; all other item property changes
            // are ignored.
            m_ctrl?.Dispatcher?.BeginInvoke(
                new Action(() =>
                {
                    if(m_selectedItem != null)
                    {
                        if(m_selectedItem.Hash != m_selectedItemHash || m_selectedItem.Extension != m_selectedItemExt)
                        {
                            SelectionChanged(m_selectedItem);
                        }
                    }
                }));
        }
        private void InitPlugins()
        {
            PluginManager.Instance.InitPreviewPlugins();
        }

        /// <summary>
        /// Keys are built from plugin names, e.g. "PDF Viewer" becomes "PreviewPlugin.pdf_viewer";
        /// a null or empty state removes the stored entry.
        /// </summary>
        public void SaveState(UIState state)
        {
            try
            {
                InitPlugins();

                foreach(var plugin in PluginManager.Instance.PreviewPlugins)
                {
                    var name = "PreviewPlugin." + plugin.Metadata.Name.Replace(' ', '_').ToLower();
                    string val = plugin.Value.SaveState();
                    if(string.IsNullOrEmpty(val))
                    {
                        if(state.StringParameters.ContainsKey(name))
                        {
                            state.StringParameters.Remove(name);
                        }
                    }
                    else
                    {
                        state.StringParameters[name] = val;
                    }
                }
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        public void RestoreState(UIState state)
        {
            try
            {
                InitPlugins();

                foreach(var plugin in PluginManager.Instance.PreviewPlugins)
                {
                    var name = "PreviewPlugin." + plugin.Metadata.Name.Replace(' ', '_').ToLower();
                    // Plugins with no stored entry receive null.
                    string val = state.StringParameters.ContainsKey(name) ? state.StringParameters[name] : null;
                    plugin.Value.RestoreState(val);
                }
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        private void UpdateItem(BaseItemPreviewInfo item)
        {
            // With no model loaded yet, the new info is dropped.
            m_loadedModel?.UpdatePreviewInfo(item);
        }

        /// <summary>
        /// Runs on the worker thread; on failure it sets the info text and leaves e.Result null.
        /// </summary>
        private void BackgroundSelectionChanged(object sender, DoWorkEventArgs e)
        {
            var item = e.Argument as BaseItemPreviewInfo;
            if(item == null) return;

            try
            {
                InitPlugins();

                IPreviewPlugin plugin = item.GetPlugin();
                if(plugin == null)
                {
                    InfoText = tr._("Dieser Dateityp kann nicht in der Vorschau angezeigt werden");
                    return;
                }

                // The worker's event args serve as the cancellation source for the download.
                if(!item.DownloadFile(e))
                {
                    InfoText = tr._("Datei konnte nicht geöffnet werden");
                    return;
                }

                // Blocks the worker until the plugin's preload finishes; a failed preload throws
                // here and lands in the catch.
                var model = Task.Run(() => plugin.PreloadPreview(item).Result).Result;
                // The control is not created here; the factory defers creation to the completion
                // handler, and Item lets that handler detect stale results.
                e.Result = new { Item = item, Create = new Func<UIElement, IPreview>((a) => plugin.CreatePreview(a, model)), Model = model };
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
                InfoText = tr._("Vorschau kann nicht angezeigt werden:\n{0}", ex.Unwrap().Message);
            }
            finally
            {
                // Progress is hidden on every path, including success.
                ProgressVisibility = Visibility.Hidden;
            }
        }

        private void LoadingCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The queued item is started even when this run was cancelled, since the worker is
            // free again at this point.
            if(m_itemToLoad != null)
            {
                m_bgWorker.RunWorkerAsync(m_itemToLoad);
                m_itemToLoad = null;
            }

            // A cancelled run shows nothing; the load that replaced it handles the display.
            if(e.Cancelled) return;

            bool success = false;
            try
            {
                // A null result means the worker already set an explanatory info text.
                if(e.Result == null) return;

                dynamic result = e.Result;
                // A result for an item that is no longer selected is dropped, and the finally
                // hides the preview element.
                if(result.Item != m_selectedItem) return;

                m_loadedModel = result.Model;
                // The plugin receives the current element, so it may hand back the preview it
                // already has.
                SetPreviewElement(result.Create(PreviewElement));
                success = true;
                ShowInfoText = false;
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
                InfoText = tr._("Vorschau kann nicht angezeigt werden:\n{0}", ex.Unwrap().Message);
            }
            finally
            {
                ProgressVisibility = Visibility.Hidden;

                if(!success)
                    SetPreviewElement(null);
            }
        }
        /// <summary>
        /// Disposes the worker, detaches from the selected item and hides the preview element;
        /// later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposedValue)
            {
                if(disposing)
                {
                    m_bgWorker.Dispose();

                    if(m_selectedItem?.Item != null)
                    {
                        m_selectedItem.Item.PropertyChanged -= SelectedItemPropertyChanged;
                    }
                    SetPreviewElement(null);
                }
                disposedValue = true;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
