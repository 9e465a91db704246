using MelnoTec.DMS.ClientPlugin.API;
using IdentityModel.OidcClient.Browser;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorroNix.DatevExport
{
    /// <summary>
    /// A WPF-based browser for executing the authentication process
    /// </summary>
    internal class WebViewBrowser : IBrowser
    {
        #region Properties
        /// <summary>
        /// Indicates whether the webview context environment deletes cookies on start-up
        /// </summary>
        public bool DeleteCookies;
        /// <summary>
        /// The Service that provides access to a generic WebViewBrowserWindow
        /// </summary>
        private readonly Func<IParentWindow> _getParentActionFunc;
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Constructs a WebViewBrowser.
        /// </summary>
        /// <param name="browserHelper"></param>
        public WebViewBrowser(IWebViewBrowserHelper browserHelper)
        {
            _getParentActionFunc = browserHelper.HelperService;
            DeleteCookies = browserHelper.DeleteCookies;
        }

        
        /// <summary>
        /// Gets the Service that provides access to a generic WebViewBrowserWindow.
        /// </summary>
        /// <returns></returns>
        private Func<IParentWindow> getParentActionFunc()
        {
            return _getParentActionFunc;
        }
        #endregion Constructors

        #region Methods
        #region Interface requirements

        /// <inheritdoc />
        public void Dispose()
        {
        }

        /// <inheritdoc />
        public Task<BrowserResult> InvokeAsync(
            BrowserOptions options,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // The view model owns the task that completes the sign-in; the window only hosts it.
            var loginWindowViewModel = new DatevLoginWindowModel(DeleteCookies, options.EndUrl);

            IParentWindow parentWindow = getParentActionFunc().Invoke();
            // Queued asynchronously on the parent window's thread, so the dialog is created and
            // hosted there rather than on the caller's thread.
            parentWindow.InvokeAsync(() =>
                {
                    var loginwindow = new DatevLoginWindow { DataContext = loginWindowViewModel };
                    parentWindow.HostDialog(loginwindow);

                }
            );
            // Stored before the synchronous Invoke below, which reads it when setting the start
            // address.
            _browserOptions = options;

            // Invoke runs synchronously, so the start address is set after the queued dialog
            // creation from the same dispatcher queue.
            parentWindow.Invoke(() =>
            {
                loginWindowViewModel.Source = new Uri(_browserOptions.StartUrl);
            }
            );
            // Completes when the view model finishes, not when this method returns.
            return loginWindowViewModel.Task;
        }
        #endregion Interface requirements

        private BrowserOptions _browserOptions;
    }
    #endregion Methods
}
