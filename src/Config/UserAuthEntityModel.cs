/*
 * Backs a user-account editor. It keeps editable copies of a server user's fields, reports whether
 * they differ from the loaded entity, checks them and writes them back. LoadData copies a
 * UserManagementUser into the properties. LoadDependencies walks up the parent groups to find
 * inherited second-factor activation. SaveChangesInt builds a fresh UserManagementUser from the
 * properties, creates or modifies it through Connection, and then replaces UserEntity with it. For
 * new users, entering a forename or surname fills in the login and display names until the user
 * sets those themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows;

using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

using TorroNix.Models;
using TorroNix.SystemItems;
using TorroNix.Views;

using DevExpress.Mvvm.DataAnnotations;
using Expression = System.Linq.Expressions.Expression;

namespace TorroNix.Config
{
    /// <summary>
    /// Wrap the UserManagementUser entity to expose it in the GUI.
    /// </summary>
    internal class UserAuthEntityModel : AuthEntityModelBase
    {
        // The server's default password policy name and the name shown for it, the root folder id and the allowed user names.
        private static class Config
        {
            public const string DefaultName = "Default";
            public const string DefaultShortName = "Default";
            public const string RootFolder = FileSystemEntry.Static_Root;
            /// <summary>
            /// Allows 3 to 22 letters, digits, underscores, dots or hyphens. For example "j.doe"
            /// passes, while "jd" (too short) and "j doe" (space) fail. CheckData applies it with
            /// IgnoreCase.
            /// </summary>
            public const string UserNamePattern = @"^[A-Za-z0-9_.\-]{3,22}$";
        }

        #region Private fields
        private string m_name;
        /// <summary>
        /// True once the user has typed a non-empty login name. While it is false, SuggestNames may
        /// overwrite Name on new entities.
        /// </summary>
        private bool m_nameSet;
        private string m_displayName;
        /// <summary>
        /// Set by any write through the DisplayName setter, including an empty one. After that,
        /// display-name suggestions stop for good.
        /// </summary>
        private bool m_displayNameSet;
        /// <summary>
        /// Mail address as last loaded or saved. HasChangesInt compares the edited MailAddress
        /// against it, ignoring case.
        /// </summary>
        private string m_mailAddress;
        /// <summary>
        /// Home-directory folder id as last loaded or saved. HasChangesInt compares it with
        /// HomeDirectory.Id.
        /// </summary>
        private string m_homeDir;
        /// <summary>
        /// False when the last folder lookup threw. CanSelectHomeDirectory then keeps the command
        /// disabled.
        /// </summary>
        private bool m_homeDirLoaded;
        /// <summary>
        /// Names of ancestor groups that enable the second factor. LoadDependencies fills it and
        /// TwoFactorStatus reads it.
        /// </summary>
        private string[] m_parent2FAGroups = Array.Empty<string>();
        /// <summary>
        /// Indicates that the <see cref="UserManagementUser.Expires"/> property kann be set to null (in contrast to a
        /// nullable <see langword="DateTime"/>), which must be mapped to 0 in CST Server to store null.
        /// The attempt to set 0 generates error while saving the user as we do not want store a minimum date as
        /// 01.01.0001 00:00:00.<para/>
        /// The value of hereafter is an equivalent for null as this value will return when the database type datetime
        /// with value 'null' will be read from CST Server.
        /// </summary>
        private readonly DateTime ExpiresDbNullValue = DateTimeOffset.FromUnixTimeSeconds(0).DateTime;
        #endregion

        #region Construction
        /// <summary>
        /// Ctor for 'Add' command.
        /// </summary>
        internal UserAuthEntityModel(UserManagementModel parent, IEnumerable<string> passwordPolicies = null)
            : base(parent)
        {
            // A null policy list gives an empty collection, so bindings never see null.
            PasswordPolicies = new ObservableCollection<string>(passwordPolicies ?? Enumerable.Empty<string>());
            PasswordPolicyName = Config.DefaultShortName;
            PasswordChangeForced = true;
            Enabled = true;
            // Looks up the stored home directory attribute. It records whether that lookup
            // succeeded, which CanSelectHomeDirectory needs before the command is enabled.
            LoadHomeDirInfo();
        }

        /// <summary>
        /// Ctor for entity models existing in Server
        /// </summary>
        internal UserAuthEntityModel(UserManagementModel parent, UserManagementUser user, IEnumerable<string> passwordPolicies = null)
            : base(parent, user)
        {
            // Only stores the entity here. The editable properties stay empty until LoadData
            // copies them over.
            UserEntity = user;
            PasswordPolicies = new ObservableCollection<string>(passwordPolicies ?? Enumerable.Empty<string>());
        }
        #endregion

        #region Public properties
        public string Name
        {
            get => m_name;
            set {
                // Clearing the name resets the flag. The suggestion below then refills Name from
                // forename and surname on new entities.
                m_nameSet = !string.IsNullOrEmpty(value);
                SetNameInt(value);
                SuggestNames();
            }
        }
        /// <summary>
        /// Writes the field and the base Name without touching m_nameSet. This lets LoadData and
        /// suggestions set the name without counting as user input. A change event is raised only
        /// when the text really differs.
        /// </summary>
        private void SetNameInt(string value)
        {
            var StringChanged = !string.Equals(m_name, value);
            m_name = value;
            base.Name = value;
            if (StringChanged)
            {
                RaisePropertyChanged(nameof(Name));
            }
        }

        public string DisplayName
        {
            get => m_displayName;
            set {
                m_displayNameSet = true;
                SetDisplayNameInt(value);
            }
        }
        /// <summary>
        /// Like SetNameInt, this leaves m_displayNameSet alone, so programmatic writes do not stop
        /// later suggestions.
        /// </summary>
        private void SetDisplayNameInt(string value)
        {
            var StringChanged = !string.Equals(m_displayName, value);
            m_displayName = value;
            if (StringChanged)
            {
                RaisePropertyChanged(nameof(DisplayName));
            }
        }
        #endregion


        #region Name and display name suggestions
        private void SuggestNames()
        {
            // Suggestions apply only to users not yet on the server. Each name is filled in only
            // while the user has not entered it.
            if(IsNewEntity && !m_nameSet)
            {
                SetNameInt(GetNameSuggestion());
            }
            if (IsNewEntity && !m_displayNameSet)
            {
                SetDisplayNameInt(GetDisplayNameSuggestion());
            }
        }

        private string GetNameSuggestion()
        {
            string suggestion = string.Empty;

            if(!string.IsNullOrEmpty(Forename) && !string.IsNullOrEmpty(Surname))
            {
                // Takes the forename's first character plus the surname. Forename "Foo" and
                // surname "Bar" give "FBar", which the lowercase step below turns into "fbar".
                suggestion = $"{Forename.First()}{Surname}";
            }
            else if (!string.IsNullOrEmpty(Surname))
            {
                suggestion = Surname;
            }
            else if (!string.IsNullOrEmpty(Forename))
            {
                suggestion = Forename;
            }

            // If neither name part is set, the result is an empty string.
            return suggestion.ToLowerInvariant();
        }

        private string GetDisplayNameSuggestion()
        {
            if (!string.IsNullOrEmpty(Forename) && !string.IsNullOrEmpty(Surname))
            {
                return $"{Forename} {Surname}";
            }
            if (!string.IsNullOrEmpty(Surname))
            {
                return Surname;
            }
            if (!string.IsNullOrEmpty(Forename))
            {
                return Forename;
            }
            // The login name is used as a fallback only when the user typed it. A suggested login
            // name is never fed back as the display name.
            if (m_nameSet && !string.IsNullOrEmpty(Name))
            {
                return Name;
            }
            return string.Empty;
        }
        #endregion

        public string Forename
        {
            get => GetValue<string>(nameof(Forename));
            // Each change re-runs SuggestNames, so login and display names follow the typed
            // forename on new entities.
            set => SetValue(value, SuggestNames, nameof(Forename));
        }

        public string Surname
        {
            get => GetValue<string>(nameof(Surname));
            set => SetValue(value, SuggestNames, nameof(Surname));
        }

        public string PasswordPolicyName
        {
            get => GetValue<string>(nameof(PasswordPolicyName));
            set => SetValue(value, nameof(PasswordPolicyName));
        }

        public bool PasswordChangeForced
        {
            get => GetValue<bool>(nameof(PasswordChangeForced));
            set => SetValue(value, nameof(PasswordChangeForced));
        }

        public bool PasswordChangeDenied
        {
            get => GetValue<bool>(nameof(PasswordChangeDenied));
            set => SetValue(value, nameof(PasswordChangeDenied));
        }

        public bool Enabled
        {
            get => GetValue<bool>(nameof(Enabled));
            set => SetValue(value, nameof(Enabled));
        }

        public bool Locked
        {
            get => GetValue<bool>(nameof(Locked));
            set => SetValue(value, nameof(Locked));
        }

        public DateTime? Expires
        {
            get => GetValue<DateTime?>(nameof(Expires));
            set => SetValue(value, nameof(Expires));
        }

        public bool ExpiresSet
        {
            get => GetValue<bool>(nameof(ExpiresSet));
            // Toggling ExpiresSet runs UpdateExpiration, which fills Expires with a date or clears
            // it.
            set => SetValue(value, UpdateExpiration, nameof(ExpiresSet));
        }

        public string MailAddress
        {
            get => GetValue<string>(nameof(MailAddress));
            set => SetValue(value, nameof(MailAddress));
        }

        public FolderInfo HomeDirectory
        {
            get => GetValue<FolderInfo>(nameof(HomeDirectory));
            set => SetValue(value, nameof(HomeDirectory));
        }

        public string NewPassword
        {
            get => GetValue<string>(nameof(NewPassword));
            set => SetValue(value, nameof(NewPassword));
        }

        /// <summary>
        /// Indicates thta the <see cref="HomeDirectory"/> does not exist.
        /// </summary>
        /// <remarks>
        /// Must not be true if the user's home directory is calculated based on prefix and suffix settings.
        /// </remarks>
        public bool MissingHomeDirectory
        {
            get => GetValue<bool>(nameof(MissingHomeDirectory));
            set => SetValue(value, nameof(MissingHomeDirectory));
        }

        public ObservableCollection<string> PasswordPolicies
        {
            get => GetValue<ObservableCollection<string>>(nameof(PasswordPolicies));
            set => SetValue(value, nameof(PasswordPolicies));
        }

        public bool SecondFactorAuthDisabled
        {
            get => GetValue<bool>(nameof(SecondFactorAuthDisabled));
            set => SetValue(value, nameof(SecondFactorAuthDisabled));
        }

        /// <summary>
        /// True only when the entity has a TwoFactorAuthAddedOn attribute whose value
        /// UtilityFunctions.ToBool turns into true. A null entity or attribute map gives false.
        /// </summary>
        public bool SecondFactorSet => Entity?.EntityAttributes?.TryGetValue(nameof(UserManagementUser.TwoFactorAuthAddedOn), out var v) == true && UtilityFunctions.ToBool(v);

        public string TwoFactorStatus
        {
            get {
                // Builds a two-line text. The first line says whether a second factor is
                // registered. The second line names the first matching rule, checked in this
                // order: explicitly disabled, explicitly enabled, the global permission, the
                // domain-user permission, and finally inheritance from groups.
                var s = SecondFactorSet
                    ? "Der Benutzer besitzt die Möglichkeit der Zwei-Faktor-Identifikation über Code-Generator oder den Microsoft Authenticator." 
                    : "Der Benutzer unterliegt keiner Zwei-Faktor-Identifikation.";
                s += Environment.NewLine;
                if (SecondFactorAuthDisabled)
                {
                    s += "Die Abfrage ist für diesen Benutzer explizit deaktiviert.";
                }
                else if (SecondFactorAuthEnabled)
                {
                    s += "Die Abfrage ist für diesen Benutzer explizit aktiviert.";
                }
                else if (Connection.Configuration?.Permissions?.Contains("user.2fadisable.all") == true)
                {
                    s += "Die Abfrage ist global deaktiviert.";
                }
                else if(Connection.Configuration?.Permissions?.Contains("user.2fadisable.external") == true)
                {
                    s += "Die Abfrage ist für angemeldete \"Domänen-Benutzer\" deaktiviert.";
                }
                else
                {
                    // The inherited case depends on m_parent2FAGroups. That array is empty until
                    // LoadDependencies has run, so before that this reports inherited
                    // deactivation.
                    if(m_parent2FAGroups?.Length > 0)
                    {
                        s += $"Die Abfrage ist für diesen Benutzer vererbungsbedingt aktiviert. Aktivierende Gruppen: \"{string.Join(", ", m_parent2FAGroups)}\"";
                    }
                    else
                    {
                        s += "Die Abfrage ist für diesen Benutzer vererbungsbedingt deaktiviert.";
                    }
                }
                return s;
            }
        }

        #region Load/Save
        internal override void LoadDependencies()
        {
            base.LoadDependencies();
            // Collects the names of every ancestor group that has SecondFactorAuthEnabled set. It
            // recurses from the user's direct parent groups upward.
            HashSet<string> Parent2FAGroups = new HashSet<string>();
            var Visited = new HashSet<string>();
            void collectEnablingGroups(string group)
            {
                // Visited stops repeat visits and cycles. For example, if G1 is a parent of G2 and
                // G2 a parent of G1, each is entered only once.
                if(!Visited.Add(group))
                { return; }

                // Group ids with no GroupAuthEntityModel in Parent.AuthEntityList are skipped, and
                // their own parents are not followed.
                var parentGroup = Parent.AuthEntityList.OfType<GroupAuthEntityModel>().FirstOrDefault(a => a.Id == group);
                if (parentGroup != null)
                {
                    if(parentGroup.SecondFactorAuthEnabled)
                    {
                        Parent2FAGroups.Add(parentGroup.Name);
                    }
                    foreach (var pg2 in GetParentGroupIds(parentGroup.Entity))
                    {
                        collectEnablingGroups(pg2);
                    }
                }
            }

            foreach (var pg in GetParentGroupIds(Entity))
            {
                collectEnablingGroups(pg);
            }

            // A HashSet removes duplicate names when the same enabling group is reached through
            // several paths.
            m_parent2FAGroups = Parent2FAGroups.ToArray();
        }

        internal void ResetSecondFactor()
        {
            // Resets the second factor on the server right away, without waiting for SaveChanges.
            Connection.ContentConnection.ResetTwoFactor(UserEntity);
            PasswordChangeForced = UserEntity.PasswordChangeForced;
            // Clears the local marker so SecondFactorSet turns false without a reload. Change
            // notifications are then raised so the status text and flags are read again.
            Entity.EntityAttributes[nameof(UserManagementUser.TwoFactorAuthAddedOn)] = null;
            RaisePropertiesChanged();
        }

        internal static string[] GetParentGroupIds(UserManagementEntity entity)
        {
            // Returns an empty array for a null entity or one with no parent groups, so callers
            // can loop without null checks.
            return entity?.ParentGroups?.Any() == true ? entity.ParentGroups : Array.Empty<string>();
        }

        #endregion

        /// <summary>
        /// Indicated whether an e-mail address shall be provided. If it is required and not set, no sending
        /// of an invitation will be allowed and writing the data to server will be prohibited.
        /// </summary>
        /// <remarks>If the user is authenticated by a domain account or an OpenID providers  account, the
        /// e-mail address is not required if the other auth server will provide one.</remarks>
        public bool MailAddressRequired
        {
            // Mirrors the rule in CanSaveChangesInt: a mail address is demanded only on cloud
            // connections for users who do not authenticate externally.
            get => (!IsExternAuth && IsCloudConnection);
        }

        /// <summary>
        /// Compares with the id the connection is logged in as. This blocks deleting yourself and
        /// changing your own home directory.
        /// </summary>
        public bool IsCurrentUser => string.Equals(Connection.ServerUserId, Id);

        /// <summary>
        /// Gets a date suitable for the expiration date.
        /// </summary>
        public DateTime ExpiresMinDate { get => DateTime.Today.AddDays(1); }

        #region AuthEntityModelBase Overrides

        public override CredentialObjectType CredObjectType => CredentialObjectType.User;

        protected override bool HasValidName => !string.IsNullOrEmpty(m_name);
        #endregion

        #region Commands
        [Command]
        public void UnlockUser()
        {
            Connection.UnlockUser(Id);
            // Writes false to both model and entity. HasChangesInt therefore does not report the
            // unlock as a pending edit.
            Locked = UserEntity.Locked = false;
        }
        public bool CanUnlockUser()
        {
            return Locked;
        }

        /// <summary>
        /// Select a folder to be the new users home dir
        /// </summary>
        [Command]
        public void SelectHomeDirectory()
        {
            var parentWindow = Parent.ParentWindow;
            if (parentWindow == null)
            { return; }

            var fileDialog = new FileDialog("select-homedir");
            using (var model = new OpenFileDialogModel(fileDialog.Window, Connection, true, false))
            {
                model.MultiSelection = false;
                // Opens the dialog at the current home folder by turning its GuidPath into a
                // GotoPath.
                model.GotoItem = GetPath(HomeDirectory);

                if (!FileDialog.Show(parentWindow, fileDialog, model)
                    .GetValueOrDefault())
                { return; }

                var SelItem = model.SelItems.FirstOrDefault();
                if (SelItem == null)
                { return; }

                // Picking a folder stores it. Picking the server item stores null, which
                // HomeDirectoryIsRoot treats as the root. Both clear the missing flag, and any
                // other item type leaves the values unchanged.
                if (SelItem is FolderItem Folder)
                {
                    HomeDirectory = Folder.DataInfo;
                    MissingHomeDirectory = false;
                }
                else if (SelItem is ServerItem)
                {
                    HomeDirectory = null;
                    MissingHomeDirectory = false;
                }
                else
                {
                    Logging.WriteDebug("Worning: Unrecognized item selected.");
                }
            }
        }

        /// <summary>
        /// Check to see if <see cref="SelectHomeDirectory"/> can be invoked.
        /// </summary>
        public bool CanSelectHomeDirectory()
        {
            // Stays disabled while a failed folder lookup leaves the stored value unknown.
            return m_homeDirLoaded && !IsCurrentUser;
        }

        [Command]
        public void InviteUser()
        {
            var parentWindow = Parent.ParentWindow;
            if (parentWindow == null)
            { return; }

            // When CanSaveChanges reports true, the user must save (Yes) or discard by reloading
            // (No) before sending. Cancel aborts the invitation.
            if (CanSaveChanges())
            {
                var result = Message.QuestionCancel(parentWindow, MessageBoxImage.Warning, tr._("Bitte vor dem Versand der Einladungsmail ihre Änderungen speichern."));
                if (result == MessageBoxResult.Yes)
                {
                    SaveChanges();
                }
                else if (result == MessageBoxResult.No)
                {
                    Reload();
                }
                else
                { return; }
            }

            // Asks for confirmation only when a home directory id is stored but the folder could
            // not be found.
            if (HomeDirectory == null && MissingHomeDirectory && Message.Question(parentWindow, tr._("Das zugewiesene Basisverzeichnis für den Benutzer \"{0}\" existiert nicht. Trotzdem fortfahren?", Name))
                != MessageBoxResult.Yes)
            { return; }

            try
            {
                // BgJobs.InviteUser runs inside a progress window with a cancel button. Any
                // exception it raises ends up in the catch below.
                ProgressWrapper.RunJob(parentWindow, tr._("Lade CST-u mit der Nutzerliste und den zur Einladung erforderlichen Angaben.\n" +
                    "Dies kann in Abhängigkeit von den anwesenden Benutzern und Gruppen etwas dauern."), pw => BgJobs.InviteUser(pw, Connection, UserEntity), ProgressWindow.Options.ShowCancelButton);
            }
            catch (Exception e)
            {
                // A ContainerException is unwrapped so the inner exception gets logged instead of
                // the wrapper.
                if(e is  ContainerException)
                {
                    e = e.InnerException;
                }

                Message.ErrorBox(parentWindow, tr._("Beim Versand ist ein Fehler aufgetreten. Nicht alle Benutzer haben ggf. eine Einladung erhalten."));
                Logging.WriteException(e);
            }
        }

        /// <summary>
        /// Check to see if <see cref="InviteUser"/> can be invoked.
        /// </summary>
        public bool CanInviteUser()
        {
            // Invitations need a cloud connection and a user that already exists on the server,
            // since UserEntity is passed along.
            return !IsReadOnly && IsCloudConnection && !IsNewEntity;
        }

        #endregion Commands
        [Command]
        public void UpdateExpirationState()
        {
            // Expiry counts as set only when the entity's date is after the epoch marker. A null
            // UserEntity makes the lifted comparison false.
            ExpiresSet = UserEntity?.Expires > ExpiresDbNullValue;
        }

        /// <summary>
        /// Runs when ExpiresSet changes. Turning it on restores the stored date if there is one,
        /// and otherwise uses tomorrow. For example, an entity holding the epoch marker gets
        /// Expires = today + 1 day.
        /// </summary>
        private void UpdateExpiration()
        {
            if (ExpiresSet)
            {
                if(UserEntity?.Expires > ExpiresDbNullValue)
                {
                    Expires = UserEntity.Expires;
                }
                else
                {
                    Expires = ExpiresMinDate;
                }
            }
            else
            {
                Expires = null;
            }
        }

        /// <summary>
        /// Change password
        /// </summary>
        /// <remarks>Immediately changes password on dms server</remarks>
        internal void ChangePassword()
        {
            // The previous forced flag is kept so it can be restored if the server rejects the
            // change.
            var PwChangeForced = UserEntity.PasswordChangeForced;
            // Changing the password also forces the user to change it at the next login.
            UserEntity.PasswordChangeForced = true;
            UserEntity.Password = NewPassword ?? string.Empty;
            UserEntity.HasPassword = true;
            try
            {
                Connection.ModifyUser(UserEntity);
                // The model's flag is taken from the entity only after the server call succeeded.
                PasswordChangeForced = UserEntity.PasswordChangeForced;
            }
            catch
            {
                UserEntity.PasswordChangeForced = PwChangeForced;
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the clear-text password never stays in the
                // model or the entity.
                NewPassword = string.Empty;
                UserEntity.Password = string.Empty;
                UserEntity.HasPassword = false;
            }
        }

        internal void UpdatePasswordPolicies(IEnumerable<string> policies)
        {
            // The current selection is saved and cleared while the list is rebuilt. It is restored
            // only if the new list still contains it.
            var selPolicy = PasswordPolicyName;
            PasswordPolicyName = null;
            if (PasswordPolicies == null)
            {
                PasswordPolicies = new ObservableCollection<string>();
            }
            else
            {
                PasswordPolicies.Clear();
            }
            foreach (var p in policies)
            {
                // The server's default policy entry is replaced by Config.DefaultShortName, the
                // name the list shows for it.
                if (string.Equals(p, Config.DefaultName))
                {
                    PasswordPolicies.Add(Config.DefaultShortName);
                }
                else
                {
                    PasswordPolicies.Add(p);
                }
            }
            // Example: with "Strict" selected and the new policies "Default" and "Basic", "Strict"
            // is gone, so the selection falls back to the default name.
            if (!string.IsNullOrEmpty(selPolicy) && PasswordPolicies.Contains(selPolicy))
            {
                PasswordPolicyName = selPolicy;
            }
            else
            {
                PasswordPolicyName = Config.DefaultShortName;
            }
            if (UserEntity != null)
            {
                // Keeps the entity in sync. Otherwise HasChangesInt would flag the policy as
                // changed after a forced fallback.
                UserEntity.PasswordPolicyName = PasswordPolicyName;
            }
        }

        private UserManagementUser UserEntity { get; set; }
        /// <summary>
        /// Exposes the typed user entity to the base class. For new users it stays null until
        /// SaveChangesInt has run.
        /// </summary>
        internal override UserManagementEntity Entity => UserEntity;

        #region Private methods
        /// <summary>
        /// True when the home directory is not flagged missing and is either unset or the root
        /// folder. Both cases are saved as no attribute.
        /// </summary>
        private bool HomeDirectoryIsRoot => !MissingHomeDirectory && (HomeDirectory == null || string.Equals(HomeDirectory.Id, Config.RootFolder));

        private GotoPath GetPath(FolderInfo fi)
        {
            var path = new GotoPath();
            path.Server = Connection;
            // Splits the GUID path on backslashes and drops empty pieces, so "\a\b" becomes ["a",
            // "b"]. A null folder gives a null StructurePath.
            path.StructurePath = fi?.GuidPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return path;
        }

        protected override bool HasChangesInt()
        {
            // Users not yet on the server always count as changed, so they can be saved.
            if (IsNewEntity)
            {
                return true;
            }
            if (!string.Equals(DisplayName, UserEntity.DisplayName))
            {
                return true;
            }
            if (!string.Equals(Forename, UserEntity.Forename))
            {
                return true;
            }
            if (!string.Equals(Surname, UserEntity.Surname))
            {
                return true;
            }
            if (!string.Equals(PasswordPolicyName, UserEntity.PasswordPolicyName))
            {
                return true;
            }
            if (PasswordChangeForced != UserEntity.PasswordChangeForced)
            {
                return true;
            }
            if (PasswordChangeDenied != UserEntity.PasswordChangeDenied)
            {
                return true;
            }
            if (Enabled != UserEntity.Enabled)
            {
                return true;
            }
            if (Locked != UserEntity.Locked)
            {
                return true;
            }
            // A set date counts as changed when it differs from the stored one. A cleared date
            // counts as changed only when the server holds a real date after the epoch marker.
            if (Expires.HasValue)
            {
                if (Expires.Value != UserEntity.Expires)
                {
                    return true;
                }
            }
            if(!Expires.HasValue && UserEntity.Expires > ExpiresDbNullValue)
            {
                return true;
            }
            if(!string.Equals(MailAddress, m_mailAddress, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Reports a change when exactly one of the edited folder and the stored id is empty,
            // unless the folder is flagged missing.
            if(!MissingHomeDirectory && (HomeDirectory == null) ^ (string.IsNullOrWhiteSpace(m_homeDir)))
            {
                return true;
            }
            if(HomeDirectory != null && !string.Equals(HomeDirectory.Id, m_homeDir))
            {
                return true;
            }
            // The TwoFactorDisabled attribute holds "False" for an explicit disable. It is decoded
            // the same way as in LoadData so both sides of the comparison agree.
            if (SecondFactorAuthDisabled != (!string.IsNullOrEmpty(GetAttribute(nameof(UserManagementUser.TwoFactorDisabled))) && !UtilityFunctions.ToBool(GetAttribute(nameof(UserManagementUser.TwoFactorDisabled)))))
            {
                return true;
            }
            return base.HasChangesInt();
        }

        protected override bool CanSaveChangesInt()
        {
            // Whitespace-only addresses count as missing, so saving is blocked until a real
            // address is entered.
            if(IsCloudConnection && !IsExternAuth && string.IsNullOrWhiteSpace(MailAddress))
            {
                return false;
            }
            return base.CanSaveChangesInt();
        }

        protected override bool CanDeleteInt()
        {
            if (IsCurrentUser)
            {
                return false;
            }
            return base.CanDeleteInt();
        }

        internal override bool CheckData(out IEnumerable<string> errors)
        {
            bool ok = true;
            var errorList = new List<string>();
            // Every check runs even after a failure, so the user sees all errors at once.
            if (!Regex.IsMatch(Name, Config.UserNamePattern, RegexOptions.IgnoreCase))
            {
                ok = false;
                errorList.Add(tr._("Der Benutzername muss aus 3 bis 22 Zeichen bestehen (A-Z, a-z, 0-9_-.)."));
            }
            // The duplicate check compares Name with the siblings' names using case-sensitive
            // ordinal equality.
            if (Siblings?.OfType<UserAuthEntityModel>().Any(s => string.Equals(Name, s.Name)) == true)
            {
                ok = false;
                errorList.Add(tr._("Der Benutzername \"{0}\" wird bereits verwendet.", Name));
            }
            if (string.IsNullOrEmpty(MailAddress))
            {
                if (MailAddressRequired)
                {
                    errorList.Add(tr._("Für diesen Benutzer wird eine E-Mail-Adresse benötigt."));
                    ok = false;
                }
            }
            else
            {
                try
                {
                    // Only the syntax is checked: the MailAddress constructor throws
                    // FormatException for malformed input.
                    _ = new MailAddress(MailAddress);
                }
                catch (FormatException)
                {
                    errorList.Add(tr._("Die Syntax der eingegebenen E-Mail-Adresse ist ungültig."));
                    ok = false;
                }
            }
            errors = errorList;
            return ok;
        }

        internal override void LoadData()
        {
            if (UserEntity == null)
            { return; }

            // The internal setters leave the "user typed it" flags false for names loaded from the
            // server.
            SetNameInt(Entity.Name);
            SetDisplayNameInt(UserEntity.DisplayName);
            Forename = UserEntity.Forename;
            Surname = UserEntity.Surname;
            PasswordPolicyName = UserEntity.PasswordPolicyName;
            PasswordChangeForced = UserEntity.PasswordChangeForced;
            PasswordChangeDenied = UserEntity.PasswordChangeDenied;
            Enabled = UserEntity.Enabled;
            Locked = UserEntity.Locked;

            if (UserEntity.Expires > ExpiresDbNullValue)
            {
                Expires = UserEntity.Expires;
            }
            else
            {
                Expires = null;
            }
            // Derives ExpiresSet from the entity after Expires is filled. For an entity with a
            // real date, UpdateExpiration then writes the same date again.
            UpdateExpirationState();
            // Sets the edited value and the comparison snapshot together, so a freshly loaded user
            // shows no mail change.
            MailAddress = m_mailAddress = GetAttribute(nameof(MailAddress));
            HomeDirectory = LoadHomeDirInfo();
            // Missing only when an id is stored, the lookup did not throw, and it still returned
            // no folder. A failed lookup is not treated as missing.
            MissingHomeDirectory = !string.IsNullOrEmpty(m_homeDir) && m_homeDirLoaded && (HomeDirectory == null);
            // The attribute has to be present and not convert to true for the explicit disable to
            // apply. Null or an empty value means "not explicitly disabled".
            SecondFactorAuthDisabled = !string.IsNullOrEmpty(GetAttribute(nameof(UserManagementUser.TwoFactorDisabled))) && !UtilityFunctions.ToBool(GetAttribute(nameof(UserManagementUser.TwoFactorDisabled)));
            base.LoadData();
        }

        private FolderInfo LoadHomeDirInfo()
        {
            FolderInfo HomeDir = null;
            var dataLoaded = true;
            var HomeDirId = GetAttribute(nameof(HomeDirectory));
            if (!string.IsNullOrEmpty(HomeDirId))
            {
                try
                {
                    // Any exception from the lookup is logged and turned into m_homeDirLoaded =
                    // false instead of being passed on.
                    HomeDir = Connection.GetFolder(HomeDirId);
                }
                catch (Exception e)
                {
                    Logging.WriteError("Failed to get homedir info.", e);
                    dataLoaded = false;
                }
            }
            m_homeDir = HomeDirId;
            m_homeDirLoaded = dataLoaded;
            return HomeDir;
        }

        protected override void SaveChangesInt()
        {
            // A fresh entity is built from the edited properties instead of changing UserEntity.
            // The old entity stays unchanged until the server call succeeds and the new one
            // replaces it.
            var user = new UserManagementUser();

            if (Entity != null)
            {
                user.Id = Entity.Id;
            }
            user.Name = Name.TrimEnd();
            user.Description = Description;
            // Custom ids with a SourceName are kept from the stored entity, and the ids edited in
            // the model are added after them.
            user.CustomIds = Entity?.CustomIds?.Any() == true
                ? Entity.CustomIds.Where(a => !string.IsNullOrEmpty(a.SourceName)).Concat(CustomIds.Select(a => a.ToServerType())).ToArray()
                : CustomIds.Select(a => a.ToServerType()).ToArray();
            user.ParentGroups = ParentGroups?.Select(a => a.Id)?.ToArray() ?? Array.Empty<string>();
            user.DisplayName = DisplayName;
            user.Forename = Forename;
            user.Surname = Surname;
            user.PasswordPolicyName = PasswordPolicyName;
            user.PasswordChangeForced = PasswordChangeForced;
            user.PasswordChangeDenied = PasswordChangeDenied;
            user.Enabled = Enabled;
            user.Locked = Locked;
            if (Expires.HasValue)
            {
                user.Expires = Expires.Value;
            }
            else
            {
                user.Expires = ExpiresDbNullValue;
            }
            // Starts from a copy of all existing attributes, so attributes this model does not
            // edit are sent back unchanged.
            user.EntityAttributes = new Dictionary<string, string>();
            if (Entity?.EntityAttributes?.Any() == true)
            {
                foreach (var att in Entity.EntityAttributes)
                {
                    user.EntityAttributes.Add(att.Key, att.Value);
                }
            }

            SaveMailAddress(user);

            // set two factor state
            string TwoFactorDisabled = null;
            // Stores "False" for explicitly disabled, "True" for explicitly enabled, and null
            // otherwise, meaning inherited.
            if (SecondFactorAuthDisabled)
            {
                TwoFactorDisabled = bool.FalseString;
            }
            else if (SecondFactorAuthEnabled)
            {
                TwoFactorDisabled = bool.TrueString;
            }
            user.EntityAttributes[nameof(UserManagementUser.TwoFactorDisabled)] = TwoFactorDisabled;

            // HomeDirectoryIsRoot already requires the missing flag to be false. So the attribute
            // is written whenever the folder is not flagged missing, and a missing folder keeps
            // its stored id.
            if (!MissingHomeDirectory || HomeDirectoryIsRoot)
            {
                SaveHomeDirectory(user);
            }

            if (IsNewEntity)
            {
                user.Password = NewPassword ?? string.Empty;
                // New users are created with the entered password and receive their server id from
                // the call. The password is then cleared from the model.
                user.Id = Connection.CreateUser(user);
                NewPassword = string.Empty;
            }
            else
            {
                Connection.ModifyUser(user);
            }
            PropagateChanges(user);

            // The saved object becomes the new baseline for later change checks.
            UserEntity = user;
        }

        private void SaveMailAddress(UserManagementUser usr)
        {
            SetAttribute(usr, nameof(MailAddress), MailAddress);
            // Updates the snapshot so HasChangesInt sees no mail change after saving.
            m_mailAddress = MailAddress;
        }

        private void SaveHomeDirectory(UserManagementUser usr)
        {
            // The root folder and "no folder" are both stored as a null attribute. The snapshot
            // keeps the actual id, or an empty string when there is none.
            SetAttribute(usr, nameof(HomeDirectory), HomeDirectoryIsRoot ? null : HomeDirectory?.Id);
            m_homeDir = HomeDirectory?.Id ?? string.Empty;
            m_homeDirLoaded=true;
        }

        internal override void PropagateDeletion()
        {
            // A user that was never saved is in no server group lists, so there is nothing to
            // update.
            if (IsNewEntity)
            { return; }

            foreach (var parTreeNode in Entity.ParentGroups ?? Array.Empty<string>())
            {

                // Finds each parent group's model and removes this user's id from its ChildUsers.
                // This keeps the locally held group entities consistent with the deletion.
                var group = GetSibling(parTreeNode).Entity as UserManagementGroup;
                if(group?.ChildUsers?.Contains(Entity.Id) == true)
                {
                    var users = group.ChildUsers.ToList();
                    users.Remove(Entity.Id);
                    group.ChildUsers = users.ToArray();
                }
            }
        }
        #endregion

    }
}
