/*
 * Connects the login window to an OIDC client through a TaskCompletionSource whose Task the caller
 * awaits for a BrowserResult. WebResourceRequested completes it with the callback query string as
 * a success and then closes the window through the helper service. OnClosing tries to complete it
 * as a user cancel, which has no effect once a result is set. In sandbox mode, read from
 * DatevOnlineHelper, the window gets a thick dark red border.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using DevExpress.Xpf.Core;
using DevExpress.Mvvm;
using IdentityModel.OidcClient.Browser;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Windows;

namespace TorroNix.DatevExport
{
    /// <summary>
    /// A wrapper that tells the WinForms/WPF class what to do.
    /// </summary>
    class DatevLoginWindowModel : ViewModelBase
    {
        /// <summary>
        /// This is created in the constructor, and its Task is completed only by
        /// WebResourceRequested or OnClosing.
        /// </summary>
        private TaskCompletionSource<BrowserResult> m_tcs;
        public Task<BrowserResult> Task => m_tcs.Task;

        public DatevLoginWindowModel(bool deleteCookies, string redirectUrl)
        {
            m_tcs = new TaskCompletionSource<BrowserResult>();

            // UseSandbox caches its setting, so every window in the process gets the same value.
            IsSandbox = DatevOnlineHelper.UseSandbox;
            if (IsSandbox)
            {
                BorderBrush = "DarkRed";
                BorderThickness = new Thickness(5);
            }
            else
            {
                BorderBrush = Color.Transparent.ToString();
                BorderThickness = new Thickness(0);
            }
            DeleteCookies = deleteCookies;
            RedirectUrl = redirectUrl;
        }

        public Uri Source
        {
            get { return GetValue<Uri>(); }
            set { SetValue(value); }
        }

        public bool IsSandbox { get; set; }

        public string BorderBrush
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public Thickness BorderThickness
        {
            get { return GetValue<Thickness>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The service is resolved on every access from the services registered for this view
        /// model.
        /// </summary>
        public MelnoTec.SME.GUI.ISMEHelperService HelperService
        {
            get { return GetService<MelnoTec.SME.GUI.ISMEHelperService>(); }
        }

        /// <summary>
        /// Tells if  when the the browser is created the browser state shall be deleted.
        /// This should be done if a previos login did not call logout the during its lifes time.
        /// </summary>
        public bool DeleteCookies { get; set; }
        public string RedirectUrl { get; set; }

        public void WebResourceRequested(CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (e.Request == null)
                {
                    return;
                }

                // Only GET requests are treated as the callback, and any other method is ignored.
                if (e.Request.Method != System.Net.Http.HttpMethod.Get.Method)
                {
                    return;
                }

                // For example, for a callback such as ".../callback?code=abc&state=xyz",
                // reqUrl.Query is "?code=abc&state=xyz" including the leading '?', and that whole
                // string becomes Response.
                Uri reqUrl = new Uri(e.Request.Uri);

                string responseUrl = reqUrl.Query;
                // A matching request without a query string leaves the task pending and the window
                // open.
                if (string.IsNullOrEmpty(responseUrl))
                {
                    return;
                }
                Logging.WriteInfoWithSource(DatevConstants.DATEV_SOURCE, "window was closed");
                // SetResult throws if the task is already completed; the catch logs that, and
                // CloseWindow is then not reached.
                m_tcs.SetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = responseUrl });
                HelperService.CloseWindow();
            }
            catch (Exception ex)
            {
                Logging.WriteExceptionWithSource(DatevConstants.DATEV_SOURCE, ex);
            }
        }

        public void OnClosing()
        {
            try
            {
                if (m_tcs == null)
                {
                    m_tcs = new TaskCompletionSource<BrowserResult>();
                }
                // TrySetResult returns false instead of throwing when a success is already set, so
                // a finished login stays a success.
                m_tcs.TrySetResult(new BrowserResult { ResultType = BrowserResultType.UserCancel });
            }
            catch (Exception ex)
            {
                Logging.WriteExceptionWithSource(DatevConstants.DATEV_SOURCE, ex);
            }
        }
    }
}
