/*
 * View model for a create-user dialog that holds a user name, a password and a save-credentials
 * option. It closes its window through IHelperService, and Result records whether the user
 * confirmed. Close is enabled only when both user name and password are non-empty, and Cancel is
 * always enabled.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.Common.WPF;

namespace TorroNix.Models
{
    internal class CreateUserModel : DevExpress.Mvvm.ViewModelBase
    {
        public CreateUserModel()
        {

        }

        /// <summary>
        /// Looked up on every access; when no service is found, Close and Cancel still set Result
        /// but the ?. calls skip closing the window.
        /// </summary>
        public IHelperService HelperService => this.GetService<IHelperService>();

        public string Password { get => GetValue<string>(); set => SetValue(value); }

        public string UserName { get => GetValue<string>(); set => SetValue(value); }

        public bool SaveCredentials { get => GetValue<bool>(); set => SetValue(value); }

        public bool ShowSaveCrendialts { get => GetValue<bool>(); set => SetValue(value); }

        public bool Result { get; private set; } = false;

        [Command]
        public void Close()
        {
            Result = true;
            HelperService?.CloseWindow();
        }

        public bool CanClose()
        {
            return !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password);
        }

        [Command]
        public void Cancel()
        {
            Result = false;
            HelperService?.CloseWindow();
        }

        public bool CanCancel()
        {
            return true;
        }
    }
}
