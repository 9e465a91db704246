/*
 * View model for an account management page built on a parent AccountManagementItem, which
 * supplies the connection and the owner window. It lists the account's saved logins as devices
 * with a selection, holds the fields for a password change, and turns the connection
 * configuration's permission list into flags that show or enable parts of the view. The
 * constructor calls ReloadData at once, so the parent's Connection must already be usable then.
 * The commands call the server through that connection, mostly behind a progress dialog, and
 * report failures in message boxes on the parent's window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.Config
{
    class AccountManagementModel : ViewModelBase
    {
        /// <summary>
        /// Source of the connection, the owner window for dialogs and progress jobs, and so of
        /// every permission flag below.
        /// </summary>
        AccountManagementItem m_parent;

        public AccountManagementModel(AccountManagementItem parent)
        {
            m_parent = parent;

            ReloadData();
        }

        internal SystemConnection Connection =>
            m_parent.Connection;

        public ObservableCollection<DeviceData> Devices
        {
            get { return GetValue<ObservableCollection<DeviceData>>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<DeviceData> SelectedDeviceCollection
        {
            get { return GetValue<ObservableCollection<DeviceData>>(); }
            set { SetValue(value); }
        }

        public String OldPassword
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        public String NewPassword
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        public String NewPasswordRepeated
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Device management is hidden whenever the connection, its configuration or its permission
        /// list is null, because the null-conditional chain falls back to false.
        /// </summary>
        public Boolean ShowDeviceManagement =>
            this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.DEVICE_MANAGEMENT) ?? false;

        /// <summary>
        /// True only when the configuration is a ConnectionConfiguration that Helper.HasPermission
        /// reports as having the password change permission; any other configuration type gives
        /// false.
        /// </summary>
        public Boolean AllowPasswordChange =>
            this.Connection.Configuration is ConnectionConfiguration a && Helper.HasPermission(a, DMSConnection.USER_AUTH_PW_CHANGE);

        /// <summary>
        /// Inverted check: auto login is shown unless the configuration is a
        /// ConnectionConfiguration carrying AUTO_LOGIN_DISABLED, so any other configuration type
        /// also shows it.
        /// </summary>
        public Boolean ShowAutoLogin =>
            !(this.Connection.Configuration is ConnectionConfiguration a && Helper.HasPermission(a, DMSConnection.AUTO_LOGIN_DISABLED));

        public Boolean ShowTwoFactorActions =>
            this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false;

        /// <summary>
        /// The displayed status depends only on whether the permission list contains
        /// TWO_FACTOR_AUTH, with the same null fallbacks as the flags.
        /// </summary>
        public String TwoFactorStatus
        {
            get
            {
                var a = this.Connection?.Configuration;
                if (a?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false)
                {
                    return tr.C_(tr.CN_GUI, tr.C_Config_AccountManagement_TwoFactorStatus_enabled);
                }
                else
                {
                    return tr.C_(tr.CN_GUI, tr.C_Config_AccountManagement_TwoFactorStatus_disabled);
                }
            }
        }

        /// <summary>
        /// Both conditions test TWO_FACTOR_AUTH, so this is true exactly when that permission is
        /// present.
        /// </summary>
        public Boolean CanInitTwoFactor
        {
            get
            {
                var a = this.Connection?.Configuration;
                if ((a?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false) && 
                    (this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false)) 
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives the same result as CanInitTwoFactor: true only when TWO_FACTOR_AUTH is present.
        /// </summary>
        public Boolean CanReInitTwoFactor
        {
            get
            {
                var a = this.Connection?.Configuration;
                if ((a?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false) && 
                    (this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false)) 
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Needs both the token reset permission and TWO_FACTOR_AUTH; for example, a list holding
        /// only the reset permission gives false.
        /// </summary>
        public Boolean CanResetTwoFactor
        {
            get
            {
                var a = this.Connection?.Configuration;
                if ((a?.Permissions?.Contains(DMSConnection.TWO_FACTOR_TOKEN_RESET) ?? false) &&
                    (this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false)) 
                {
                    return true;
                }
                else 
                {
                    return false;
                }
            }
        }

        public Boolean TwoFactorAuthSupported =>
            this.Connection?.Configuration?.Permissions?.Contains(DMSConnection.TWO_FACTOR_AUTH) ?? false;

        public String UserName =>
            Connection.UserName;

        [Command]
        public void RemoveDevice()
        {
            // Snapshot of the selection, needed because the selection is cleared below before the
            // deleted items are removed from Devices.
            var a = this.SelectedDeviceCollection.ToArray();
            if (a?.Length == 0) return;
            MessageBoxResult b = MessageBoxResult.None;
            // One selected device gets a confirmation naming it; more than one gets a general
            // confirmation.
            if (a.Length == 1) 
                b = Message.Question(m_parent.Window, MessageBoxImage.Exclamation,
                    tr._(tr.Q_delete_account_item_confirm, a.First().DeviceName));
            else 
                b = Message.Question(m_parent.Window, MessageBoxImage.Exclamation,
                    tr._(tr.QP_delete_account_items_confirm));
            // Anything other than Yes, including a closed dialog, cancels without a server call.
            if (b != MessageBoxResult.Yes) return;
            try
            {
                ProgressWrapper.RunJob(m_parent.Window, 
                    tr.P_(tr.CN_GUI, tr.PP_delete_account_items_text, a.Length, new Object[] {}), 
                    progress => 
                    {
                        // The server only needs the ids, so each device is sent as a SavedLogin
                        // carrying just its Id.
                        Connection.DropSavedLogins(a.Select(x => new SavedLogin { Id = x.Id }).ToArray());
                    });
            }
            catch (Exception d)
            {
                // The wrapper is unwrapped one level, and for Error or ParameterMissingOrWorng
                // results the server's SubMessage replaces the message text.
                if (d is ContainerException) d = d.InnerException;
                String e = d.Message;
                if (d is DMSException f)
                {
                    if (f.Type == RequestResultType.Error || f.Type == RequestResultType.ParameterMissingOrWorng)
                        e = f.SubMessage;
                }
                Message.ErrorBox(m_parent.Window, tr.P_(tr.CN_GUI, tr.PP_delete_account_items_fail, a.Length, new Object[] {e}));
                // On failure both collections stay unchanged, so the list still matches the
                // server.
                return;
            }
            // Only after a successful deletion are the local lists updated; the first remaining
            // device, if any, becomes selected again.
            SelectedDeviceCollection.Clear();
            foreach (var i in a)
            {
                Devices.Remove(i);
            }
            if (Devices?.Any() ?? false)
            {
                SelectedDeviceCollection.Add(Devices.First());
            }
        }

        /// <summary>
        /// Following the DevExpress Can-prefix convention, this acts as the can-execute check for
        /// RemoveDevice; it needs device management and at least one selected device.
        /// </summary>
        public Boolean CanRemoveDevice() =>
            ShowDeviceManagement && (SelectedDeviceCollection?.Any() ?? false);

        [Command]
        public void ChangePassword()
        {
            // On a mismatch no server call is made and the typed fields are kept.
            if (!String.Equals(NewPassword, NewPasswordRepeated))
            {
                Message.ErrorBox(m_parent.Window, tr._(tr.M_password_mismatch));
            }
            else
            {
                try
                {
                    var a = new LoginHelper(Connection.ContentConnection, LoginHandling.GetLoginHandler(m_parent.Window, Connection.ContentConnection, false));
                    // Null fields are sent as empty strings.
                    a.ServerChangePassword(Connection.UserName, OldPassword ?? String.Empty, NewPassword ?? String.Empty, null);
                }
                catch (Exception b)
                {
                    if (b is ContainerException) b = b.InnerException;
                    String c = b.Message;
                    if (b is DMSException d)
                    {
                        // The SubMessage is used only for plain Error results that carry one;
                        // otherwise the exception text is shown.
                        if (d.Type == RequestResultType.Error && !String.IsNullOrEmpty(d.SubMessage))
                        {
                            c = d.SubMessage;
                        }
                    }
                    Message.ErrorBox(m_parent.Window, tr._(tr.M_password_mismatch_reason, c));
                }
                finally
                {
                    // Runs after both success and failure, so a failed attempt also clears all
                    // three password fields.
                    OldPassword = String.Empty;
                    NewPassword = String.Empty;
                    NewPasswordRepeated = String.Empty;
                }
            }
        }

        /// <summary>
        /// Acts as the can-execute check for ChangePassword.
        /// </summary>
        public Boolean CanChangePassword() =>
            AllowPasswordChange;

        public void ReloadData()
        {
            // Existing collections are cleared rather than replaced, so views bound to them keep
            // the same instances.
            if (this.SelectedDeviceCollection == null) this.SelectedDeviceCollection = new ObservableCollection<DeviceData>();
            else this.SelectedDeviceCollection.Clear();
            if (this.Devices == null) this.Devices = new ObservableCollection<DeviceData>();
            else this.Devices.Clear();

            // Raised before the permission check so the view updates even when the method returns
            // early with empty lists.
            RaisePropertiesChanged(nameof(ShowDeviceManagement), nameof(SelectedDeviceCollection));
            if (!ShowDeviceManagement) return;

            IEnumerable<SavedLogin> a = null;
            try
            {
                a = this.Connection?.GetSavedLogins();
            }
            catch (Exception b)
            {
                // A failed fetch is only logged; the page then shows no devices.
                Logging.WriteError(nameof(ReloadData), b);
                return;
            }
            // A null or empty result leaves both lists empty.
            if (a?.Any() != true) return;
            foreach (var i in a.Select(DeviceData.FromSavedLogin))
            {
                this.Devices.Add(i);
            }
            // The first device is preselected so the remove command is available right after
            // loading.
            if (Devices?.Any() ?? false)
            {
                SelectedDeviceCollection.Add(Devices.First());
            }
        }

        [Command]
        public void InitTwoFactor()
        {
            SecondFactorInfo a = null;
            try
            {
                ProgressWrapper.RunJob(m_parent.Window, 
                    tr._(tr.M_config_2fa_init_wait_text),
                    progress => a = Connection.ContentConnection.InitTwoFactor());
            }
            catch (Exception b)
            {
                Exception c = b.Unwrap();
                String d = c.Message;
                if (c is DMSException e)
                {
                    if (e.Type == RequestResultType.Error || e.Type == RequestResultType.ParameterMissingOrWorng)
                    {
                        d = e.SubMessage;
                    }
                }
                Message.ErrorBox(m_parent.Window, tr._(tr.M_config_2fa_init_error, d));
                return;
            }

            // A call that returns no info, with no exception, is still reported as a failed start.
            if (a == null)
            {
                Message.ErrorBox(m_parent.Window, tr._(tr.M_config_2fa_init_error, tr._(tr.Message_config_2fa_init_error_no_details)));
                return;
            }

            // Repeats the code prompt until the code is accepted, the user declines or cancels, or
            // another error ends the loop.
            while (true)
            {
                try
                {
                    String e = null;
                    // The login handler prompts for the second factor using the server's info and
                    // returns the entered code in e; false means the user declined, which ends
                    // setup without an error.
                    if (!LoginHandling.GetLoginHandler(m_parent.Window, Connection.ContentConnection, false).InitSecondFactor(GetSecondFactorParams.None, a, out e))
                    {
                        break;
                    }

                    ProgressWrapper.RunJob(m_parent.Window, tr._(tr.M_config_2fa_activate_wait_text), progress => 
                    {
                        Connection.ConfirmTwoFactor(e);
                    });
                    break;
                }
                catch (Exception f)
                {
                    if (f.IsSelfOrInnter<OperationCanceledException>())
                    {
                        break;
                    }

                    f = f.Unwrap();
                    // A rejected code only warns and loops back to the prompt, so the user can
                    // retry without restarting setup.
                    if (f is DMSException k && k.Type == RequestResultType.TwoFactorCodeInvalid)
                    {
                        Message.Warning(m_parent.Window, tr._(tr.Message_login_2fa_error_invalid));
                        continue;
                    }

                    String l = f.Message;
                    if (f is DMSException g)
                    {
                        if (g.Type == RequestResultType.Error && !String.IsNullOrEmpty(g.SubMessage))
                        {
                            l = g.SubMessage;
                        }
                    }
                    Logging.WriteException(f);
                    Message.ErrorBox(m_parent.Window, tr._(tr.M_config_2fa_init_error, l));
                    break;
                }
                finally
                {
                    // Runs after every attempt, also on continue and break, so the two-factor
                    // flags are re-read after each round.
                    RaisePropertiesChanged();
                }
            }
        }


        [Command]
        public void ResetTwoFactor()
        {
            try
            {
                ProgressWrapper.RunJob(m_parent.Window, tr._(tr.M_config_2fa_reset_wait_text), progress =>
                {
                    Connection.ContentConnection.ResetTwoFactor();
                });
            }
            catch (Exception k)
            {
                // Cancellation returns silently; the finally block below still runs.
                if (k.IsSelfOrInnter<OperationCanceledException>())
                {
                    return;
                }

                k = k.Unwrap();
                String l = k.Message;
                if (k is DMSException g)
                {
                    if (g.Type == RequestResultType.Error && !String.IsNullOrEmpty(g.SubMessage))
                    {
                        l = g.SubMessage;
                    }
                }
                Logging.WriteException(k);
                Message.ErrorBox(m_parent.Window, tr._(tr.M_config_2fa_reset_error, l));
                return;
            }
            finally
            {
                // Called with no property names whether the reset succeeded, failed or was
                // cancelled.
                RaisePropertiesChanged();
            }
        }
    }
}
