/*
 * Drives the main file-browser window: it follows the selected folder, keeps one search view model
 * per connected system connection, and updates the title, search tab and status bar to match.
 * Changing SelectedFolder rewires the connection event subscriptions and calls
 * Connection_ConnectionStatusChanged, which attaches or drops the search model and sets the
 * titles. UI layout is saved and restored through UIState together with a state index, and search
 * models whose view state index differs from it are reset to defaults. PathDisplayModel is a
 * toolbar item that shows a path and offers copy and paste-link commands, enabled only while its
 * popup is open.
 */
using TorroNix.Collections;
using TorroNix.Dashboard;
using TorroNix.FileView.Views;
using TorroNix.HomeView.Models;
using TorroNix.Properties;
using TorroNix.PropertiesManagement.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.ExceptionTypes;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace TorroNix.FileView.Models
{
	internal class MainWindowModel : FileSystemViewModel
	{
		private FSActionToolbarModel m_actionToolbar;

		private IExtProgressStatus m_progress;

		private UIState m_defaultUIState;

		/// <summary>
		/// Search models cached by connection, created lazily by AddOrLoadSearchModel and removed
		/// when the connection raises RootItemRemoved; all access is under a lock on this
		/// dictionary.
		/// </summary>
		private Dictionary<SystemConnection, SearchViewModel> m_searchModels;

		/// <summary>
		/// Layout generation that search models must match; stored in UIState under the
		/// "ui_state_index" key.
		/// </summary>
		private int m_currentStateIndex;

        private bool m_InReload;

		private const string StateIndexIdentifier = "ui_state_index";

		/// <summary>
		/// One container reused for every status bar update; its keys are filled in later,
		/// sometimes asynchronously after StatusbarContent already points at it.
		/// </summary>
		private ExpandoObject m_statusBarContainer = StatusbarTemplates.GetStatusbarDataObject();

        internal ITabModel TabModel { get; set; }

        public override IExtProgressStatus Progress => m_progress;

        public IEnumerable<IToolbarItem> MainToolbarItems => m_actionToolbar.MainActions;

		public SearchViewModel SearchModel
		{
			get
			{
				return GetValue<SearchViewModel>("SearchModel");
			}
			set
			{
				SetValue(value, "SearchModel");
			}
		}

		/// <summary>
		/// Tab 1 is the search tab: the action toolbar then acts on the search model instead of
		/// this view, and the status bar is cleared. Nothing happens when the value is unchanged.
		/// </summary>
		public int SelectedTab
		{
			get
			{
				return GetValue<int>("SelectedTab");
			}
			set
			{
				if (SetValue(value, "SelectedTab"))
				{
					if (value == 1)
					{
						m_actionToolbar.FileSystemView = SearchModel;
					}
					else
					{
						m_actionToolbar.FileSystemView = this;
					}
					UpdateStatusbar();
				}
			}
		}

		public string Title
		{
			get
			{
				return GetValue<string>("Title");
			}
			set
			{
				SetValue(value, "Title");
			}
		}

		public string SearchTitle
		{
			get
			{
				return GetValue<string>("SearchTitle");
			}
			set
			{
				SetValue(value, "SearchTitle");
			}
		}

		public override BaseItem SelectedFolder
		{
			get
			{
				return base.SelectedFolder;
			}
			set
			{
				BaseItem selectedFolder = base.SelectedFolder;
				base.SelectedFolder = value;
				if (SearchModel != null)
				{
					// The search model only follows a folder on its own connection while that
					// connection is connected; otherwise its folder is cleared.
					SearchModel.SelectedFolder = ((value?.Connection == SearchModel.Connection && value?.Connection.Connected == true) ? value : null);
				}
				// Subscriptions change only when the connection changes, so moving between folders
				// of the same connection keeps the handlers; when both folders are null the
				// connections compare equal and nothing is rewired.
				if (selectedFolder?.Connection != value?.Connection)
				{
					if (selectedFolder != null)
					{
						selectedFolder.Connection.ConnectionStatusChanged -= Connection_ConnectionStatusChanged;
						selectedFolder.Connection.NewSession -= Connection_ConnectionStatusChanged;
						selectedFolder.Connection.SessionLost -= Connection_ConnectionStatusChanged;
					}
					if (value != null)
					{
						value.Connection.ConnectionStatusChanged += Connection_ConnectionStatusChanged;
						value.Connection.NewSession += Connection_ConnectionStatusChanged;
						value.Connection.SessionLost += Connection_ConnectionStatusChanged;
					}
					// Runs the status handler directly so title and search model match the new
					// connection without waiting for a connection event.
					Connection_ConnectionStatusChanged(this, EventArgs.Empty);
				}
			}
		}

		public MainWindowModel(IAppParentWindow pwin)
			: base(pwin, new SystemRootItem(null), true)
		{
			m_actionToolbar = new FSActionToolbarModel(false, false);
			m_actionToolbar.FileSystemView = this;
			m_searchModels = new Dictionary<SystemConnection, SearchViewModel>();
			Title = "MelveVo " + Application.Current.Resources["VersionString"];
			SearchTitle = null;
			ShowStatusbar = true;
			m_progress = new MainWindowProgressModel(pwin);
			// Weak handlers let the window be collected without this model keeping it alive; the
			// toolbar actions refresh when the window is shown or closed.
			WeakEventManager<IParentWindowEx, EventArgs>.AddHandler((IParentWindowEx)pwin, "ShowWindowRequest", UpdateToolbarActions);
			WeakEventManager<IParentWindowEx, EventArgs>.AddHandler((IParentWindowEx)pwin, "CloseWindowRequest", UpdateToolbarActions);
			try
			{
				// A failing plug-in lookup is only logged; PreviewController then stays null and
				// the preview pane is not switched on.
				PreviewController = Singleton<PluginManager, PluginManager>.Instance.GetPreviewController(pwin);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			if (PreviewController != null)
			{
				PreviewWindowMode = TorroNix.FileView.PreviewMode.Horizontal;
			}
			TreeContentFactor = 0.25;
			ContentPreviewFactor = 0.67;
			WeakEventManager<PluginBridge, EventArgs>.AddHandler(Singleton<PluginBridge, PluginBridge>.Instance, "ResetConfig", ResetState);
			WeakEventManager<PluginBridge, EventArgs>.AddHandler(Singleton<PluginBridge, PluginBridge>.Instance, "RefreshRequested", PluginBridge_RefreshRequested);
			// The default state is captured from the freshly built layout before any saved state
			// is applied, so ResetState can return to it later.
			m_defaultUIState = new UIState();
			m_currentStateIndex = 0;
			SaveState(m_defaultUIState);
			// Without saved settings the default state is written out as the persisted state.
			if (Settings.Default.UIState != null)
			{
				RestoreState(Settings.Default.UIState);
            }
			else
			{
				Settings.Default.UIState = m_defaultUIState;
				Settings.Default.Save();
			}
			// The default state carries the next index. Example: saved settings give index 3, so
			// the default stores 4; ResetState then restores with index 4, and every search model
			// still on 3 is reset to defaults.
			m_defaultUIState.IntParameters["ui_state_index"] = m_currentStateIndex + 1;
		}

		public override void MainWindowActivate()
		{
			Window.Activate();
		}

		/// <summary>
		/// Removes the same connection and plug-in handlers added in the constructor and
		/// SelectedFolder setter before the base disposes.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			BaseItem selectedFolder = base.SelectedFolder;
			if (selectedFolder != null)
			{
				selectedFolder.Connection.ConnectionStatusChanged -= Connection_ConnectionStatusChanged;
				selectedFolder.Connection.NewSession -= Connection_ConnectionStatusChanged;
				selectedFolder.Connection.SessionLost -= Connection_ConnectionStatusChanged;
			}
			WeakEventManager<PluginBridge, EventArgs>.RemoveHandler(Singleton<PluginBridge, PluginBridge>.Instance, "ResetConfig", ResetState);
			WeakEventManager<PluginBridge, EventArgs>.RemoveHandler(Singleton<PluginBridge, PluginBridge>.Instance, "RefreshRequested", PluginBridge_RefreshRequested);
			WeakEventManager<IParentWindowEx, EventArgs>.RemoveHandler(Window, "ShowWindowRequest", UpdateToolbarActions);
			WeakEventManager<IParentWindowEx, EventArgs>.RemoveHandler(Window, "CloseWindowRequest", UpdateToolbarActions);
			base.Dispose(disposing);
		}

		/// <summary>
		/// Hidden windows skip the update; only a visible parent window triggers an action refresh.
		/// </summary>
		private void UpdateToolbarActions(object sender, EventArgs e)
		{
			if (sender is IParentWindowEx parentWindow && parentWindow.Visible)
			{
				m_actionToolbar?.UpdateActions();
			}
		}

		/// <summary>
		/// Returns the cached search model for the connection, creating it if the key is missing or
		/// holds null, and resets it to defaults when its state index lags the current one. A null
		/// connection gives null.
		/// </summary>
		private SearchViewModel AddOrLoadSearchModel(SystemConnection conn)
		{
			if (conn == null)
			{
				return null;
			}
			lock (m_searchModels)
			{
				SearchViewModel searchViewModel = null;
				if (m_searchModels.ContainsKey(conn))
				{
					searchViewModel = m_searchModels[conn];
					if (searchViewModel == null)
					{
						searchViewModel = new SearchViewModel(this, conn);
						m_searchModels[conn] = searchViewModel;
					}
				}
				else
				{
					// The RootItemRemoved handler is added only when the key is first created, so
					// a connection gets one subscription.
					WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.AddHandler(conn, "RootItemRemoved", Connection_RootItemRemoved);
					searchViewModel = new SearchViewModel(this, conn);
					m_searchModels.Add(conn, searchViewModel);
				}
				if (searchViewModel.CurrentViewStateIndex != m_currentStateIndex)
				{
					searchViewModel.RestoreDefaultState(m_currentStateIndex);
				}
				return searchViewModel;
			}
		}

		/// <summary>
		/// Undoes AddOrLoadSearchModel: unhooks the removal handler, disposes the model and drops
		/// the key. A dispose error is logged and the entry is still removed.
		/// </summary>
		private void RemoveSearchModel(SystemConnection conn)
		{
			if (conn == null)
			{
				return;
			}
			lock (m_searchModels)
			{
				if (!m_searchModels.ContainsKey(conn))
				{
					return;
				}
				WeakEventManager<SystemConnection, DataEventArgs<BaseItem>>.RemoveHandler(conn, "RootItemRemoved", Connection_RootItemRemoved);
				SearchViewModel searchViewModel = m_searchModels[conn];
				try
				{
					searchViewModel?.Dispose();
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}
				m_searchModels.Remove(conn);
			}
		}

		/// <summary>
		/// Sets search model, titles and tab for three cases: no selected folder, a connected
		/// folder, or a disconnected one.
		/// </summary>
		private void Connection_ConnectionStatusChanged(object sender, EventArgs e)
		{
			// Connection events can arrive off the window thread; the call is re-queued on it and
			// the original call returns.
			if (Window.InvokeRequired)
			{
				Window.InvokeAsync(delegate
				{
					Connection_ConnectionStatusChanged(this, EventArgs.Empty);
				});
				return;
			}
			BaseItem selectedFolder = SelectedFolder;
			if (selectedFolder == null)
			{
				if (SearchModel != null)
				{
					SearchModel.SelectedFolder = null;
				}
				SearchModel = null;
				Title = "MelveVo " + Application.Current.Resources["VersionString"];
				SearchTitle = null;
				SelectedTab = 0;
			}
			else if (selectedFolder.Connection.Connected)
			{
				SearchModel = AddOrLoadSearchModel(selectedFolder.Connection);
				SearchModel.SelectedFolder = selectedFolder;
				// Server connections add the user name to the title.
				if (selectedFolder.Connection.IsServerConnection)
				{
					Title = "MelveVo - " + selectedFolder.Connection.Name + " (" + selectedFolder.Connection.UserName + ")";
				}
				else
				{
					Title = "MelveVo - " + selectedFolder.Connection.Name;
				}
				SearchTitle = tr._("Search", Array.Empty<object>()) + ": " + selectedFolder.Connection.Name;
				// The language warning is disabled before the message is shown, so it appears
				// once.
				if (ConnectionManager.IsGlobalSettingsConnection(selectedFolder.Connection) && TranslationManager.LanguageChangedByServer && Singleton<TranslationManager, TranslationManager>.Instance.LanguageChangedWarningActive)
				{
					Singleton<TranslationManager, TranslationManager>.Instance.DisableLanguageChangedWarning();
					Message.Warning(Window, tr._("The settings were reset, so the language was restored to English.", Array.Empty<object>()));
				}
			}
			else
			{
				if (SearchModel != null)
				{
					SearchModel.SelectedFolder = null;
				}
				SearchModel = null;
				Title = "MelveVo - " + selectedFolder.Connection.Name;
				SearchTitle = null;
				SelectedTab = 0;
			}
		}

		private void Connection_RootItemRemoved(object sender, DataEventArgs<BaseItem> e)
		{
			if (sender is SystemConnection conn)
			{
				RemoveSearchModel(conn);
			}
		}

		/// <summary>
		/// SearchTitle is non-empty only while the selected folder's connection is connected, so
		/// the search tab opens only then.
		/// </summary>
		[Command]
		public void OpenSearch()
		{
			if (!string.IsNullOrEmpty(SearchTitle))
			{
				SelectedTab = 1;
			}
		}

        [Command]
        public void Refresh()
        {
            // The flag stops a nested Refresh during a reload; finally clears it even if a reload
            // throws.
            if (m_InReload)
                return;
            try
            {
                m_InReload = true;
                foreach (SystemConnection connection in SystemConnection.Connections)
                {
                    if (connection.Connected)
                    {
                        connection.ClearCaches();
                        connection.Favorites.Reload();
                        // Recent edits reload only when the connection has a configuration
                        // granting that permission.
                        if (connection.Configuration != null && Helper.HasPermission(connection.Configuration, DMSConnection.RECENT_EDITS))
                        {
                            connection.RecentEdits.Reload();
                        }
                        CheckoutManager.Reload(connection);
                    }
                }
            }
            finally
            {
                m_InReload = false;
            }
        }

        /// <summary>
        /// Navigation always switches back to the browse tab first.
        /// </summary>
        public override Task<BaseItem> GotoPath(GotoPath p)
		{
			SelectedTab = 0;
			return base.GotoPath(p);
		}

		/// <summary>
		/// Resolves the link and processes it inside a progress job; any exception thrown here is
		/// shown to the user with its unwrapped message unless ignoreError is set.
		/// </summary>
		public void GotoLink(string link, LinkOpenType executeAction = LinkOpenType.Open, bool ignoreError = false)
		{
			try
			{
				ResolveLinkResult target = Singleton<LinkHelper, LinkHelper>.Instance.ResolveLink(Window, link, this, true, true);
				if (target != null)
				{
					Action<IProgressParentWindow> action = delegate(IProgressParentWindow a)
					{
						target.Process(a, executeAction);
					};
					ProgressWrapper.RunJob(Window, tr._("Starting link", Array.Empty<object>()), action, ProgressWindow.Options.None);
				}
			}
			catch (Exception ex)
			{
				if (!ignoreError)
				{
					Message.Error(Window, 30, ex, null, tr._("The following link could not be opened:\n\n{0}", ex.Unwrap().Message));
				}
			}
		}

		/// <summary>
		/// The base state is restored first, then the index is read, so the search models below are
		/// compared against the restored index.
		/// </summary>
		public override void RestoreState(UIState state)
		{
			base.RestoreState(state);
			if (state.IntParameters.ContainsKey("ui_state_index"))
			{
				m_currentStateIndex = state.IntParameters["ui_state_index"];
			}
			EditPropertiesModel.RestoreState(state);
			DashboardLayout.RestoreState(state);
			// The null-conditional check lets this run from the base constructor path before
			// m_searchModels exists.
			if (m_searchModels?.Values?.Any() == true)
			{
				foreach (SearchViewModel value in m_searchModels.Values)
				{
					value.RestoreState();
                    if (value.CurrentViewStateIndex != m_currentStateIndex)
                    {
                        value.RestoreDefaultState(m_currentStateIndex);
                    }
                }
			}
		}

		/// <summary>
		/// The index is written before the base and component states so it is saved with the same
		/// UIState.
		/// </summary>
		public override void SaveState(UIState state)
		{
			if (state.IntParameters.ContainsKey("ui_state_index"))
			{
				state.IntParameters["ui_state_index"] = m_currentStateIndex;
			}
			else
			{
				state.IntParameters.Add("ui_state_index", m_currentStateIndex);
			}
			base.SaveState(state);
			EditPropertiesModel.SaveState(state);
			DashboardLayout.SaveState(state);
			if (m_searchModels?.Values?.Any() == true)
			{
				foreach (SearchViewModel value in m_searchModels.Values)
				{
					value.SaveState();
				}
			}
		}

		/// <summary>
		/// Plug-in reset requests may come from another thread; the restore runs on the window
		/// thread when needed.
		/// </summary>
		private void ResetState(object sender, EventArgs e)
		{
			if (Window?.InvokeRequired ?? false)
			{
				Window.InvokeAsync(delegate
				{
					RestoreState(m_defaultUIState);
				});
			}
			else
			{
				RestoreState(m_defaultUIState);
			}
		}

		private void PluginBridge_RefreshRequested(object sender, EventArgs e)
		{
			// Plug-ins may ask from any thread; the refresh runs on the window thread.
			Window.InvokeAsync(Refresh);
		}

		/// <summary>
		/// Only a server root item has password info to hide.
		/// </summary>
		[Command]
		public void ClosePasswordInfo()
		{
			if (SelectedFolder?.Connection.RootItem is ServerItem serverItem)
			{
				serverItem.ShowPasswordInfo = false;
			}
		}

		[Command]
		public void SetPassword()
		{
			SelectedFolder?.Connection.ChangePassword(Window);
		}

		/// <summary>
		/// A negative count yields an empty text, zero a fixed message, otherwise singular or
		/// plural text with the count.
		/// </summary>
		private static string GetTotalElementsDisplay(int cnt)
		{
			if (cnt < 0)
			{
				return string.Empty;
			}
			if (cnt == 0)
			{
				return tr._("There are no files and folders in this folder.", Array.Empty<object>());
			}
			return tr.P_("There is {0} element in this folder", "There are {0} elements in this folder", cnt, cnt);
		}

		private static string GetSelectedElementsDisplay(int cnt)
		{
			if (cnt <= 0)
			{
				return string.Empty;
			}
			return tr.P_("There is {0} selected element in this folder", "There are {0} selected elements in this folder", cnt, cnt);
		}

		/// <summary>
		/// Fills the shared container and assigns it at once; with a file view visible the counts
		/// arrive later from the children task continuation.
		/// </summary>
		protected override void UpdateStatusbar()
		{
			if (SelectedTab == 1)
			{
				StatusbarContent = null;
				return;
			}
			IDictionary<string, object> statusBarContainer = m_statusBarContainer;
			// With no file view or a hidden focused element the counts show as zero and the
			// progress indicator is hidden.
			if (base.FileViewModel == null || FocussedElement == ItemVisibility.Hidden)
			{
				statusBarContainer["ProgressVisibility"] = false;
				statusBarContainer["TotalElementsDisplay"] = GetTotalElementsDisplay(0);
				statusBarContainer["SelectedElementsDisplay"] = GetSelectedElementsDisplay(0);
			}
			else
			{
				base.FileViewModel.GetChildren(SelectedFolder).ContinueWith(delegate(Task<IBaseItemCollection> childrenTask)
				{
					statusBarContainer["ProgressVisibility"] = true;
					statusBarContainer["TotalElementsDisplay"] = GetTotalElementsDisplay(childrenTask.Result?.Count() ?? 0);
					// The selected folder itself is left out of the selection count.
					IEnumerable<BaseItem> enumerable = SelectedFiles?.Where((BaseItem selected) => selected != SelectedFolder);
					int num = enumerable?.Count() ?? 0;
					string text = GetSelectedElementsDisplay(num);
					if (num > 0)
					{
						IEnumerable<FileItem> source = (from f in enumerable.OfType<FileItem>()
							where f.SizeValue.HasValue
							select f);
						IEnumerable<VersionItem> source2 = (from v in enumerable.OfType<VersionItem>()
							where v.SizeValue.HasValue
							select v);
						int num2 = source.Count() + source2.Count();
						// A size is appended only when every selected item is a file or version
						// with a known size. Example: three items, two files of 1024 and 2048
						// bytes plus a folder: 2 of 3 sized, so no size; if all three are sized
						// files, their sizes are summed, negative sizes counting as zero.
						if (num2 > 0 && num2 == num)
						{
							long num3 = source.Sum((FileItem f) => (f.SizeValue.Value < 0) ? 0 : f.SizeValue.Value);
							num3 += source2.Sum((VersionItem v) => (v.SizeValue.Value < 0) ? 0 : v.SizeValue.Value);
							text = text + " (" + UtilityFunctions.FormatSize((ulong)num3) + ")";
						}
					}
					statusBarContainer["SelectedElementsDisplay"] = text;
				});
			}
			StatusbarContent = m_statusBarContainer;
		}

	}

	internal class PathDisplayModel : BaseContentToolbarItem
	{
		private bool m_popupOpen;

		internal FileSystemViewModel FileSystemView { get; set; }

		public string DisplayPath
		{
			get
			{
				return GetValue<string>("DisplayPath");
			}
			set
			{
				SetValue(value, "DisplayPath");
			}
		}

		public BaseItem Item
		{
			get
			{
				return GetValue<BaseItem>("Item");
			}
			set
			{
				SetValue(value, "Item");
			}
		}

		public bool AllowContextMenu
		{
			get
			{
				return GetValue<bool>("AllowContextMenu");
			}
			set
			{
				SetValue(value, "AllowContextMenu");
			}
		}

		/// <summary>
		/// Without a parent view the context menu is disallowed, which also makes the paste command
		/// unavailable.
		/// </summary>
		internal PathDisplayModel(FileSystemViewModel parent = null)
		{
			FileSystemView = parent;
			AllowContextMenu = FileSystemView != null;
			m_popupOpen = false;
		}

		/// <summary>
		/// Cancels opening the popup when the context menu is not allowed; otherwise records it as
		/// open so the Can* checks pass.
		/// </summary>
		[Command]
		public void CheckPopupCanOpen(CancelEventArgs e)
		{
			if (AllowContextMenu)
			{
				m_popupOpen = true;
				return;
			}
			e.Cancel = true;
		}

		[Command]
		public void NotifyPopupClosed()
		{
			m_popupOpen = false;
		}

		[Command]
		public void CopyPath()
		{
			MainActions.CopyLinks(new List<BaseItem> { Item });
		}

		/// <summary>
		/// Enabled only while the popup is open and the item is an IActionItem.
		/// </summary>
		public bool CanCopyPath()
		{
			if (m_popupOpen)
			{
				return Item is IActionItem;
			}
			return false;
		}

		/// <summary>
		/// Clipboard text is resolved as a link and opened automatically; resolution or processing
		/// errors are only logged.
		/// </summary>
		[Command]
		public void PasteAndFollowPath()
		{
			try
			{
				Singleton<LinkHelper, LinkHelper>.Instance.ResolveLink(FileSystemView.Window, SafeClipboard.GetText(), FileSystemView, true, true)?.Process(FileSystemView.Window, LinkOpenType.Automatic);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
		}

		/// <summary>
		/// Requires an open popup, a parent view and clipboard text that the link helper accepts as
		/// a valid link.
		/// </summary>
		public bool CanPasteAndFollowPath()
		{
			if (!m_popupOpen)
			{
				return false;
			}
			string text = SafeClipboard.GetText();
			if (FileSystemView == null || string.IsNullOrWhiteSpace(text))
			{
				return false;
			}
			return Singleton<LinkHelper, LinkHelper>.Instance.IsValidLink(text);
		}

		[Command]
		public void CopyText()
		{
			Clipboard.SetText(DisplayPath);
		}

		/// <summary>
		/// Copying the displayed text needs an open popup and a non-empty path.
		/// </summary>
		public bool CanCopyText()
		{
			if (m_popupOpen)
			{
				return !string.IsNullOrEmpty(DisplayPath);
			}
			return false;
		}
	}
}
