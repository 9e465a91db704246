using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.Common.WPF;

namespace TorroNix.Models
{
    class AskPasswordModel : ViewModelBase
    {
        public AskPasswordModel()
        {
        }

        /// <summary>
        /// Ausgelagerte GUI-Operationen abrufen
        /// </summary>
        public IHelperService HelperService
        {
            get { return this.GetService<IHelperService>(); }
        }

        /// <summary>
        /// Fenster-Titel
        /// </summary>
        public string Caption
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Hinweisentext
        /// </summary>
        public string Message
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// optionaler Benutzername
        /// </summary>
        public string Username
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Passwort
        /// </summary>
        public string Password
        {
            get { return this.GetValue<string>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Benutzernamens-Feld anzeigen
        /// </summary>
        public bool ShowUsername
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Checkbox zum Speichern des Passwortes anzeigen
        /// </summary>
        public bool ShowSavePassword
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Passwort speichern
        /// </summary>
        public bool SavePassword
        {
            get { return this.GetValue<bool>(); }
            set { this.SetValue(value); }
        }

        /// <summary>
        /// Checkbox zum Anzeigen des Passwortes anzeigen
        /// </summary>
        public bool ShowPasswordUnprotect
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
            this.Result = true;
            
            // With no helper service registered, Result is still set but the window stays open.
            HelperService?.CloseWindow();
        }
        public bool CanClose()
        {
            // A username is required only while the username field is visible; the password may be
            // empty.
            return !ShowUsername || !string.IsNullOrEmpty(Username);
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
