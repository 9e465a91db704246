/*
 * Collects a new user's name, display name, mail address and password, validates them, creates the
 * user on the connection of the given home folder, grants that user rights on the folder and then
 * runs the invitation job. Confirm drives the steps in a fixed order: CheckInput, which ends with
 * a server lookup for name uniqueness, then user creation, whose returned id is written into the
 * entry, then SetCredentials with that id, and finally BgJobs.InviteUser with the same entry. The
 * home folder passed to the constructor supplies the connection, the resource id for the rights
 * and the displayed path.
 */
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows;
using tr = MelnoTec.Common.tr;
using CredRule = MelnoTec.DMS.Connection.Types.CredRule;

namespace TorroNix.Models
{
    /// <summary>
    ///     ViewModel zum Einladen eines Benutzers
    /// </summary>
    internal partial class InviteUserModel : ViewModelBase
    {
        /// <summary>
        ///     Benutzer-Home
        /// </summary>
        private FolderItem m_userHomeDirectory;

        /// <summary>
        ///     Standardwert von NULL für das ExpireDate, falls der Benutzer niemals ablaufen können soll
        ///     (In diesem Fall wird von SQLite aber der 1.1.1970 zurückgeliefert)
        /// </summary>
        private readonly DateTime ExpiresDbNullValue = DateTimeOffset.FromUnixTimeSeconds(0).DateTime;

        /// <summary>
        ///     Ctor
        /// </summary>
        /// <param name="homeDirectory">Das Home-Verzeichnis des Benutzers</param>
        public InviteUserModel(FolderItem homeDirectory)
        {
            // Connection, SetCredentials and the HomeDirectory attribute all read this folder, so
            // it is rejected here instead of failing later in Confirm.
            m_userHomeDirectory = homeDirectory ?? throw new ArgumentNullException("homeDirectory");
            // Starts unchecked, so GetAllowedCredentials grants only the read rights unless the
            // user opts in.
            AllowWriteAccess = false;
        }

        /// <summary>
        ///     Die zugehörige Verbindung
        /// </summary>
        private SystemConnection Connection => m_userHomeDirectory?.Connection;

        /// <summary>
        ///     ViewModel des zuordenbaren Dialogs
        /// </summary>
        public ISMEHelperService HelperService => GetService<ISMEHelperService>();
        
