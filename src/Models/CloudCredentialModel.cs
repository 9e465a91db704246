/*
 * Collects a client id, user name and password for a cloud login and exposes a login command that
 * is enabled only when all three are non-blank. Running it passes the values, plus the parent
 * window from the supplied callback, to MainActions.AddCloud. A non-null connection clears the
 * fields and raises ConnectionAdded. Any exception is only logged, and the typed values stay in
 * place so the user can retry.
 */
using System;
using DevExpress.Mvvm;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;
using TorroNix.Properties;

namespace TorroNix.Models
{
    internal class CloudCredentialModel : DevExpress.Mvvm.ViewModelBase
    {
        public event EventHandler<DataEventArgs<SystemConnection>> ConnectionAdded;

        private Func<IParentWindow> m_getParent;

        /// <summary>
        /// getParent may be null; PerformLogin then passes a null parent window to AddCloud.
        /// </summary>
        public CloudCredentialModel(Func<IParentWindow> getParent)
        {
            m_getParent = getParent;
            LoginCommand = new DelegateCommand(PerformLogin, CanPerformLogin);
        }

        public string ClientId { get => GetProperty(() => ClientId); set => SetProperty(() => ClientId, value); }

        public string UserName { get => GetProperty(() => UserName); set => SetProperty(() => UserName, value); }

        public string Password { get => GetProperty(() => Password); set => SetProperty(() => Password, value); }

        public DelegateCommand LoginCommand { get => GetProperty(() => LoginCommand); set => SetProperty(() => LoginCommand, value); }

        public void ResetValues()
        {
            ClientId = String.Empty;
            UserName = String.Empty;
            Password = String.Empty;
        }

        private void PerformLogin()
        {
            try
            {
                var connection = MainActions.AddCloud(m_getParent?.Invoke(), ClientId, UserName, Password);
                if (connection != null)
                {
                    // The fields are cleared before ConnectionAdded is raised, so handlers already
                    // see an empty form.
                    ResetValues();
                    ConnectionAdded?.Invoke(this, new DataEventArgs<SystemConnection>(connection));
                }
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
            }

        }

        private bool CanPerformLogin()
        {
            // Whitespace-only values count as missing, so a password of a single space keeps the
            // command disabled.
            return !String.IsNullOrWhiteSpace(this.ClientId) && !String.IsNullOrWhiteSpace(this.UserName) && !String.IsNullOrWhiteSpace(this.Password);
        }
    }
}
