// Code-behind of the tab shell window (TabWindow.xaml): window state, closing of all tabs, "Shown" event.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TorroNix.HomeView.Models;
using TorroNix.Properties;
using MelnoTec.Common;
using Newtonsoft.Json;

namespace TorroNix.HomeView.Views
{
    internal partial class TabWindow : Window
    {
        private bool m_shown;
        private bool m_tabsClosed;

        public TabWindow()
        {
            InitializeComponent();
            Window = new WpfParentWindowEx(this, nameof(TabWindow));
            Closing += TabWindow_Closing;
        }

        /// <summary>The parent window wrapper of this window (dialogs, messages, handle).</summary>
        public WpfParentWindowEx Window { get; }

        /// <summary>Raised once, after the window was rendered the first time.</summary>
        public event EventHandler Shown;

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (m_shown)
                return;
            m_shown = true;
            Shown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restores position, size and maximized state saved in Settings.TabWindowState; a saved
        /// maximized state is only applied when the window is shown.
        /// </summary>
        public void RestoreState(bool show)
        {
            WindowSaveState state = null;
            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.TabWindowState))
                    state = JsonConvert.DeserializeObject<WindowSaveState>(Settings.Default.TabWindowState);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            if (state == null || state.WindowWidth <= 0 || state.WindowHeight <= 0)
                return;
            // Only a rectangle that lies on the virtual screen is taken over.
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (screen.IntersectsWith(new Rect(state.WindowLeft, state.WindowTop, state.WindowWidth, state.WindowHeight)))
            {
                Left = state.WindowLeft;
                Top = state.WindowTop;
                Width = state.WindowWidth;
                Height = state.WindowHeight;
            }
            if (show && state.WindowMaximized)
                WindowState = WindowState.Maximized;
        }

        private void SaveState()
        {
            var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            if (r.IsEmpty)
                return;
            var state = new WindowSaveState {
                WindowLeft = (int)r.Left, WindowTop = (int)r.Top, WindowWidth = (int)r.Width, WindowHeight = (int)r.Height,
                WindowMaximized = WindowState == WindowState.Maximized
            };
            Settings.Default.TabWindowState = JsonConvert.SerializeObject(state);
            Settings.Default.Save();
        }

        /// <summary>Brings the window to the front, restoring it when minimized.</summary>
        public void ActivateWindow()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Closes every tab (each may refuse) and then the window; true when the window closed.
        /// </summary>
        public Task<bool> CloseTabWindow()
        {
            return Dispatcher.InvokeAsync(async () =>
            {
                var model = DataContext as TabWindowModel;
                if (model != null)
                {
                    foreach (var tab in model.Tabs.ToArray())
                    {
                        if (!await tab.Close())
                            return false;
                    }
                }
                m_tabsClosed = true;
                Close();
                m_tabsClosed = false;
                return !IsLoaded || !IsVisible;
            }).Task.Unwrap();
        }

        /// <summary>
        /// Closed by its X: the window closes its tabs first, as CloseTabWindow does, so the app
        /// windows leave the window manager's list with it.
        /// </summary>
        private void TabWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!e.Cancel && !m_tabsClosed && DataContext is TabWindowModel)
            {
                e.Cancel = true;
                CloseTabWindow();
                return;
            }
            if (!e.Cancel && IsLoaded)
                SaveState();
        }

        /// <summary>The tab header's close button: closes that tab (it may refuse).</summary>
        private async void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ITabModel tab)
                await tab.Close();
        }
    }
}
