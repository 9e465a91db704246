/*
 * Drives a preview pane: the model creates a PreviewControl bound to itself and loads a preview
 * for each Uri passed to UriChanged on a BackgroundWorker. The worker picks a matching plugin,
 * preloads its data off the UI thread and returns a factory. LoadingCompleted then runs that
 * factory and swaps in the resulting preview, but only if that Uri is still the selected one.
 * While the worker is busy, a newer Uri waits in m_uriToLoad and starts once the running load
 * completes. Property change notifications are raised on the control's dispatcher, so status
 * properties can be set from the worker thread.
 */
using TorroNix.Preview.Models;
using TorroNix.Preview.Views;
using MelnoTec.Common;
using MelnoTec.Common.Extensions;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TorroNix.Preview.Models
{
	internal class UriPreviewControlModel : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Its Dispatcher is used for all cross-thread marshalling, so it is created before
		/// anything raises PropertyChanged.
		/// </summary>
		private PreviewControl m_ctrl;
		private IPreview m_preview;
		private Visibility m_progressVisibility = Visibility.Hidden;
		private int m_progressValue = 0;
		private bool m_progressIsIndeterminate = true;
		private string m_infoText = tr._("Keine Datei ausgewählt");
		private bool m_showInfoText = true;
		private BackgroundWorker m_bgWorker = new BackgroundWorker();
		/// <summary>
		/// Holds the Uri requested while the worker was busy; it is overwritten on each such
		/// request, so only the newest one is loaded afterwards.
		/// </summary>
		private Uri m_uriToLoad;
		/// <summary>
		/// The latest requested Uri; completed results for any other Uri are discarded.
		/// </summary>
		private Uri m_selectedUri;
		private bool disposedValue;

		public UriPreviewControlModel()
		{
			m_ctrl = new PreviewControl();
			m_ctrl.DataContext = this;
			m_bgWorker.DoWork += BackgroundUriChanged;
			m_bgWorker.WorkerSupportsCancellation = true;
			m_bgWorker.RunWorkerCompleted += LoadingCompleted;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Calls from other threads are posted with BeginInvoke, so listeners receive those
		/// notifications later, on the UI thread.
		/// </summary>
		private void OnPropertyChanged(string name)
		{
			if (!m_ctrl.Dispatcher.CheckAccess())
			{
				m_ctrl.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(name)));
				return;
			}
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		public UIElement Control
		{
			get { return m_ctrl; }
		}
		public UIElement PreviewElement
		{
			get { return m_preview?.Control; }
		}
		/// <summary>
		/// Disposes the previous preview before replacing it; passing the current instance again
		/// does nothing.
		/// </summary>
		private void SetPreviewElement(IPreview prev)
		{
			if (m_preview != prev)
			{
				m_preview?.Dispose();
				m_preview = prev;
				OnPropertyChanged(nameof(PreviewElement));
			}
		}
		public string InfoText
		{
			get { return m_infoText; }
			set
			{
				if (value != m_infoText)
				{
					m_infoText = value;
					OnPropertyChanged(nameof(InfoText));
				}
			}
		}
		public bool ShowInfoText
		{
			get { return m_showInfoText; }
			set
			{
				if (value != m_showInfoText)
				{
					m_showInfoText = value;
					OnPropertyChanged(nameof(ShowInfoText));
					// ProgressIsIndeterminate's getter reads this flag, so its binding is
					// refreshed as well.
					OnPropertyChanged(nameof(ProgressIsIndeterminate));
				}
			}
		}
		public Visibility ProgressVisibility
		{
			get { return m_progressVisibility; }
			set
			{
				if (value != m_progressVisibility)
				{
					m_progressVisibility = value;
					OnPropertyChanged(nameof(ProgressVisibility));
					OnPropertyChanged(nameof(ProgressIsIndeterminate));
				}
			}
		}
		public int ProgressValue
		{
			get { return m_progressValue; }
			set
			{
				if (value != m_progressValue)
				{
					m_progressValue = value;
					OnPropertyChanged(nameof(ProgressValue));
				}
			}
		}
		public bool ProgressIsIndeterminate
		{
			// Returns true only when the flag is set, the info text is shown and the progress is
			// visible; after a successful load ShowInfoText is false, so this yields false even
			// with the flag still true.
			get { return m_progressIsIndeterminate && m_showInfoText && m_progressVisibility == Visibility.Visible; }
			set
			{
				if (value != m_progressIsIndeterminate)
				{
					m_progressIsIndeterminate = value;
					OnPropertyChanged(nameof(ProgressIsIndeterminate));
				}
			}
		}
		private bool GetIsEnabled()
		{
			if (!m_ctrl.Dispatcher.CheckAccess())
			{
				// Invoke blocks the calling thread until the UI thread has read IsEnabled.
				return m_ctrl.Dispatcher.Invoke(new Func<bool>(GetIsEnabled));
			}
			return m_ctrl.IsEnabled;
		}
		public void UriChanged(Uri uri)
		{
			if (m_bgWorker.IsBusy)
			{
				// CancelAsync only requests cancellation, so the worker can still be busy at the
				// second IsBusy check further down.
				m_bgWorker.CancelAsync();
			}
			bool asyncLoading = false;
			ShowInfoText = true;
			try
			{
				if (!GetIsEnabled() || uri == null)
				{
					ProgressVisibility = Visibility.Hidden;
					InfoText = tr._("Kein Element ausgewählt");
					m_selectedUri = null;
					return;
				}
				m_selectedUri = uri;
				InfoText = tr._("Vorschau wird geladen...");
				ProgressIsIndeterminate = true;
				ProgressVisibility = Visibility.Visible;
				asyncLoading = true;
				if (m_bgWorker.IsBusy)
				{
					m_uriToLoad = uri;
					m_bgWorker.CancelAsync();
				}
				else
				{
					m_bgWorker.RunWorkerAsync(uri);
				}
			}
			catch (Exception e)
			{
				Logging.WriteException(e);
				ProgressVisibility = Visibility.Hidden;
				InfoText = tr._("Fehler: {0}", e.Message);
			}
			finally
			{
				// The preview is cleared whenever no load was started: the control is disabled,
				// the Uri is null, or an exception occurred.
				if (!asyncLoading)
				{
					SetPreviewElement(null);
				}
			}
		}

		private void InitPlugins()
		{
			PluginManager.Instance.InitPreviewPlugins();
		}

		public void SaveState(UIState state)
		{
			try
			{
				InitPlugins();
				foreach (var plugin in PluginManager.Instance.PreviewPlugins)
				{
					// For a plugin named "My Viewer" the key is "PreviewPlugin_my_viewer"; names
					// that differ only in case, or in space versus underscore, share one key.
					string stateName = $"PreviewPlugin_{plugin.Metadata.Name.Replace(' ', '_').ToLower()}";
					string value = plugin.Value.SaveState();
					// An empty state removes any stored entry instead of saving an empty string.
					if (String.IsNullOrEmpty(value))
					{
						if (state.StringParameters.ContainsKey(stateName))
						{
							state.StringParameters.Remove(stateName);
						}
					}
					else
					{
						state.StringParameters[stateName] = value;
					}
				}
			}
			catch (Exception e)
			{
				Logging.WriteException(e);
			}
		}

		public void RestoreState(UIState state)
		{
			try
			{
				InitPlugins();
				foreach (var plugin in PluginManager.Instance.PreviewPlugins)
				{
					string stateName = $"PreviewPlugin_{plugin.Metadata.Name.Replace(' ', '_').ToLower()}";
					// Plugins without a stored entry receive null.
					var value = state.StringParameters.ContainsKey(stateName) ? state.StringParameters[stateName] : null;
					plugin.Value.RestoreState(value);
				}
			}
			catch (Exception e)
			{
				Logging.WriteException(e);
			}
		}

		public IEnumerable<IPreviewAction> Commands { get; set; }

		/// <summary>
		/// Runs on the worker thread. If no plugin matches or an error occurs, it sets no Result,
		/// so LoadingCompleted sees null.
		/// </summary>
		private void BackgroundUriChanged(object sender, DoWorkEventArgs e)
		{
			Uri uri = e.Argument as Uri;
			try
			{
				InitPlugins();
				// The first plugin, in PreviewPlugins order, whose SupportsPreview returns true is
				// used.
				var plugin = PluginManager.Instance.PreviewPlugins.FirstOrDefault(loader => loader.Value.SupportsPreview(uri))?.Value;
				if (plugin == null)
				{
					InfoText = tr._("Kein passendes Vorschau-Plugin installiert");
					return;
				}
				var info = new PreviewInformation(uri, Commands, null, null);

				// Blocking on Result wraps plugin exceptions in AggregateException; the catch
				// below unwraps them to show the inner message.
				var items = Task.Run(() => plugin.PreloadPreview(info)).Result;

				// CreatePreview is wrapped in a delegate, so the UI element is created later in
				// LoadingCompleted and not on the worker thread.
				e.Result = new LoadResult
				{
					Uri = uri,
					Action = new Func<UIElement, IPreview>(ctrl => plugin.CreatePreview(ctrl, items))
				};
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				while (ex is AggregateException && ex.InnerException != null)
				{
					ex = ex.InnerException;
				}
				InfoText = tr._("Fehler: {0}", ex.Message);
			}
			finally
			{
				ProgressVisibility = Visibility.Hidden;
			}
		}

		private void LoadingCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// The queued Uri is started before this result is examined, and the field is then
			// cleared.
			if (m_uriToLoad != null)
			{
				m_bgWorker.RunWorkerAsync(m_uriToLoad);
				m_uriToLoad = null;
			}
			if (e.Cancelled)
			{
				return;
			}
			bool success = false;
			try
			{
				if (e.Result == null)
				{
					return;
				}
				LoadResult res = (LoadResult)e.Result;
				// The result is stale if the user selected a different Uri while it was loading.
				if (res.Uri != m_selectedUri)
				{
					return;
				}
				// The current preview element is passed to the factory; the returned IPreview then
				// replaces the old one, which is disposed if it is a different instance.
				SetPreviewElement(res.Action(PreviewElement));
				success = true;
				ShowInfoText = false;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				while (ex is AggregateException && ex.InnerException != null)
				{
					ex = ex.InnerException;
				}
				InfoText = tr._("Fehler: {0}", ex.Message);
			}
			finally
			{
				ProgressVisibility = Visibility.Hidden;
				// Early returns for a null or stale result also reach this point and clear the
				// current preview.
				if (!success)
				{
					SetPreviewElement(null);
				}
			}
		}

		#region IDisposable Support
		/// <summary>
		/// Disposes the worker only once; repeated calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					m_bgWorker.Dispose();
				}
				disposedValue = true;
			}
		}

		void IDisposable.Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		#endregion

		/// <summary>
		/// Pairs the loaded Uri with the preview factory so that completion can check whether the
		/// result is stale.
		/// </summary>
		private sealed class LoadResult
		{
			public Uri Uri { get; set; }
			public Func<UIElement, IPreview> Action { get; set; }
		}
	}
}
