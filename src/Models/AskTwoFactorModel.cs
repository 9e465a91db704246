/*
 * View model for a dialog that asks for a two-factor code. The OK command is enabled only once
 * Code is non-empty. Result records which command closed the window, and both commands close it
 * through the view's IHelperService.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.Common.WPF;
using MelnoTec.Common;

namespace TorroNix.Models
{
    class AskTwoFactorModel : ViewModelBase
    {
        public AskTwoFactorModel()
        {
            // Code starts as an empty string, not null, so CanClose stays false until the user
            // enters something.
            this.Code = string.Empty;
        }

        /// <summary>
        /// Ausgelagerte GUI-Operationen abrufen
        /// </summary>
        public IHelperService HelperService
        {
            get { return this.GetService<IHelperService>(); }
        }

        /// <summary>
        /// Code
        /// </summary>
        public string Code
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// The two trust flags are only stored and bound here; neither command reads them.
        /// </summary>
        public bool CanTrustDevice
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        public bool TrustDevice
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Status: wurde der Dialog mit OK geschlossen?
        /// </summary>
        public bool Result { get; private set; }

        #region Commands

        /// <summary>
        /// Dialog mit OK schließen
        /// </summary>
        [Command]
        public void Close()
        {
            // Result is set before closing so it already holds the choice once the window is gone.
            // If no IHelperService is registered, nothing is closed.
            this.Result = true;

            HelperService?.CloseWindow();
        }
        public bool CanClose()
        {
            return !string.IsNullOrEmpty(this.Code);
        }

        /// <summary>
        /// Dialog mit ABBRECHEN schließen
        /// </summary>
        [Command]
        public void Cancel()
        {
            this.Result = false;

            HelperService?.CloseWindow();
        }
        public bool CanCancel()
        {
            return true;
        }

        #endregion
    }
}