        /// <summary>
        ///     Der Benutzername
        /// </summary>
        public string UserName
        {
            // GetValue and SetValue keep the value under the property's name and raise change
            // notification, which lets the view and CanConfirm react to edits.
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Anzeigename
        /// </summary>
        public string DisplayName
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Die E-Mail-Adresse des Benutzers
        /// </summary>
        public string MailAddress
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Das Passwort des Benutzers
        /// </summary>
        public string Password
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Flag, ob der Benutzer im Home-Verzeichnis die Rolle Schreibberechtigt zugeordnet werden soll
        /// </summary>
        public bool AllowWriteAccess
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Benutzer-Homedirectory für die Anzeige
        /// </summary>
        public string UserHomeDirectory => m_userHomeDirectory?.DisplayPath;
        
        /// <summary>
        ///     Wird von der View aufgerufen, wenn der Benutzer Änderungen speichern will
        /// </summary>
        [Command]
        public void Confirm()
        {
            if (!CheckInput(out var error))
            {
                // CheckInput sets a message for every failure it reports, so the generic text
                // appears only if that message is empty.
                var msg = string.IsNullOrEmpty(error) ? tr._("Die Eingabe enthält nicht zulässige Zeichen") : tr._("Fehler\n\n{0}", error);
                Message.Warning(HelperService, msg);
                return;
            }

            // Eintrag erstellen
            var entry = new UserManagementUser
            {
                Name           = UserName,
                DisplayName    = !string.IsNullOrEmpty(DisplayName) ? DisplayName : UserName,
                Enabled        = true,
                Expires        = ExpiresDbNullValue,
                PasswordChangeForced = true,
                PasswordPolicyName = "Default",
                ParentGroups   = Array.Empty<string>(),
                CustomIds      = Array.Empty<UserManagementCustomId>(),
                Password       = Password,
                HasPassword    = true,
                EntityAttributes = new Dictionary<string, string>
                {
                    { "MailAddress", MailAddress },
                    { "HomeDirectory", m_userHomeDirectory?.Id  }
                }
            };

            try
            {
                // The lambda stores the id returned by CreateUser in entry.Id; SetCredentials and
                // the invitation job both depend on that id being set.
                ProgressWrapper.RunJob((IParentWindow)HelperService, tr._("Benutzer wird erstellt..."),
                    progress =>
                    {
                        // Nutzer anlegen
                        return entry.Id = Connection.CreateUser(entry);
                    },
                    ProgressWindow.Options.CloseOnSuccess);
            }
            catch (Exception e)
            {
                // A ContainerException is unwrapped one level so that the message and the DMS type
                // below come from the inner exception.
                if (e is ContainerException)
                {
                    e = e.InnerException;
                }

                var msg = e.Message;
                if (e is DMSException dmsException)
                {
                    // For these two result types the server's SubMessage is shown in place of the
                    // exception message.
                    if (dmsException.Type == RequestResultType.InvalidParameter || dmsException.Type == RequestResultType.InternalDMSError)
                    {
                        msg = dmsException.SubMessage;
                    }
                }
                Message.ErrorBox(HelperService, tr._("Benutzer \"{0}\" konnte nicht erstellt werden\n\n\"{1}\"", UserName, msg));
                // Returning here skips rights and invitation and keeps the dialog open with its
                // input, so the user can correct it and confirm again.
                return;
            }

            // Rechte vergeben
            try
            {
                // Jetzt Berechtigung zuweisen
                SetCredentials(entry.Id);
            }
            catch (Exception e)
            {
                // The user already exists at this point, so a failed rights assignment does not
                // stop the flow on its own.
                Logging.WriteException(e);
                // Only a Yes answer continues to the invitation step; any other answer returns
                // without inviting and without closing the window.
                if (Message.Question((IParentWindow)HelperService,
                        tr._("Der Benutzer wurde angelegt, ihm konnte aber nicht die Rolle \"Schreibberechtigt\" zugewiesen werden.\nHierdurch ist er allein auf diesem Home-Verzeichnis nicht arbeitsfähig.\nDer Fehlergrund war: {0}\nMöchten Sie das Home-Verzeichnis zum Verwalten des Benutzers öffnen und die Berechtigung selbst einstellen?",
                            e.Unwrap().Message)) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Einlademail senden
            try
            {
                // Unlike the creation job, this one also closes its progress window on error,
                // because the error is shown in a separate box below.
                ProgressWrapper.RunJob((IParentWindow)HelperService, tr._("Ergebnis wird vorbereitet"),
                    progress =>
                    {
                        BgJobs.InviteUser(progress, Connection, entry);
                    },
                    ProgressWindow.Options.CloseOnSuccess | ProgressWindow.Options.CloseOnError);
            }
            catch (Exception e)
            {
                if (e is ContainerException)
                {
                    e = e.InnerException;
                }

                // Here only InvalidParameter switches to the SubMessage; an InternalDMSError keeps
                // the unwrapped exception message.
                var msg = e.Unwrap().Message;
                if (e is DMSException dmsException)
                {
                    if (dmsException.Type == RequestResultType.InvalidParameter)
                    {
                        msg = dmsException.SubMessage;
                    }
                }
                // This failure does not end the method: because the user was created, the success
                // message and Close still follow.
                Message.ErrorBox(HelperService, tr._("Einladung an Benutzer konnte nicht erstellt werden.{0}", msg));
                Logging.WriteException(e);
            }
            finally
            {
                // Runs whether or not the invitation succeeded. Clearing the password also makes
                // HasRequiredInput false, so CanConfirm disables the command afterwards.
                Password = null;
            }
            
            Message.Info(HelperService, tr._("Benutzer wurde erstellt"));

            Close();
        }

        /// <summary>
        ///     Kann Änderungen übernommen werden?
        /// </summary>
        /// <returns></returns>
        public bool CanConfirm()
        {
            // Only checks that the three required fields are filled; format and uniqueness are
            // checked later in Confirm through CheckInput.
            return HasRequiredInput;
        }

        /// <summary>
        ///     Schließt das Fenster
        /// </summary>
        [Command]
        public void Close()
        {
            ((IHelperService)HelperService).CloseWindow();
        }

        /// <summary>
        ///     Gibt an, ob alle Pflichtfelder ausgefüllt sind
        /// </summary>
        private bool HasRequiredInput =>
            !(string.IsNullOrWhiteSpace(UserName)
                    || string.IsNullOrWhiteSpace(MailAddress)
                    || string.IsNullOrEmpty(Password));

        /// <summary>
        ///     Prüft alle Benutzereingaben auf Richtigkeit.
        /// </summary>
        private bool CheckInput(out string error)
        {
            // Stays empty when true is returned. The checks run from cheap local tests to the
            // uniqueness check, which asks the server for all users, so that call happens only for
            // otherwise valid input.
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(UserName))
            {
                error = tr._("Das Feld \"Benutzername\" darf nicht leer sein.");
                return false;
            }

            if (string.IsNullOrWhiteSpace((MailAddress)))
            {
                error = tr._("Das Feld \"E-Mail-Adresse\" darf nicht leer sein.");
                return false;
            }

            if (string.IsNullOrEmpty(Password))
            {
                error = tr._("Das Feld \"Passwort\" darf nicht leer sein.");
                return false;
            }

            // With IgnoreCase both alternatives accept either case, so "Max.Muster" matches the
            // first one; umlauts are only allowed after the first character, for example "Müller"
            // through the second alternative. A name starting with a digit, "-" or "_", such as
            // "1abc", is rejected, as is any whitespace.
            if (!Regex.IsMatch(UserName, "^([a-z.][a-z0-9._-]*|[A-Z][A-ZÄÖÜ0-9._-]*)$", RegexOptions.IgnoreCase))
            {
                error = tr._("Der Benutzername darf nur Kleinbuchstaben (alternativ: Großbuchstaben), Zahlen und die Zeichen \".\", \"-\" und \"_\" enthalten und von einem Punkt bzw. einem Klein-/Großbuchstaben eingeleitet werden.");
                return false;
            }

            if (!CheckMailAddressValid())
            {
                error = tr._("Die E-Mail-Adresse ist nicht gültig.");
                return false;
            }

            // Prüfen ob der Benutzername bereits vergeben ist
            if (!CheckUserNameUnique())
            {
                error = tr._("Der gewünschte Benutzername \"{0}\" ist bereits vergeben.", UserName);
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Prüft, ob die eingegebene E-Mail-Adresse gültig ist
        /// </summary>
        /// <returns></returns>
        private bool CheckMailAddressValid()
        {
            if (string.IsNullOrWhiteSpace(MailAddress))
                return false;

            try
            {
                // The created instance is not used; only whether parsing throws matters.
                var mailAddress = new MailAddress(MailAddress);
            }
            catch (FormatException)
            {
                // FormatException is how MailAddress reports unparsable input.
                return false;
            }
            catch (Exception e)
            {
                // Any other exception is logged and also treated as an invalid address.
                Logging.WriteException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Prüft, ob der Benutzername bereits einmal vorhanden ist
        /// </summary>
        /// <returns></returns>
        private bool CheckUserNameUnique()
        {
            try
            {
                var userName = UserName.TrimEnd();
                // string.Equals compares ordinally and case-sensitively, so "Max" does not clash
                // with an existing "max".
                return Connection.GetAllUser().All(user => !string.Equals(user.Name, userName));
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
                // A failed lookup counts as "not unique", so Confirm reports the name as already
                // taken even when the real cause was the connection.
                return false;
            }
        }

        /// <summary>
        /// Rights the invited user gets in the home folder: reading always, with AllowWriteAccess also
        /// the editor rights (create, edit, version, rename, delete, move, copy, check out).
        /// </summary>
        private Credential[] GetAllowedCredentials()
        {
            // These four read rights are always granted.
            var creds = new System.Collections.Generic.List<Credential> { Credential.Read, Credential.OPEN, Credential.READ_INFO, Credential.READ_FILE };
            // With write access 14 further rights are added, giving 18 in total.
            if (AllowWriteAccess)
                creds.AddRange(new[] { Credential.Write, Credential.Create, Credential.CreateFilesFolders, Credential.ModifyContent, Credential.EditItem,
                    Credential.CreateVersion, Credential.UPDATE, Credential.UPDATE_NAME, Credential.RenameDeleteFilesFolders, Credential.DELETE_FILE,
                    Credential.DELETE_FOLDER, Credential.MoveHere, Credential.CopyFilesFolders, Credential.Check_Out });
            return creds.ToArray();
        }

        /// <summary>
        /// Setzt die Credentials innerhalb des Home-Directory, auf die Bearbeiter-Rolle für authentifizierte Benutzer. 
        /// </summary>
        /// <param name="userId">Die ID des Benutzers</param>
        private void SetCredentials(string userId)
        {
            // The existing rules and the inheritance flag are read first so that they are saved
            // back unchanged, with the new rule only appended.
            var credRules = Connection.GetCredRules(m_userHomeDirectory.Id, out var inheritanceAllowed, out _).ToList();
            // Searches all user objects for the id set during creation; an empty or unknown id
            // leaves the result null.
            var userObject = Connection.GetCredObjects(null, new[] { CredObjectType.User }).FirstOrDefault(it => it.Id == userId);

            if (userObject == null)
            {
                throw new Exception(tr._("Benutzer kann nicht zugewiesen werden (ID nicht gefunden)"));
            }

            // Inheritable is set so the rights also apply to every item below the home folder; the
            // rule is direct and not inherited.
            credRules.Add(new CredRule
            {
                Object     = userObject,
                ResourceId = m_userHomeDirectory.Id,

                // Setze alle Berechtigungen innerhalb des Ordners, bei allen Unterobjekten
                Inheritable = true,
                Inherited = false,

                Allowed = GetAllowedCredentials(),
                Denied  = new Credential[0],
            });

            // Writes the full rule list back with the inheritance flag read above, so existing
            // rules and inheritance stay as they were.
            Connection.SaveCredRules(m_userHomeDirectory.Id, credRules.ToArray(), inheritanceAllowed, null);
        }
    }
}
