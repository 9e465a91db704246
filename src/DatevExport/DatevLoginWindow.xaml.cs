/*
 * Hosts a WebView2 browser for the DATEV login and passes the callback request to the window's
 * view model. The constructor starts the browser setup without awaiting it. That setup creates an
 * environment that keeps its user data under Helper.ConfigPath, registers a filter for the
 * callback address and connects WebResourceRequested to the model. Browser menus, dev tools, zoom
 * and the status bar are turned off after initialization, and Ctrl+F5 or Shift+F5 clears browsing
 * data. Closing the window forwards to the model, which completes any pending result as a cancel.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using DevExpress.Xpf.Core;
using System.ComponentModel;

namespace TorroNix.DatevExport
{
    /// <summary>
    /// Interaction logic for DatevLoginWindow.xaml
    /// </summary>
    public partial class DatevLoginWindow : ThemedWindow
    {
        public DatevLoginWindow()
        {
            InitializeComponent();

            // The call is not awaited, so the constructor returns before the browser is ready and
            // exceptions from the setup are not observed here.
            _ = LoadDatevHelperSiteAsync();

            // CoreWebView2 stays null when initialization did not succeed, so the settings are
            // only applied after a successful start.
            webView.CoreWebView2InitializationCompleted += (sender, args) =>
            {
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                    webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                }
            };

            webView.KeyDown += GlobalOnKeyDown;
        }

        private async Task LoadDatevHelperSiteAsync()
        {
            // A null browser folder selects the installed runtime, and Helper.ConfigPath becomes
            // the user data folder, so cookies persist there between windows.
            var environment = await CoreWebView2Environment.CreateAsync(null, Helper.ConfigPath);
            await webView.EnsureCoreWebView2Async(environment);
            // The trailing * lets the filter match the callback path with any query string, so
            // only those requests reach the model.
            string filter = $"{DatevConstants.OIDC_BASE_ADDRESS}{DatevConstants.OIDC_CALLBACK_URL_PATH}*";
            webView.CoreWebView2.AddWebResourceRequestedFilter(filter, CoreWebView2WebResourceContext.All);

            webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;

            // happens when user first logs in with a new DATEV user and later logs out
            if (DataContext is DatevLoginWindowModel loginModel && loginModel.DeleteCookies)
            {
                // This only runs if DataContext already holds the model by the time both awaits
                // have finished; otherwise the stored cookies are kept.
                webView.CoreWebView2.CookieManager.DeleteAllCookies();
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The window does not inspect the request itself, and without a model the request is
            // ignored.
            DatevLoginWindowModel model = DataContext as DatevLoginWindowModel;
            model?.WebResourceRequested(e);
        }

        private async void GlobalOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5)
            {
                return;
            }
            // Either Ctrl or Shift must be held, so a plain F5 does nothing.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return;
            }
            try
            {
                // This clears cookies and other stored data of the profile; any exception,
                // including one from a missing core, is logged and not rethrown.
                await webView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            }
            catch (Exception ex)
            {
                Logging.WriteExceptionWithSource(DatevConstants.DATEV_SOURCE, ex);
            }
        }

        private void DatevLoginWindow_OnClosing(object sender, CancelEventArgs e)
        {
            webView.KeyDown -= GlobalOnKeyDown;

            if (DataContext is DatevLoginWindowModel model)
            {
                // This lets the model complete its pending task as a cancel if no callback arrived
                // first.
                model.OnClosing();
            }
        }
    }
}
