/*
 * Supplies the login handlers that a LoginHelper calls back into while it connects to a
 * document-management connection, and offers static entry points that pick a handler, run a login
 * or password change, and report the failure text. A handler is chosen from the connection type:
 * PACConnection, ServerConnection, or a no-op handler for simple mode. The handlers that share the
 * MyLoginHandler base show WPF dialogs on the parent window and marshal onto its thread when
 * called from elsewhere. The server handler keeps the last password-dialog model between
 * GetCredentials and the later LoginSucceeded or LoginFailed call, so it can store or delete the
 * saved credential once the outcome is known.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using System;
using System.Linq;
using System.Windows;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using TorroNix.Models;
using TorroNix.Views;

namespace TorroNix
{
    /// <summary>
    /// Holds only nested handler types and static helpers. Every handler instance is created per
    /// call by the factories below, so no login state survives from one static call to the next.
    /// </summary>
    internal class LoginHandling
    {
        public LoginHandling()
        {
        }

        /// <summary>
        /// Shared base for the dialog-driven handlers. It implements the ILoginHandler members that
        /// behave the same for every connection type and leaves the credential and password-change
        /// prompts abstract. It also holds the flag and text that PerformLogin uses to hand a
        /// failure message back to its caller.
        /// </summary>
        private abstract class MyLoginHandler : ILoginHandler
        {
            /// <summary>
            /// Converts the policy's MinLifetime, which the policy text treats as seconds, into
            /// whole days.
            /// </summary>
            private static ulong SecondsPerDay = 86400;

            protected MelnoTec.DMS.Connection.DMSConnection myConnection { get; set; }
            protected IParentWindow myParentWindow { get; set; }
            /// <summary>
            /// Set from outside through supressLoginFailed before the login runs, and read back
            /// through hasLoginFailed inside LoginFailed.
            /// </summary>
            private bool mySupressLoginFailed;
            /// <summary>
            /// Null until LoginFailed stores a message. PerformLogin reads it after the login to
            /// fill its out parameter.
            /// </summary>
            private string myLoginFailedString = null;

            public abstract bool ChangePassword(bool isFirstTry, string userName, ref string oldPassword, out string newPassword);

            /// <summary>
            /// Drops any stored credential before the success message, so the next login does not
            /// reuse the old password.
            /// </summary>
            public virtual void ChangePasswordSucceeded()
            {
                DropCredentials();
                Message.Info(myParentWindow, tr._("Kennwort erfolgreich geändert."));
            }

            public abstract bool GetCredentials(GetCredentialsParams dlgparams, ref string userName, out string password, out bool save);

            public MyLoginHandler(IParentWindow win, MelnoTec.DMS.Connection.DMSConnection c)
            {
                myParentWindow = win;
                myConnection = c;
            }

            public string ProductVersion
            {
                get
                {
                    return UtilityFunctions.ApplicationVersion;
                }
            }

            /// <summary>
            /// Returns the flag stored by supressLoginFailed, not a record of any failed attempt.
            /// LoginFailed uses it to decide between showing a message box and keeping the message
            /// for the caller.
            /// </summary>
            public bool hasLoginFailed()
            {
                return mySupressLoginFailed;
            }

            public void supressLoginFailed(bool bSuppress)
            {
                mySupressLoginFailed = bSuppress;
            }
            /// <summary>
            /// Public getter and private setter share this name as overloads. The setter is the
            /// only place the stored failure text changes.
            /// </summary>
            public string LoginFailedString()
            {
                return myLoginFailedString;
            }

            private void LoginFailedString(string loginfail)
            {
                myLoginFailedString = loginfail;
            }

            /// <summary>
            /// Outcome by case: auto-connect always drops stored credentials first. With
            /// supressLoginFailed set, the message is only stored. Otherwise, if the stored flag is
            /// clear and the message is non-empty, an error box is shown and the stored text stays
            /// null. If the flag is set or the message is empty, the message is stored without a
            /// box.
            /// </summary>
            public virtual void LoginFailed(bool byAutoConnect, 
                                bool supressLoginFailed, 
                                string loginFailedMessage)
            {
                // A failed automatic connect means the saved credentials were rejected, so they
                // are discarded. In ServerLoginHandler this deletes the stored credential.
                if (byAutoConnect)
                {
                    DropCredentials();
                }

                if (supressLoginFailed)
                {
                    LoginFailedString(loginFailedMessage);
                }
                else
                {
                    LoginFailedString(null);
                    // Example: PerformLogin called with supressLoginFailed true sets the flag. A
                    // later call here with the parameter false still skips the box and keeps the
                    // message, so PerformLogin can return it.
                    if (!hasLoginFailed() && !string.IsNullOrEmpty(loginFailedMessage))
                    {
                        Message.ErrorBox(myParentWindow, loginFailedMessage);
                    }
                    else
                    {
                        LoginFailedString(loginFailedMessage);
                    }
                }
            }

            public virtual void LoginSucceeded()
            {

            }

            /// <summary>
            /// Runs the job under the application window taken from WindowManager, not
            /// myParentWindow. With no window it runs inline without visible progress. Otherwise it
            /// runs in a progress window that can be cancelled only when hasIndicator is true.
            /// </summary>
            public T PerformBackgroundAction<T>(string title, bool hasIndicator, Func<IProgressStatus, T> job)
            {
                IParentWindow pw = WindowManager.Instance.GetAppWindow();

                // A call from a non-UI thread re-enters this method on the window's thread, so the
                // progress window is always created there.
                if (pw != null && pw.InvokeRequired)
                    return pw.Invoke(() => PerformBackgroundAction(title, hasIndicator, job));

                // No application window exists, for example before the main window is shown, so
                // the job gets the dummy progress sink and runs on the calling thread.
                if (pw == null)
                    return job(DummyProgressStatus.Instance);

                if (hasIndicator)
                {
                    return ProgressWrapper.RunJob(pw, title, parent => job(parent.Progress),
                        ProgressWindow.Options.HideDetailButton | ProgressWindow.Options.AllowCancel);
                }
                else
                {
                    return ProgressWrapper.RunJob(pw, title, parent => job(parent.Progress),
                        ProgressWindow.Options.HideDetailButton);
                }
            }

            public bool Question(string question)
            {
                return Message.Question(myParentWindow, question) == MessageBoxResult.Yes;
            }

            /// <summary>
            /// Maps the three-way box to two outputs: Yes gives true, No gives false, and any other
            /// result, such as Cancel or closing the box, gives false with cancel set.
            /// </summary>
            public bool QuestionCancel(string question, out bool cancel)
            {
                cancel = false;
                var res = Message.QuestionCancel(myParentWindow, MessageBoxImage.Question, question);
                if (res == MessageBoxResult.No)
                    return false;

                if (res == MessageBoxResult.Yes)
                    return true;

                cancel = true;
                return false;
            }

            public void ShowError(string message)
            {
                Message.ErrorBox(myParentWindow, message);
            }

            /// <summary>
            /// Shows the policy requirements in a task dialog with an HTML label. The description
            /// comes from GetPasswordPolicyText, so a null policy shows only the raw message.
            /// </summary>
            public void ShowChangePasswordError(string message, UserManagementPasswordPolicy policy)
            {
                // Dialog controls must be created on the window's thread. The call re-enters
                // through Invoke and returns without building the dialog twice.
                if (myParentWindow.InvokeRequired)
                {
                    myParentWindow.Invoke(new Action(() => ShowChangePasswordError(message, policy)));
                    return;
                }

                var model = new SimpleTaskDialogModel(tr._("Windows-Kennwort-Richtlinien"))
                {
                    CheckBoxVisible = false,
                    ButtonText = tr._("Ok")
                };
                model.AddControl(new SimpleTaskHTMLLabel()
                {
                    Text = tr._("Bitte beachten Sie folgende Angaben für die Mindestanforderungen des Kennworts in Windows:"),
                    Description = GetPasswordPolicyText(policy, message)
                });
                var dbg = new SimpleTaskDialog()
                {
                    DataContext = model
                };

                myParentWindow.HostDialog(dbg);
            }

            /// <summary>
            /// Builds HTML for the label: the message in a div, then one list item per active rule.
            /// If no rule applies, the plain message is returned and the built markup is discarded.
            /// </summary>
            private string GetPasswordPolicyText(UserManagementPasswordPolicy policy, string message)
            {
                // With no policy there are no rules to list. The message, which may be null, goes
                // out unchanged.
                if (policy == null)
                {
                    return message;
                }

                var addedRule = false;
                var result = string.Empty;

                if (!string.IsNullOrEmpty(message))
                {
                    result += "<div>" + message + "</div>";
                }

                result += "<div class=\"doth\"></div>";
                result += "<ul>";

                // Zero or negative limits count as unset and add no list item. The same holds for
                // MaxLength and MinLifetime below.
                if (policy.MinLength > 0)
                {
                    result += "<li>" + tr._("Das Kennwort muss eine gewisse Mindestlänge haben.") + "<br/>";
                    result += "&nbsp;&nbsp;" + policy.MinLength.ToString() + "<br/>";
                    result += "&nbsp;&nbsp;" + tr._("Kennwort-Mindestlänge") + "</li>";
                    addedRule = true;
                }

                if (policy.MaxLength > 0)
                {
                    result += "<li>" + tr._("Das Kennwort darf eine gewisse Höchstlänge nicht überschreiten.") + "<br/>";
                    result += "&nbsp;&nbsp;" + policy.MaxLength.ToString() + "<br/>";
                    result += "&nbsp;&nbsp;" + tr._("Kennwort-Höchstlänge") + "</li>";
                    addedRule = true;
                }

                if (policy.MinLifetime > 0)
                {
                    // Integer division truncates to whole days. 172800 seconds gives 2, and 100000
                    // seconds gives 1. A positive lifetime under 86400 still adds the rule but
                    // shows 0 days.
                    ulong tmpMinLifetime = policy.MinLifetime / SecondsPerDay;
                    result += "<li>" + tr._("Das Anmeldekennwort muss eine Mindestanzahl von Tagen bis zu dem Zeitpunkt haben, " +
                                "zu dem Sie das Kennwort ändern können.") + "<br/>";
                    result += "&nbsp;&nbsp;" + tmpMinLifetime.ToString() + "<br/>";
                    result += "&nbsp;&nbsp;" + 
                                tr.P_(
                                  "Kennwortmindestalter", 
                                  "Kennwortmindestalter", 
                                  (long)tmpMinLifetime) + "</li>";
                    addedRule = true;
                }

                // Requires more than one character type. A value of 1 adds nothing because any
                // non-empty password meets it. The four category names follow in a separate list
                // item.
                if (policy.MinCharTypes > 1)
                {
                    result += "<li>" + tr._("Alle Kennwörter müssen eine gewisse Anzahl unterschiedlicher Zeichentypen enthalten.") + "<br/>";
                    result += "&nbsp;&nbsp;" + policy.MinCharTypes.ToString() + "<br/>";
                    result += "</li>";
                    result += "<li>";
                    result += "&nbsp;&nbsp;" + tr._("- Großbuchstaben") + "<br/>";
                    result += "&nbsp;&nbsp;" + tr._("- Kleinbuchstaben") + "<br/>";
                    result += "&nbsp;&nbsp;" + tr._("- Zahlen (0 bis 9)") + "<br/>";
                    result += "&nbsp;&nbsp;" + tr._("- Symbole") + "<br/>";
                    result += "</li>";
                    addedRule = true;
                }

                result += "</ul>";

                // Example: a policy whose limits are all zero and whose MinCharTypes is 1 sets no
                // rule, so the caller sees just the message.
                if (!addedRule)
                {
                    return message;
                }

                return result;
            }

            public void ShowInfo(string message)
            {
                Message.Info(myParentWindow, message);
            }

            public virtual void DropCredentials()
            {
            }

            /// <summary>
            /// Asks for a one-time code. It returns false with no window or when the dialog is not
            /// confirmed. The trust-device checkbox is offered only when the CanTrust flag is set.
            /// </summary>
            public virtual bool GetSecondFactor(GetSecondFactorParams flags, out string otp, out bool save)
            {
                string tmpOTP;
                bool tmpSave;

                otp = null;
                save = false;

                if (myParentWindow == null)
                {
                    return false;
                }
                else if (myParentWindow.InvokeRequired)
                {
                    // Out parameters cannot be used inside a lambda, so the call on the UI thread
                    // writes into locals that are copied out after Invoke returns.
                    tmpOTP = null;
                    tmpSave = false;

                    var rt = myParentWindow.Invoke(new Func<bool>(() => GetSecondFactor(flags, out tmpOTP, out tmpSave)));

                    otp = tmpOTP;
                    save = tmpSave;

                    return rt;
                }
                else
                {
                    AskTwoFactorModel Model = new AskTwoFactorModel();
                    Model.TrustDevice = false;
                    // Starts unchecked, so trusting the device always needs an explicit choice in
                    // the dialog.
                    Model.CanTrustDevice = (flags & GetSecondFactorParams.CanTrust) != 0;
                    Model.Code = string.Empty;

                    AskTwoFactor Dialog = new AskTwoFactor();
                    Dialog.DataContext = Model; 

                    myParentWindow.HostDialog(Dialog);

                    // Result is set by the dialog. Until it is confirmed, otp stays null and save
                    // stays false, as set above.
                    if (!Model.Result)
                        return false;

                    otp = Model.Code;
                    save = Model.TrustDevice;
                    return true;
                }
            }

            /// <summary>
            /// Shows the second-factor setup dialog with the key, URL and user names from info,
            /// plus the connection name as the server. It returns the code entered to confirm
            /// setup, or false when cancelled or when there is no window.
            /// </summary>
            public virtual bool InitSecondFactor(GetSecondFactorParams flags, SecondFactorInfo info, out string code)
            {
                string tmpCode;

                code = null;

                if (myParentWindow == null)
                {
                    return false;
                }
                else if (myParentWindow.InvokeRequired)
                {
                    tmpCode = null;

                    // The same out-parameter relay as in GetSecondFactor: the UI-thread call
                    // writes tmpCode, which is then copied to code.
                    var rt = myParentWindow.Invoke(new Func<bool>(() => InitSecondFactor(flags, info, out tmpCode)));

                    code = tmpCode;

                    return rt;
                }
                else
                {
                    InitTwoFactorModel Model = new InitTwoFactorModel();
                    Model.Code = string.Empty;
                    Model.Server = myConnection.Name;
                    Model.Key = info.Key;
                    Model.Url = info.Url;
                    Model.UserName = info.UserName;
                    Model.UserDisplayName = info.UserDisplayName; 

                    InitTwoFactor Dialog = new InitTwoFactor();
                    Dialog.DataContext = Model; 

                    myParentWindow.HostDialog(Dialog);

                    if (!Model.Result)
                        return false;

                    code = Model.Code;
                    return true;
                }
            }
        }

        /// <summary>
        /// Handler for a login with a fixed user name and password given by the caller. The
        /// credentials are supplied without a prompt, and password changes are passed to an inner
        /// ServerLoginHandler for the same window and connection.
        /// </summary>
        private sealed class SimpleLoginHandler : MyLoginHandler
        {
            private string _username;
            private string _password;
            private bool _firstTry;
            private string _identifier;
            private ILoginHandler _loginHandler;

            public SimpleLoginHandler(IParentWindow win, MelnoTec.DMS.Connection.DMSConnection c, string username, string password) : 
                base(win, c)
            {
                _username = username;
                _password = password;
                _firstTry = false;

                // The inner handler provides the server password-change dialog. Only
                // ChangePassword is forwarded to it.
                _loginHandler = new ServerLoginHandler(win, c);

                if (c is CloudConnection)
                    _identifier = string.Format("ServerPassword_OIDC_CLOUD_{0}", (c as CloudConnection).ClientId.GetHashCode() );
                else
                    _identifier = string.Format("ServerPassword_{0}", (c.Name + c.Uri).GetHashCode() );
            }

            public override bool ChangePassword(bool isFirstTry, string userName, 
                                        ref string oldPassword, out string newPassword)
            {
                return _loginHandler.ChangePassword(isFirstTry, userName, ref oldPassword, out newPassword);
            }

            public override bool GetCredentials(GetCredentialsParams dlgparams, 
                                        ref string userName, out string password, out bool save)
            {
                save = false;
                // Set by LoginFailed. After a rejected attempt the fixed pair is not offered again
                // until LoginSucceeded clears the flag. userName is left as passed in, and the
                // password is empty.
                if (_firstTry)
                {
                    password = string.Empty;
                    return false;
                }

                userName = _username;
                password = _password;
                return true;                
            }

            public override void LoginSucceeded()
            {
                base.LoginSucceeded();
                _firstTry = false;
            }

            public override void LoginFailed(bool byAutoConnect, 
                                             bool supressLoginFailed,
                                             string loginFailedMessage)
            {
                // Marked before the base handling, so the flag is already set even if the base
                // shows an error box.
                _firstTry = true;
                base.LoginFailed(byAutoConnect, supressLoginFailed, loginFailedMessage);
            }
        }

        /// <summary>
        /// Always returns a SimpleLoginHandler, whatever the connection type.
        /// </summary>
        public static ILoginHandler GetSimpleLoginHandler(IParentWindow pwin, MelnoTec.DMS.Connection.DMSConnection conn,
                                                         string username, string password)
        {
            return new SimpleLoginHandler(pwin, conn, username, password);
        }

        /// <summary>
        /// simpleMode wins over the connection type. Connections that are neither PACConnection nor
        /// ServerConnection get null, which callers pass on unchanged.
        /// </summary>
        public static ILoginHandler GetLoginHandler(IParentWindow pwin, MelnoTec.DMS.Connection.DMSConnection conn,
                                             bool simpleMode = false)
        {
            if (simpleMode)
                return new SimpleLoginHandler2();

            // PACConnection is tested first, so a connection matching both types goes to the PAC
            // handler.
            if (conn is PACConnection)
                return new UtimacoLoginHandler(pwin, conn);
            else if (conn is ServerConnection)
                return new ServerLoginHandler(pwin, conn);

            return null;
        }

        /// <summary>
        /// Returns the LoginHelper result and the failure text. The text is stored only by
        /// MyLoginHandler subclasses, so simple mode and unmatched connections always report null.
        /// </summary>
        public static bool? PerformLogin(IParentWindow pwin, MelnoTec.DMS.Connection.DMSConnection conn,
                                        bool simpleMode, ref bool byAutoConnect, 
                                        bool supressLoginFailed, out string loginFailedMessage)
        {
            var loginhandler = GetLoginHandler(pwin, conn, simpleMode);
            // The suppress flag must be set before PerformLogin starts, because LoginFailed reads
            // it during the login.
            if (loginhandler is MyLoginHandler)
            {
                ((MyLoginHandler)loginhandler).supressLoginFailed(supressLoginFailed);
            }

            var helper = new LoginHelper(conn, loginhandler);
            var result = helper.PerformLogin(ref byAutoConnect, 
                                            saveCredentials: true); 
            if (loginhandler is MyLoginHandler)
            {
                loginFailedMessage = ((MyLoginHandler)loginhandler).LoginFailedString();
                return result;
            }
            else
            {
                loginFailedMessage = null;
                return result;
            }            
        }

        /// <summary>
        /// Builds a throwaway handler with no window just to reach its DropCredentials. Only
        /// ServerLoginHandler deletes anything there, and with no handler the null-conditional call
        /// does nothing.
        /// </summary>
        public static void DropCredentials(MelnoTec.DMS.Connection.DMSConnection conn)
        {
            ((GetLoginHandler(null, conn) as MyLoginHandler))?.DropCredentials();
        }

        /// <summary>
        /// Uses the normal handler, never simple mode, so the password dialogs for the connection
        /// type are shown.
        /// </summary>
        public static bool? ChangePassword(IParentWindow pwin, MelnoTec.DMS.Connection.DMSConnection conn)
        {
            var loginHandler = GetLoginHandler(pwin, conn);
            LoginHelper helper = new LoginHelper(conn, loginHandler);
            return helper.ChangePassword();
        }

        /// <summary>
        /// Non-interactive handler used in simple mode. It supplies no credentials, declines every
        /// question, reports cancel from QuestionCancel, shows nothing, and runs background jobs
        /// inline. Any login that needs user input therefore ends without it.
        /// </summary>
        private sealed class SimpleLoginHandler2 : ILoginHandler
        {
            public bool ChangePassword(bool isFirstTry, string userName, ref string oldPassword, out string newPassword)
            {
                newPassword = null;
                return false;
            }

            public void ChangePasswordSucceeded()
            {
            }

            public bool GetCredentials(GetCredentialsParams flags, ref string userName, out string password, out bool save)
            {
                password = null;
                save = false;
                return false;
            }

            public bool GetSecondFactor(GetSecondFactorParams flags, out string otp, out bool save)
            {
                otp = null;
                save = false;
                return false;
            }

            public bool InitSecondFactor(GetSecondFactorParams flags, SecondFactorInfo info, out string code)
            {
                code = null;
                return false;
            }

            public void LoginFailed(bool byAutoConnect, bool supressLoginFailed, string loginFailedMessage)
            {
                 
            }

            public void LoginSucceeded()
            {
                 
            }

            public T PerformBackgroundAction<T>(string title, bool hasIndicator, Func<IProgressStatus, T> job)
            {
                return job(DummyProgressStatus.Instance);
            }

            public bool Question(string question)
            {
                return false;
            }

            /// <summary>
            /// Reports cancel rather than No, so a yes/no/cancel decision is abandoned instead of
            /// answered.
            /// </summary>
            public bool QuestionCancel(string question, out bool cancel)
            {
                cancel = true;
                return false;
            }

            public void ShowChangePasswordError(string message, UserManagementPasswordPolicy policy = null)
            {
            }

            public void ShowError(string message)
            {
            }

            public void ShowInfo(string message)
            {
            }

            public string ProductVersion
            {
                get { return UtilityFunctions.ApplicationVersion; }
            }
        }

        /// <summary>
        /// Handler that GetLoginHandler creates for PACConnection connections. It asks for a
        /// password without a user name and may delete a saved connection entry after a failed
        /// automatic connect.
        /// </summary>
        private sealed class UtimacoLoginHandler : MyLoginHandler
        {
            public UtimacoLoginHandler(IParentWindow win, MelnoTec.DMS.Connection.DMSConnection c) : 
                base(win, c)
            {

            }

            public override bool ChangePassword(bool isFirstTry, string userName, ref string oldPassword, out string newPassword)
            {
                // Relays to the window's thread. The ref and out values go through locals because
                // a lambda cannot capture ref or out parameters.
                if (myParentWindow != null && myParentWindow.InvokeRequired)
                {
                    string tmpOldPassword = oldPassword;
                    string tmpNewPassword = null;
                    var res = myParentWindow.Invoke(() => ChangePassword(isFirstTry, userName, ref tmpOldPassword, out tmpNewPassword));
                    oldPassword = tmpOldPassword;
                    newPassword = tmpNewPassword;
                    return res;
                }
                newPassword = null;

                // This is the only place the handler is constructed, and it happens only for
                // PACConnection, so within this code the flag passed to the model is true.
                var isUtimaco = myConnection is PACConnection;
                var model = new ChangePasswordModel(myConnection.Name, null, oldPassword, 
                                                    isUtimaco, true, true);
                var dlg = new ChangePasswordDialog()
                {
                    DataContext = model
                };
                // HostDialog returns a nullable result. Anything but true, including null, counts
                // as cancelled, and newPassword stays null.
                if (myParentWindow.HostDialog(dlg) != true)
                    return false;

                oldPassword = model.OldPassword;
                newPassword = model.NewPassword;
                return true;
            }

            /// <summary>
            /// Prompts only for a password. userName is cleared to null and save is always false,
            /// because the save checkbox is hidden.
            /// </summary>
            public override bool GetCredentials(GetCredentialsParams dlgparams, ref string userName, out string password, out bool save)
            {
                if (myParentWindow != null && myParentWindow.InvokeRequired)
                {
                    string tmpuserName = userName;
                    string tmppassword = null;
                    bool tmpSave = false;
                    var res = myParentWindow.Invoke(() => GetCredentials(dlgparams, ref tmpuserName, out tmppassword, out tmpSave));
                    userName = tmpuserName;
                    password = tmppassword;
                    save = tmpSave;
                    return res;
                }
                save = false;
                userName = null;
                password = null;

                var model = new AskPasswordModel
                {
                    Caption = tr._("DMS-Manager Anmeldung"),
                    Message = tr._("Kennwort erforderlich"), 
                    ShowPasswordUnprotect = true,
                    ShowSavePassword = false
                };

                var dlg = new AskPassword
                {
                    DataContext = model
                };
                myParentWindow.HostDialog(dlg);
                if (model.Result)
                {
                    password = model.Password;
                    return true;
                }
                return false;
            }

            private bool IsMyConnection(SystemConnection c)
            { 
               return c.ContentConnection == myConnection; 
            }

            public override void LoginFailed(bool byAutoConnect, bool supressLoginFailed, string loginFailedMessage)
            {
                // The lookup runs on every failure, but its result is used only for auto-connect.
                var saved = ConnectionManager.GetPACS().FirstOrDefault(IsMyConnection);

                // With a saved entry and an auto-connect, the user is asked instead of going
                // through the base handling. No error box appears, and the stored failure text is
                // not updated.
                if (saved != null && byAutoConnect)
                {
                    if (Message.Question(myParentWindow,
                            tr._("Die Anmeldung mit aktuell gespeicherten " +
                                "Anmeldedaten ist \r\nfehlgeschlagen:\r\n\r\n<{0}>\r\n\r\n" + 
                                "Möchten Sie die gespeicherten Anmeldedaten löschen?", loginFailedMessage))
                                == MessageBoxResult.Yes)
                    {
                        // Answering Yes removes the saved entry. No or closing the box leaves it
                        // in place.
                        ConnectionManager.RemoveConnection(saved, false);
                    }
                }
                else
                {
                    base.LoginFailed(byAutoConnect, supressLoginFailed, loginFailedMessage);
                }
            }

        }

        /// <summary>
        /// Handler for ServerConnection connections. It reads and writes a stored credential under
        /// an identifier derived from the connection. Whether to save is decided only when
        /// LoginSucceeded or LoginFailed reports the outcome of the credentials it supplied.
        /// </summary>
        private sealed class ServerLoginHandler : MyLoginHandler
        {
            /// <summary>
            /// The model from the last dialog shown. It is non-null only between a prompting
            /// GetCredentials and the outcome callback, and it signals that the credentials came
            /// from the user and not from the store.
            /// </summary>
            private AskPasswordModel askPasswordModel = null;
            /// <summary>
            /// Key for the credential store. It uses the hash of the client id for cloud
            /// connections, or the hash of name plus URI otherwise, so each server gets its own
            /// entry.
            /// </summary>
            private string myIdentifier;

            public ServerLoginHandler(IParentWindow win, MelnoTec.DMS.Connection.DMSConnection c) : 
                base(win, c)
            {
                if (c is CloudConnection)
                    myIdentifier = string.Format("ServerPassword_OIDC_CLOUD_{0}", (c as CloudConnection).ClientId.GetHashCode() );
                else
                    myIdentifier = string.Format("ServerPassword_{0}", (c.Name + c.Uri).GetHashCode() );
            }

            public override bool ChangePassword(bool isFirstTry, string userName, ref string oldPassword, out string newPassword)
            {
                // Same UI-thread relay as the PAC handler, with locals standing in for the ref and
                // out parameters.
                if (myParentWindow != null && myParentWindow.InvokeRequired)
                {
                    string tmpOldPassword = oldPassword;
                    string tmpNewPassword = null;
                    var res = myParentWindow.Invoke(() => ChangePassword(isFirstTry, userName, ref tmpOldPassword, out tmpNewPassword));
                    oldPassword = tmpOldPassword;
                    newPassword = tmpNewPassword;
                    return res;
                }
                newPassword = null;

// Null when the configuration or its permission list is missing. The debug log records which of
// the two was absent.
var pm = myConnection.Configuration?.Permissions?.Contains("UTMA");

if (pm == null)
{
    Logging.WriteDebug( (myConnection.Configuration != null) ? "Hat Config, aber kein UTMA-Wert" : "Hat keine Config");
}

// A missing value counts like false. Only an explicit true from Contains clears the flag passed as
// the model's last argument.
bool hasNoUtimacoPermission = (pm != true); 

                var model = new ChangePasswordModel(myConnection.Name, userName, oldPassword, 
                                                    false, false, hasNoUtimacoPermission);
                var dlg = new ChangePasswordDialog()
                {
                    DataContext = model
                };


                if (myParentWindow.HostDialog(dlg) != true)
                    return false;

                oldPassword = model.OldPassword;
                newPassword = model.NewPassword;
                return true;
            }

            /// <summary>
            /// Checks the flags in order: CreateUser, then SaveCredentials, and otherwise the
            /// stored credential unless ForceAsk is set, falling back to a password prompt. Each
            /// path that shows a dialog keeps its model so the outcome callbacks can act on it.
            /// </summary>
            public override bool GetCredentials(GetCredentialsParams dlgparams, ref string userName, 
                                                out string password, out bool save)
            {
                if (myParentWindow != null && myParentWindow.InvokeRequired)
                {
                    string tmpuserName = userName;
                    string tmppassword = null;
                    bool tmpSave = false;
                    var res = myParentWindow.Invoke(() => GetCredentials(dlgparams, ref tmpuserName, out tmppassword, out tmpSave));
                    userName = tmpuserName;
                    password = tmppassword;
                    save = tmpSave;
                    return res;
                }
                save = false;
                password = null;

                string msg = string.Empty;
                // CloudConnection is tested before ServerConnection, so a connection matching both
                // gets the cloud text. The connection name is appended directly after the prefix.
                if (myConnection is CloudConnection)
                {
                    msg = "OpenID Connect Cloud-Anmeldung";
                }
                else if (myConnection is ServerConnection)
                {
                    msg = "Dokumentenserver";
                }
                msg += myConnection.Name;
                //
                // Der Dokumentenserver erfordert Neuanmeldung
                // 
                // -> Erstanmeldung mit LDAP
                // -> Kennwortänderung
                // -> Neuanmeldung mit Kennwortabfrage
                // -> Anmeldung mit gespeichertem Kennwort
                //
                if ( dlgparams.HasFlag(GetCredentialsParams.CreateUser))
                {
                    if (string.IsNullOrEmpty(userName))
                        userName = Environment.UserName;

                    var CreateUserModel = new CreateUserModel();

                    CreateUserModel.UserName = userName;
                    CreateUserModel.ShowSaveCrendialts = dlgparams.HasFlag(GetCredentialsParams.SaveCredentials);
                    CreateUserModel.SaveCredentials = true;

                    var CreateUserDlg = new CreateUser();
                    CreateUserDlg.DataContext = CreateUserModel;

                    myParentWindow.HostDialog(CreateUserDlg);

                    if (CreateUserModel.Result)
                    {
                        password = CreateUserModel.Password;
                        userName = CreateUserModel.UserName;

                        save = CreateUserModel.ShowSaveCrendialts && CreateUserModel.SaveCredentials;
                        // Kept like the save-credentials prompt, so LoginSucceeded stores the credential.
                        askPasswordModel = new AskPasswordModel { Username = userName, Password = password,
                            ShowSavePassword = CreateUserModel.ShowSaveCrendialts, SavePassword = CreateUserModel.SaveCredentials };

                        return true;
                    } 
                    else
                    {
                        return false;
                    }
                }
                // Here save returns the checkbox state to the caller, and the model is also kept,
                // so LoginSucceeded writes or deletes the stored credential to match.
                if (dlgparams.HasFlag(GetCredentialsParams.SaveCredentials))
                {
                    askPasswordModel = new AskPasswordModel();
                    askPasswordModel.Caption = tr._("DMS-Manager Anmeldung");     
                    askPasswordModel.Message = msg;
                    askPasswordModel.ShowUsername = true;
                    askPasswordModel.ShowSavePassword = true;
                    askPasswordModel.SavePassword = false;

                    if (!string.IsNullOrEmpty(userName))
                    {
                        askPasswordModel.Username = userName;
                    }
                    else
                    {
                        askPasswordModel.Username = Environment.UserName;
                    }

                    var dlg2 = new AskPassword();
                    dlg2.DataContext = askPasswordModel;
                    
                    // With no parent window, the dialog is shown modally on its own, as happens
                    // through the static DropCredentials path.
                    if (myParentWindow != null)
                    {
                        myParentWindow.HostDialog(dlg2);
                    }
                    else
                    {
                        dlg2.ShowDialog();
                    }

                    if (askPasswordModel.Result)
                    {
                        userName = askPasswordModel.Username;
                        password = askPasswordModel.Password;
                        save = askPasswordModel.SavePassword;
                        return true;
                    }
                    return false;
                }
                // 
                // -> Kennwort abfragen
                else
                {
                    // A stored credential is returned without any dialog and without setting
                    // askPasswordModel, so a later failure does not delete it here. Only an
                    // auto-connect failure does, through the base DropCredentials.
                    if (!dlgparams.HasFlag(GetCredentialsParams.ForceAsk))
                    {
                        // If no credential is stored, the code falls through to the prompt below.
                        var credential = CredHandling.ReadCredential(myIdentifier);
                        if (credential != null)
                        {
                            userName = credential.UserName;
                            password = credential.Password;
                            return true;
                        }
                    }

                    askPasswordModel = new AskPasswordModel();
                    askPasswordModel.Caption = tr._("DMS-Manager Anmeldung");     
                    askPasswordModel.Message = msg;
                    askPasswordModel.ShowUsername = true;
                    // Under ForceAsk the save checkbox is hidden. LoginSucceeded then skips the
                    // store entirely, keeping any existing stored credential.
                    askPasswordModel.ShowSavePassword = !dlgparams.HasFlag(GetCredentialsParams.ForceAsk);
                    askPasswordModel.SavePassword = false;

                    if (!string.IsNullOrEmpty(userName))
                    {
                        askPasswordModel.Username = userName;
                    }
                    else
                    {
                        askPasswordModel.Username = Environment.UserName;
                    }

                    var dlg = new AskPassword();
                    dlg.DataContext = askPasswordModel;

                    if (myParentWindow != null)
                    {
                        myParentWindow.HostDialog(dlg);
                    }
                    else
                    {
                        dlg.ShowDialog();
                    }

                    // save is not set on this path. Storing the credential relies entirely on the
                    // kept model when the login succeeds.
                    if (askPasswordModel.Result)
                    {
                        userName = askPasswordModel.Username;
                        password = askPasswordModel.Password;
                        return true;
                    }
                    return false;
                }            
            }

            /// <summary>
            /// Runs only for a prompt that offered saving. A checked box writes the credential
            /// machine-wide, with a null password stored as an empty string. An unchecked box
            /// deletes any older entry. A model with ShowSavePassword false is left in place.
            /// </summary>
            public override void LoginSucceeded()
            {
                if (askPasswordModel != null && askPasswordModel.ShowSavePassword)
                {
                    if (askPasswordModel.SavePassword)
                    {
                        CredHandling.WriteCredential(myIdentifier, askPasswordModel.Username,
                                                    askPasswordModel.Password ?? string.Empty, 
                                                    CredHandling.CredentialPersistence.LocalMachine);
                    }
                    else
                    {
                        // Deleting only when an entry exists avoids asking the store to remove
                        // something absent.
                        if (  CredHandling.HasSavedCredential(myIdentifier) )
                        {
                            CredHandling.DeleteCredential(myIdentifier);
                        }
                    }
                    askPasswordModel = null;
                }
                base.LoginSucceeded();
            }

            public override void LoginFailed(bool byAutoConnect, bool supressLoginFailed, string loginFailedMessage)
            {
                // The base runs first, so an auto-connect failure has already dropped the
                // credential before this check.
                base.LoginFailed(byAutoConnect, supressLoginFailed, loginFailedMessage);

                // bei falschem Anmeldekennwort, evtl. entsprechende
                // Kennwort löschen..
                if (askPasswordModel != null)
                {
                    // Credentials typed by the user were rejected, so any stored entry for this
                    // server is removed, and the kept model is cleared so the next attempt starts
                    // fresh.
                    if (CredHandling.HasSavedCredential(myIdentifier))
                    {
                        CredHandling.DeleteCredential(myIdentifier);
                    }
                    askPasswordModel = null;
                }
            }

            /// <summary>
            /// Extends the empty base by deleting this server's stored entry. It is reached after a
            /// password change, on auto-connect failure, and through the static DropCredentials.
            /// </summary>
            public override void DropCredentials()
            {
                base.DropCredentials();

                if (CredHandling.HasSavedCredential(myIdentifier))
                {
                    CredHandling.DeleteCredential(myIdentifier);
                }
            }
        }
    }
}
