/*
 * View model for a change-password dialog. It validates that the new password was confirmed, shows
 * an error dialog when it was not, and otherwise closes the window with a true DialogResult.
 * Whether confirmation is needed depends on AllowShowPasswordInClear and ShowPasswordInClear.
 * CanChangePassword gates the command on the same rules, unless empty passwords are allowed.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using MelnoTec.Common.WPF.Models;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;

namespace TorroNix.Models
{
    class ChangePasswordModel : ViewModelBase
    {
        /// <summary>
        /// When true, CanChangePassword always returns true, enabling the command even with empty
        /// fields.
        /// </summary>
        private bool m_allowEmptyPassword;
        /// <summary>
        /// Created on the first validation failure from the current window and reused for later
        /// error dialogs.
        /// </summary>
        private IParentWindow m_parentWindow;

        public ChangePasswordModel(string server, string user, string currentPassword, bool allowEmptyPassword = false, bool allowPasswordInClear = false, bool needsOldPassword = true)
        {
            this.m_allowEmptyPassword = allowEmptyPassword;

            this.ServerName = server;
            this.User = user;
            this.OldPassword = currentPassword;
            this.AllowShowPasswordInClear = allowPasswordInClear;
            this.ShowPasswordInClear = false;
            this.NeedsOldPassword = needsOldPassword;
        }

        /// <summary>
        /// Ausgelagerte GUI-Operationen abrufen
        /// </summary>
        public IHelperService HelperService
        {
            get { return this.GetService<IHelperService>(); }
        }

        public string ServerName
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public string User
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public bool NeedsOldPassword
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }
        public string OldPassword
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
        public string NewPassword
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }
        public string NewPasswordRepeated
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        public bool ShowPasswordInClear
        {
            get { return this.GetValue<bool>(); }
            // The second argument is a callback that runs after the value changes. Switching to
            // clear text wipes the repeated field, because a single visible field needs no
            // confirmation.
            set { this.SetValue(value, this.CheckAndClearRepeated); }
        }

        private void CheckAndClearRepeated()
        {
            if (this.ShowPasswordInClear)
            {
                this.NewPasswordRepeated = string.Empty;
            }
        }

        public bool AllowShowPasswordInClear
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        private bool NeedsRepeatedPassword
        {
            // Confirmation is skipped only when showing in clear is both allowed and switched on.
            get { return !this.AllowShowPasswordInClear || !this.ShowPasswordInClear; }
        }
        private bool IsNewPasswordSet
        {
            get { return !string.IsNullOrWhiteSpace(this.NewPassword); }
        }
        private bool IsRepeatedPasswordSet
        {
            get { return !string.IsNullOrWhiteSpace(this.NewPasswordRepeated); }
        }

        #region Commands

        [Command]
        public void ChangePassword()
        {
            // Starts true, so when no repetition is required any input passes.
            bool success = true;

            if (NeedsRepeatedPassword)
            {
                // Password must be set and they must be equals
                if (IsNewPasswordSet)
                {
                    // string.Equals compares ordinally and case-sensitively, so "abc" against "abc
                    // " fails.
                    success = this.NewPassword.Equals(this.NewPasswordRepeated);
                }
                // Or both password must be empty, when password in clear is checked
                else
                {
                    // A blank new password passes only if the repeated field is blank too;
                    // whitespace-only input counts as blank.
                    success = !IsRepeatedPasswordSet;
                }
            }

            if (!success)
            {
                var taskModel = new SimpleTaskDialogModel(tr._("Neues Passwort nicht bestätigt."))
                {
                    CheckBoxVisible = false,
                    ButtonText = tr._("OK")
                };

                taskModel.AddControl(new SimpleTaskIconLabel()
                {
                    Text = tr._("Eingabefehler! Bitte versuchen Sie es erneut."),
                    Description = tr._("Die zwei eingegebenen Passwörter müssen identisch sein.")
                });

                var dlg = new SimpleTaskDialog()
                {
                    DataContext = taskModel,
                };

                if (this.m_parentWindow == null)
                {
                    if (HelperService?.CurrentWindow != null)
                    {
                        this.m_parentWindow = new WpfParentWindow(HelperService.CurrentWindow);
                    }
                }

                // The error dialog appears only when a parent window could be found; otherwise
                // nothing is shown and the dialog stays open.
                this.m_parentWindow?.HostDialog(dlg);
            }
            else
            {
                if (HelperService?.CurrentWindow != null)
                {
                    // Setting DialogResult to true closes a window shown modally and reports
                    // success to whoever opened it.
                    HelperService.CurrentWindow.DialogResult = true;
                }
            }
        }
        public bool CanChangePassword()
        {
            if (this.m_allowEmptyPassword)
            {
                return true;
            }

            // Example: new password "x" and an empty repeat give true when clear text is allowed
            // and on, and false when it is off.
            return IsNewPasswordSet && (IsRepeatedPasswordSet || (!NeedsRepeatedPassword));
        }

        #endregion
    }
}
