/*
 * Backs the dialog in which a user answers an incoming impersonation request. It shows the
 * request's application, server, requesting user and optional description, and takes a user name
 * and password. When the request command runs, it logs into the DMS server and asks it for an
 * impersonation token. The login loop handles expired passwords and first-time or repeated
 * two-factor prompts through nested dialogs before retrying. On success the Token, or on failure
 * the Exception that stopped the attempt, is left on the model and the window is closed; cancelled
 * dialogs and reported login errors set neither and leave the window open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using TorroNix.IPC;
using TorroNix.Views;

using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;

namespace TorroNix.Models
{
    /// <summary>
    /// Model für das "Anfrage für Impersonalisierung"-Fenster
    /// </summary>
    internal class RequestImpersonalisationDataModel: DevExpress.Mvvm.ViewModelBase
    {
        /// <summary>
        /// These request values are kept only to be passed to CreateImpersonalisationToken and are
        /// not exposed to the view.
        /// </summary>
        private readonly string m_strSessionId;
        private readonly string m_strRequestingUserName;
        private readonly string m_strRequestingUserDisplayName;
        private readonly TimeSpan m_LifeTime;
        /// <summary>
        /// Owner handle wrapped in HandleWindow and handed to each MessageBoxCenterHelper during
        /// login.
        /// </summary>
        private readonly nint m_hWndOwner;

        public RequestImpersonalisationDataModel(CreateImpersonalisationTokenRequest request, nint wndHandle)
        {
            m_strSessionId = request.SessionId;
            m_strRequestingUserName = request.RequestingUserName;
            m_strRequestingUserDisplayName = request.RequestingUserDisplayName;
            m_LifeTime = request.LifeTime;
            m_hWndOwner = wndHandle;

            ApplicationName = request.ApplicationName;
            ConnectionUri = request.ConnectionUri;
            // Example: display name "Build Service" with user name "build" shows as "Build Service
            // (build)"; a blank or whitespace display name shows just "build".
            if (!string.IsNullOrWhiteSpace(request.RequestingUserDisplayName))
            {
                RequestingUser = request.RequestingUserDisplayName + " (" + request.RequestingUserName + ")";
            }
            else
            {
                RequestingUser = request.RequestingUserName;
            }
            Description = request.Description;

            string dummy;
            // A known connection for the URI supplies its name; without one the URI text is shown.
            // The out value is not used.
            SystemConnection con = ConnectionManager.ConnectionForUri(ConnectionUri, out dummy);
            if (con != null)
            {
                ServerName = con.Name;
            }
            else
            {
                ServerName = request.ConnectionUri.ToString();
            }

            Enabled = true;
            // The can-execute check reads UserName and Password, so the command is only usable
            // while both are filled.
            RequestCommand = new DevExpress.Mvvm.DelegateCommand(RequestImpersonalisationAsync, CanRequestImpersonalisation);
        }

        private ISMEHelperService HelperService => GetService<ISMEHelperService>();

        /// <summary>
        /// DMS-Server Uri
        /// </summary>
        public Uri ConnectionUri
        {
            // Backed by a plain field like the other display properties through Exception, so
            // unlike Enabled, UserName and Password these raise no change notification.
            get => m_ConnectionUri;
            set => m_ConnectionUri = value;
        }
        private Uri m_ConnectionUri;

        /// <summary>
        /// Name der Anwendung
        /// </summary>
        public string ApplicationName
        {
            get => m_ApplicationName;
            set => m_ApplicationName = value;
        }
        private string m_ApplicationName;

        /// <summary>
        /// Name des DMS-Servers
        /// </summary>
        public string ServerName
        {
            get => m_ServerName;
            set => m_ServerName = value;
        }
        private string m_ServerName;

        /// <summary>
        /// Name des Benutzers für den Impersonalisierung angefragt wird
        /// </summary>
        public string RequestingUser
        {
            get => m_RequestingUser;
            set => m_RequestingUser = value;
        }
        private string m_RequestingUser;
        /// <summary>
        /// Optionale Beschreibung der Anwendung
        /// </summary>
        public string Description
        {
            get => m_Description;
            set => m_Description = value;
        }
        private string m_Description;

        /// <summary>
        /// Tokeninformationen
        /// </summary>
        public string Token
        {
            // Set only after a successful login and token creation; it stays null when a dialog is
            // cancelled or an error occurs.
            get => m_Token;
            set => m_Token = value;
        }
        private string m_Token;

        /// <summary>
        /// Exception falls eine aufgetreten ist
        /// </summary>
        public Exception Exception
        {
            // Set only by the outer catch of RequestImpersonalisationAsync; login errors shown in
            // a message box do not set it.
            get => m_Exception;
            set => m_Exception = value;
        }
        private  Exception m_Exception;

        /// <summary>
        /// Sichtbarkeit falls keine Beschreibung dann Visibility.Collapsed 
        /// ansonsten Visibility.Visible
        /// </summary>
        public Visibility DescriptionVisibility
        {
            get
            {
                // A whitespace-only description counts as absent.
                if (string.IsNullOrWhiteSpace(Description))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Regelt ob die Eingaben für Benutzername und Kennwort akzeptiert werden
        /// </summary>
        public bool Enabled
        {
            // False only while RequestImpersonalisationAsync runs; its finally block sets it back
            // on every exit, including early returns.
            get => GetProperty(() => Enabled);
            set => SetProperty(() => Enabled, value);
        }

        /// <summary>
        /// Benutzername
        /// </summary>
        public string UserName
        {
            get => GetProperty(() => UserName);
            set => SetProperty(() => UserName, value);
        }

        /// <summary>
        /// Kennwort
        /// </summary>
        public string Password
        {
            get => GetProperty(() => Password);
            set => SetProperty(() => Password, value);
        }

        /// <summary>
        /// Command zur Aushandlung des Tokens
        /// </summary>
        public DevExpress.Mvvm.DelegateCommand RequestCommand
        {
            get => GetProperty(() => RequestCommand);
            set => SetProperty(() => RequestCommand, value);
        }

        /// <summary>
        /// Verarbeitung der Anfrage und Aushandlung des Tokens
        /// </summary>
        private async void RequestImpersonalisationAsync()
        {
            try
            {
                Enabled = false;

                // A new connection is created for this request and disposed when the block ends,
                // also after the early returns inside it.
                using (DMSConnection con = DMSConnectionFactory.GetConnection(ConnectionUri.ToString(), ServerName, Helper.AppId, Helper.RedirectorDict, null, Helper.GetLanguageSettings()))
                {
                    // Holds the two-factor code for the next login pass; the first pass passes
                    // null. Once set it stays set for later passes, including a retry after a
                    // password change.
                    string code = null;
                    var handler = new HandleWindow(m_hWndOwner);

                    // Each pass tries one login. Success breaks out, a handled condition (password
                    // change, two-factor code) loops again, and a cancelled dialog or any other
                    // login error returns.
                    while (true)
                    {
                        try
                        {
                            //  Anmelden
                            con.Login(Singleton<DummyProgressStatus, DummyProgressStatus>.Instance, UserName, Password, code);
                            // Reached only when Login did not throw.
                            break;
                        }
                        catch (DMSLoginException ex)
                        {
                            //  Kennwort abgelaufen oder muss geändert werden
                            if (ex.Type == LoginResultType.PasswordExpired || ex.Type == LoginResultType.ChangePasswordError)
                            {
                                // Repeats the notice and the password dialog until the change
                                // succeeds or the user cancels. After the change, the outer loop
                                // logs in again with the new password.
                                while (true)
                                {
                                    //  Hinweis anzeigen
                                    using (new Message.MessageBoxCenterHelper(handler))
                                    {
                                        Message.Info(new ExtParentWindow(HelperService), tr._("Ihr Kennwort ist abgelaufen oder muss geändert werden."));
                                    }

                                    //  Dialog zum Ändern des Kennwort anzeigen
                                    var modChgPassword = new ChangePasswordModel(con.Name, UserName, Password, false, false, true);
                                    var dlgChgPassword = new ChangePasswordDialog
                                    {
                                        DataContext = modChgPassword
                                    };

                                    using (new Message.MessageBoxCenterHelper(handler))
                                    {
                                        // Cancelling the password dialog ends the whole request
                                        // without setting Token or Exception.
                                        if (dlgChgPassword.ShowDialog() != true)
                                        {
                                            return;
                                        }
                                    }

                                    try
                                    {
                                        con.ChangePassword(UserName, modChgPassword.OldPassword, modChgPassword.NewPassword, null);
                                        Password = modChgPassword.NewPassword;
                                        break;
                                    }
                                    catch (Exception exChgPass)
                                    {
                                        using (new Message.MessageBoxCenterHelper(handler))
                                        {
                                            // After a failed change the error is shown and the
                                            // inner loop shows the notice and the dialog again.
                                            Message.ErrorBox(new ExtParentWindow(HelperService), exChgPass.Unwrap().Message);
                                        }
                                    }
                                }
                            }
                            else if (ex.Type == LoginResultType.SecondFactorRequired)
                            {
                                //  Dialog zur Abfrage des Authentifizierungscodes anzeigen
                                var modAskVerifyCode = new AskTwoFactorModel { TrustDevice = false, CanTrustDevice = false, Code = string.Empty };
                                var dlgAskVerifyCode = new AskTwoFactor
                                {
                                    DataContext = modAskVerifyCode
                                };

                                (HelperService as IParentWindow).HostDialog(dlgAskVerifyCode);
                                // Only an explicit false result ends the request; otherwise the
                                // entered code is passed on the next login pass.
                                if (modAskVerifyCode.Result == false)
                                {
                                    return;
                                }

                                code = modAskVerifyCode.Code;
                                continue;
                            }
                            else if (ex.Type == LoginResultType.InitialSecondFactorRequired && ex.SecondFactorInfo != null)
                            {
                                //  Dialog zur Eingabe des initialen Authentifizierungscodes anzeigen
                                var modInitVerifyCode = new InitTwoFactorModel
                                {
                                    Code = string.Empty,
                                    Server = con.Name,
                                    Key = ex.SecondFactorInfo.Key,
                                    Url = ex.SecondFactorInfo.Url,
                                    UserName = ex.SecondFactorInfo.UserName,
                                    UserDisplayName = ex.SecondFactorInfo.UserDisplayName
                                };

                                var dlgInitVerifyCode = new InitTwoFactor
                                {
                                    DataContext = modInitVerifyCode
                                };

                                (HelperService as IParentWindow).HostDialog(dlgInitVerifyCode);
                                // As with the repeat prompt, only an explicit false cancels. An
                                // InitialSecondFactorRequired error without SecondFactorInfo never
                                // reaches this branch and is reported by the final else instead.
                                if (modInitVerifyCode.Result == false)
                                {
                                    return;
                                }

                                code = modInitVerifyCode.Code;
                                continue;
                            }
                            else
                            {
                                // Any other login result is shown to the user; returning leaves
                                // the window open and, through the finally block, the inputs
                                // enabled for another try.
                                using (new Message.MessageBoxCenterHelper(handler))
                                {
                                    Message.ErrorBox(new ExtParentWindow(HelperService), ex.Message);
                                }
                                return;
                            }
                        }
                    }

                    //  Event registrieren falls Server nach separater Freigabe fragt
                    con.TwoFactorAuthRequired += TwoFactorAuthRequired;

                    //  und Token für die Impersonalisierung am Server erzeugen
                    Token = await Task.Run(() =>
                    {
                        // Runs on a worker thread through Task.Run; a TwoFactorAuthRequired event
                        // raised during this call is handled by the subscription made just before,
                        // which marshals itself to the UI thread.
                        return con.CreateImpersonalisationToken(m_strSessionId, ApplicationName, m_strRequestingUserName, m_strRequestingUserDisplayName, m_LifeTime);
                    });

                    
                    // The window closes only here or in the catch below, never after a
                    // cancellation or a reported login error.
                    HelperService?.CurrentWindow?.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors from creating the connection, from the dialogs or from token creation end
                // up here; they are logged, kept in Exception, and the window is closed.
                Logging.WriteException(ex);
                Exception = ex;
                HelperService?.CurrentWindow?.Close();
            }
            finally
            {
                Enabled = true;
            }
        }

        /// <summary>
        /// Anzeigen des Dialogs zur Abfrage des Authentifizierungscodes
        /// </summary>
        public void TwoFactorAuthRequired(object sender, TwoFactorEventArgs args)
        {
            // The event can arrive on the worker thread running the token call; Dispatcher.Invoke
            // re-runs the handler synchronously on the UI thread, so the raising thread waits
            // until args are filled in.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => TwoFactorAuthRequired(sender, args));
                return;
            }

            //  Dialog zur Abfrage des Authentifizierungscodes anzeigen
            var modAskVerifyCode = new AskTwoFactorModel { TrustDevice = false, CanTrustDevice = false, Code = string.Empty };
            var dlgAskVerifyCode = new AskTwoFactor
            {
                DataContext = modAskVerifyCode
            };

            (HelperService as IParentWindow).HostDialog(dlgAskVerifyCode);
            // Only an explicit false result sets Cancel; any other result passes the entered code
            // back through args.
            if (modAskVerifyCode.Result == false)
            {
                args.Cancel = true;
                return;
            }

            args.Cancel = false;
            args.Code = modAskVerifyCode.Code;
        }

        /// <summary>
        /// Prüfen ob Aushandlung des Token möglich ist
        /// also hier prüfen ob Benutzername und Kennwort eingegeben wurden
        /// </summary>
        /// <returns>true wenn die Aushandlung möglich ist ansonsten false</returns>
        private bool CanRequestImpersonalisation() =>
            !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrEmpty(Password);

        /// <summary>
        /// Fenster-Handle des Besitzers für zentrierte Meldungen
        /// </summary>
        private sealed class HandleWindow : IWin32Window
        {
            private readonly nint m_handle;

            public HandleWindow(nint handle)
            {
                m_handle = handle;
            }

            /// <summary>
            /// Exposes the stored handle as an IWin32Window so it can be passed where a WinForms
            /// owner window is expected.
            /// </summary>
            public nint Handle => m_handle;
        }
    }
}
