/*
 * View model for a preview pane that shows the selected item's HTML description instead of a
 * plugin preview. The constructor builds the PreviewControl with this model as its DataContext,
 * and SelectionChanged decides whether the pane shows a prompt text or the preview element. While
 * an item is selected, its PropertyChanged events re-run SelectionChanged on the control's
 * dispatcher, so the shown state follows changes to the item. Property notifications are always
 * raised on the control's UI thread, and Dispose detaches from the selected item.
 */
using TorroNix.Preview.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace TorroNix.Preview.Models
{
    class HtmlPreviewControlModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Its Dispatcher is the UI thread used for every notification and for reading IsEnabled.
        /// </summary>
        private PreviewControl m_ctrl;
        private string m_infoText;
        private bool m_showInfoText = true;
        private bool m_showPreviewElement;
        /// <summary>
        /// The selection whose item PropertyChanged is subscribed; null while the selection is
        /// invalid.
        /// </summary>
        private BaseItemPreviewInfo m_selectedItem;

        private UIElement m_previewElement;

        public HtmlPreviewControlModel()
        {
            m_ctrl = new PreviewControl();
            // Bindings inside the control read their values from this model.
            m_ctrl.DataContext = this;
            m_infoText = tr._("Bitte wählen Sie eine einzelne Datei aus");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // Off the UI thread the call re-posts itself asynchronously, so the caller continues
            // before the event is raised.
            if(!m_ctrl.Dispatcher.CheckAccess())
            {
                m_ctrl.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(name)));
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public UIElement Control => m_ctrl;

        public UIElement PreviewElement
        {
            get
            {
                // The HTML control is created on the first read and the same instance is returned
                // afterwards.
                if(m_previewElement == null) CreatePreviewElement();
                return m_previewElement;
            }
        }

        private void CreatePreviewElement()
        {
            m_previewElement = new HtmlPreviewControl
            {
            };
        }

        public bool ShowPreviewElement
        {
            get
            {
                return m_showPreviewElement;
            }
            set
            {
                if(value != m_showPreviewElement)
                {
                    m_showPreviewElement = value;
                    OnPropertyChanged("ShowPreviewElement");
                }
            }
        }

        /// <summary>
        /// A null or whitespace description on the item, or no selection at all, yields the default
        /// page; SelectionChanged raises this property on every exit path.
        /// </summary>
        public string HtmlDescription => string.IsNullOrWhiteSpace(m_selectedItem?.Item?.HtmlDescription) ? GetDefaultDescription() : m_selectedItem.Item.HtmlDescription;

        string m_defaultDescription;
        private string GetDefaultDescription()
        {
            // The default page is built once and cached; its image paths are relative.
            if(string.IsNullOrEmpty(m_defaultDescription))
            {
                var sb = new StringBuilder();
                sb.AppendLine("<html><body style=\"font-family: Segoe UI; font: 12px\">");
                sb.AppendLine("<img src=\"./HtmlDescription.png\" margin=\"50px\"/>");
                sb.AppendLine("<table style=\"display: block; display: -webkit-box; width: 100%; height: 100%; vertical-align: middle;\"><tr><td align=\"center\">");
                sb.AppendLine("<img width=\"128\" src=\"./chat_large.png\" /><br/>");
                sb.AppendLine("<hr />");

                sb.Append("<p style=\"margin-top:0\">");
                sb.Append(tr._("In einer zukünftigen TorroNix-Version wird hier die Rückmeldung Ihres Chef-Beraters angezeigt."));
                sb.AppendLine("</p>");
                sb.AppendLine("</td></tr></table>");
                sb.AppendLine("</body></html>");
                m_defaultDescription = sb.ToString();
            }
            return m_defaultDescription;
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
                    // Bindings on ProgressIsIndeterminate are refreshed together with
                    // ShowInfoText.
                    OnPropertyChanged("ProgressIsIndeterminate");
                }
            }
        }

        public Visibility ProgressVisibility
        {
            get
            {
                return Visibility.Hidden;
            }
            set
            {
            }
        }

        public int ProgressValue
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public bool ProgressIsIndeterminate
        {
            get
            {
                return false;
            }
            set
            {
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
            // Every call starts from the prompt state; only the success path at the end switches
            // to the preview element.
            ShowInfoText = true;
            ShowPreviewElement = false;
            try
            {
                // Passing the current info again skips re-subscribing but still re-runs Update and
                // the CanOpen check; this is how item property changes refresh the pane.
                if(info != m_selectedItem)
                {
                    if(m_selectedItem?.Item != null)
                    {
                        // Detaching first keeps the old item's later changes from re-running this
                        // method.
                        m_selectedItem.Item.PropertyChanged -= SelectedItemPropertyChanged;
                    }

                    // A disabled control or a non-action item clears the selection; the return
                    // still passes through the finally, so HtmlDescription falls back to the
                    // default page.
                    if(!GetIsEnabled() || info?.IsValid != true)
                    {
                        InfoText = tr._("Bitte wählen Sie eine einzelne Datei aus");
                        m_selectedItem = null;
                        return;
                    }

                    m_selectedItem = info;
                    m_selectedItem.Item.PropertyChanged += SelectedItemPropertyChanged;

                }


                // Loads file info before CanOpen is checked, since that check reads the item.
                m_selectedItem.Update();

                if(!m_selectedItem.CanOpen)
                {
                    // An item with a file name that cannot be opened gets its own message; without
                    // a file name the single-file prompt is shown.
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

                ShowInfoText = false;
                ShowPreviewElement = true;
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
                // The exception message is shown in the info text, which is still visible because
                // ShowInfoText was set at the start.
                InfoText = tr._("Vorschau kann nicht angezeigt werden:\n{0}", ex.Message);
            }
            finally
            {
                // Raised on every path, including the early returns and exceptions, so the
                // description always matches the current selection.
                OnPropertyChanged(nameof(HtmlDescription));
            }
        }

        private void SelectedItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Item events may arrive on any thread; the posted action rechecks m_selectedItem when
            // it runs, since the selection may have been cleared in the meantime.
            m_ctrl?.Dispatcher?.BeginInvoke(
                new Action(() =>
                {
                    if(m_selectedItem != null)
                    {
                        SelectionChanged(m_selectedItem);
                    }
                }));
        }

        public IEnumerable<IPreviewAction> Commands { get; set; }

        /// <summary>
        /// Only the item subscription is released; a second call does nothing because disposedValue
        /// is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposedValue)
            {
                if(disposing)
                {
                    if(m_selectedItem?.Item != null)
                    {
                        m_selectedItem.Item.PropertyChanged -= SelectedItemPropertyChanged;
                    }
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
