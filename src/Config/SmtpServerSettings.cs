/*
 * Holds the editable state of one SMTP server profile for a settings UI: server address, basic
 * credentials or Office 365 OAuth client credentials, sender identity, and an S/MIME certificate
 * and private key. UpdateData fills the bindable properties from an SmtpConnectionConfiguration,
 * and ToConnData builds a new configuration from them for saving. The properties are stored
 * through the base class's GetValue/SetValue. After each load, SaveState copies the current values
 * into private snapshot fields, and CompareState checks the live values against that snapshot.
 * Secrets loaded from the server appear as an eight-dot placeholder and are only sent back once
 * the user replaces them. A string-to-Visibility converter is included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelnoTec.Common;
using System.Windows.Data;
using System.Windows.Forms;
using MelnoTec.Common.WPF.Logic;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm.Native;
using Microsoft.Win32;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using System.Windows.Threading;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm.DataAnnotations;
using System.Windows;
using Point = System.Windows.Point;


namespace TorroNix.Config
{
    /// <summary>
    /// View model for a single SMTP profile that sits under a MailSettingsModel parent. Certificate
    /// generation, PEM export and test mails are delegated to that parent.
    /// </summary>
    internal class SmtpServerSettings : MailServerSettings
    {
        /// <summary>
        /// Snapshot of the basic and server values taken by SaveState. CompareState checks the live
        /// properties against these fields.
        /// </summary>
        private string m_lastUrl;
        private int? m_lastPort;
        private bool m_lastUseSsl;
        private string m_lastUserName;
        private string m_lastPassword;
        private bool m_lastPasswordAltered;
        private string m_lastSenderDisplayName;
        private string m_lastSenderAddress;

        /// <summary>
        /// Snapshot of the OAuth values taken by SaveState. The client secret is only compared
        /// against its snapshot when SecretAltered is set.
        /// </summary>
        private string _ouathClientId;
        private string _ouathClientSecret;
        private bool _lastOuathClientSecretAltered;
        private string _ouathTenantId;

        /// <summary>
        /// Auth type at the last SaveState, so that switching between basic, client secret and
        /// client certificate counts as an unsaved change.
        /// </summary>
        private AuthType _authType;

        /// <summary>
        /// fromServer marks a profile that already exists on the server. For such a profile the
        /// password and client secret start as an eight-character placeholder with the altered
        /// flags cleared, so ToConnData will not send the placeholder back. A new profile starts
        /// with the altered flags set, so whatever the user types is sent. AuthType is assigned
        /// last. Because it is Basic here, the setter does not pre-fill an Office 365 host.
        /// </summary>
        public SmtpServerSettings(MailSettingsModel parent, string name, bool fromServer = false) : base(parent, name, fromServer)
        {
            Port = 25;
            ShowPasswordInClear = false;
            PasswordAltered = !fromServer;
            SecretAltered = !fromServer;
            Password = fromServer ? new string('●', 8) : string.Empty;
            OAuthClientSecret = fromServer ? new string('●', 8) : string.Empty;
            DisplayName = CreateDisplayName();
            HidePassword = IsReadOnly;
            AuthType = AuthType.Basic;
        }

        /// <summary>
        /// Initializes mail server settings based on an existing server profile.
        /// </summary>
        /// <remarks>
        /// Loads values/metadata from the specified <see cref="SmtpConnectionConfiguration"/> and calls derived
        /// constructor overload. For details see corresponding overload of base class.
        /// </remarks>
        public SmtpServerSettings(MailSettingsModel parent, SmtpConnectionConfiguration scc) : this(parent, scc?.Name ?? string.Empty, true)
        {
            // UpdateData overwrites the defaults set by the chained constructor and ends with
            // SaveState, so a freshly loaded profile starts without changes.
            UpdateData(scc);
        }


        /// <summary>
        /// Updates all data
        /// </summary>
        /// <param name="scc">New SMTP Connection config</param>
        public void UpdateData(SmtpConnectionConfiguration scc)
        {
            // A missing or whitespace-only display name from the configuration falls back to
            // CreateDisplayName, which is the same name the constructor used.
            DisplayName = !string.IsNullOrWhiteSpace(scc?.DisplayName) ? scc.DisplayName : CreateDisplayName();

            // This block runs before the OAuth block on purpose. The AuthType setter only fills in
            // the Office 365 host when Url is empty, so a Url loaded here is kept. When Server is
            // null, Url is cleared and an OAuth profile then receives smtp.office365.com:587.
            if (scc?.Server != null)
            {
                Url = scc.Server.Url;
                Port = scc.Server.Port;
                UseSsl = scc.Server.UseSsl;
            }
            else
            {
                Url = string.Empty;
                // A null port is written back as 0 by ToConnData.
                Port = null;
                UseSsl = false;
            }

            // The sender fields set here are replaced by the OAuth sender fields below when OAuth
            // client credentials are present.
            if (scc?.User != null)
            {
                UserName = scc.User.UserName;
                SenderDisplayName = scc.User.SenderDisplayName;
                SenderAddress = scc.User.SenderAddress;
            }
            else
            {
                UserName = string.Empty;
                SenderDisplayName = string.Empty;
                SenderAddress = string.Empty;
            }

            // ClientSecretSet chooses between the two OAuth modes. For example, a configuration
            // with ClientSecretSet true loads as Office365ClientSecret, and one with false loads
            // as Office365ClientCert. OAuthClientSecret is not touched in this branch, so the
            // constructor's placeholder stays in place.
            if (scc?.OAuth != null && scc.OAuth.ClientCredentials != null)
            {
                AuthType = scc.OAuth.ClientCredentials.ClientSecretSet ? AuthType.Office365ClientSecret : AuthType.Office365ClientCert;
                OAuthTenantId = scc.OAuth.ClientCredentials.TenantId;
                OAuthClientId = scc.OAuth.ClientCredentials.ClientId;
                SenderAddress = scc.OAuth.SenderAddress;
                SenderDisplayName = scc.OAuth.SenderDisplayName;
                OAuthClientCertificatePem = scc.OAuth.ClientCredentials.CertificatePem;
            }
            else
            {
                // Without OAuth client credentials the profile is basic auth. All OAuth fields are
                // cleared, including the placeholder secret.
                AuthType = AuthType.Basic;
                OAuthTenantId = string.Empty;
                OAuthClientId = string.Empty;
                OAuthClientSecret = string.Empty;

                // Keeps the sender values taken from the User section and only turns null into an
                // empty string.
                SenderAddress = SenderAddress ?? string.Empty;
                SenderDisplayName = SenderDisplayName ?? string.Empty;
                

                OAuthClientCertificatePem = string.Empty;
            }
            // The password box is hidden for read-only profiles and for both OAuth modes, which
            // use no password.
            HidePassword = IsReadOnly || !UseBasicAuth;
            
            // S/MIME metadata is copied as delivered. The two Set flags default to false when
            // there is no S/MIME section.
            SMimeCertPem = scc?.SMime?.CertPem;
            SMimePrivateKeyPem = scc?.SMime?.PrivateKeyPem;
            SMimeThumbprint = scc?.SMime?.Thumbprint;
            SMimeNotAfter = scc?.SMime?.NotAfter;
            SMimeSubject = scc?.SMime?.Subject;
            SMimeCertPemSet = scc?.SMime?.CertKeyPemSet ?? false;
            SMimePrivateKeyPemSet = scc?.SMime?.PrivateKeyPemSet ?? false;

            // The loaded values become the baseline that CompareState measures edits against.
            SaveState();
       }

        public AuthType AuthType
        {
            get => GetValue<AuthType>();
            set
            {
                SetValue(value); //Saved immediately
                // Choosing an OAuth mode on a profile with no host pre-fills the Office 365 SMTP
                // endpoint with port 587. An existing Url and Port are left alone.
                if (value == AuthType.Office365ClientSecret || value == AuthType.Office365ClientCert)
                {
                    if (string.IsNullOrEmpty(Url))
                    {
                        Url = "smtp.office365.com";
                        Port = 587;
                    }
                }
            }
        }

        public bool HasOAuthPermission
        {
            get => GetValue<bool>();
            set => SetValue(value); 
        }

        public bool HasSMime
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Works like a radio button. Setting it to false does nothing, and setting it to true
        /// switches to Basic and shows the password again. The listed properties are computed from
        /// AuthType, so they are notified by name here.
        /// </summary>
        public bool UseBasicAuth
        {
            get => AuthType == AuthType.Basic;
            set
            {
                if (value && AuthType != AuthType.Basic)
                {
                    AuthType = AuthType.Basic;
                    HidePassword = false;
                    RaisePropertiesChanged(nameof(UseClientCert),
                        nameof(ManageCertificateVisible),
                        nameof(UseClientSecret),
                        nameof(NullTextSMime),
                        nameof(AuthType));
                }
            }
        }

        /// <summary>
        /// Radio-button switch to client-secret OAuth. It hides the password and notifies the same
        /// computed properties as UseBasicAuth.
        /// </summary>
        public bool UseClientSecret
        {
            get => AuthType == AuthType.Office365ClientSecret;
            set
            {
                if (value && AuthType != AuthType.Office365ClientSecret)
                {
                    AuthType = AuthType.Office365ClientSecret;
                    HidePassword = true;
                    RaisePropertiesChanged(nameof(UseClientCert),
                        nameof(ManageCertificateVisible),
                        nameof(UseClientSecret),
                        nameof(NullTextSMime),
                        nameof(AuthType));
                 }
            }
        }

        /// <summary>
        /// Radio-button switch to client-certificate OAuth. ManageCertificateVisible is notified
        /// because it depends on this mode and on the stored certificate PEM.
        /// </summary>
        public bool UseClientCert
        {
            get => AuthType == AuthType.Office365ClientCert;
            set
            {
                if (value && AuthType != AuthType.Office365ClientCert)
                {
                    AuthType = AuthType.Office365ClientCert;
                    HidePassword = true;
                    RaisePropertiesChanged(nameof(UseClientCert),
                        nameof(ManageCertificateVisible),
                        nameof(UseClientSecret),
                        nameof(NullTextSMime),
                        nameof(AuthType));
                }
            }
        }

        public string Url
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public int? Port
        {
            get => GetValue<int?>();
            set => SetValue(value);
        }

        public bool UseSsl
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public string UserName
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Password
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Inverted version of ShowPassword as this works well with a BooleanToVisibilityConverter and can thus be bound to a CheckBox or <see cref="DXPasswordBox"/>
        /// </summary>
        public bool HidePassword
        {
            get => GetValue<bool>();
            // A read-only profile always stores true here, whatever value is assigned.
            set => SetValue(value || IsReadOnly);
        }

        public string SenderDisplayName
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string SenderAddress
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// False means Password still holds the server placeholder. In that case ToConnData sends
        /// an empty password with PasswordSet false, and CompareState ignores the password text.
        /// </summary>
        public bool PasswordAltered
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Plays the same role for OAuthClientSecret as PasswordAltered does for Password.
        /// </summary>
        public bool SecretAltered
        {
            get => GetValue<bool>(); 
            set => SetValue(value);
        }

        public bool ShowPasswordInClear
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public string OAuthClientId
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string OAuthClientSecret
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string OAuthClientCertificatePem
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string OAuthTenantId
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string SMimeCertPem
        {
            get => GetValue<string>();
            set
            {
                // NullTextSMime is only re-notified when SetValue reports that the value actually
                // changed.
                if (SetValue(value))
                {
                    RaisePropertiesChanged(nameof(NullTextSMime));
                }
            }
        }

        public string SMimePrivateKeyPem
        {
            get => GetValue<string>();
            set
            {
                if (SetValue(value))
                {
                    RaisePropertiesChanged(nameof(NullTextSMime));
                }
            }
        }

        /// <summary>
        /// True when a certificate exists, either already on the server or newly selected. Changes
        /// are passed on to the computed SMimeSet.
        /// </summary>
        public bool SMimeCertPemSet
        {
            get => GetValue<bool>();
            set
            {
                if (SetValue(value))
                {
                    RaisePropertyChanged(nameof(SMimeSet));
                }
            }
        }

        /// <summary>
        /// True once the user has selected or reset a certificate in this session. ToConnData sends
        /// it as CertKeyPemSet, and CompareState treats it as a pending change.
        /// </summary>
        public bool SMimeCertPemChanged
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool SMimePrivateKeyPemSet
        {
            get => GetValue<bool>();
            set
            {
                if (SetValue(value))
                {
                    RaisePropertyChanged(nameof(SMimeSet));
                }
            }
        }

        /// <summary>
        /// Computed property. It is refreshed through the notifications raised by the two Set
        /// flags.
        /// </summary>
        public bool SMimeSet => SMimePrivateKeyPemSet || SMimeCertPemSet;

        public bool SMimePrivateKeyPemChanged
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public string SMimeThumbprint
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string SMimeSubject
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public DateTime? SMimeNotAfter
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }

        /// <summary>
        /// Returns one of three states. "Selected" means a certificate was chosen in this session,
        /// "Already set" means one exists on the server and is unchanged, and "Not set" means there
        /// is none. For example, after ResetCert the Set flag is false, so the result is "Not set"
        /// even though Changed is true.
        /// </summary>
        public string SMimeCertMessage
        {
            get
            {
                if (SMimeCertPemSet)
                {
                    if (this.SMimeCertPemChanged)
                    {
                        return MelnoTec.Common.tr._("Selected");
                    }

                    return tr._("Already set");
                }

                return tr._("Not set");
            } 
        }

        public string SMimePrivateKeyMessage
        {
            get
            {
                if (this.SMimePrivateKeyPemSet)
                {
                    if (SMimePrivateKeyPemChanged)
                    {
                        return MelnoTec.Common.tr._("Selected");
                    }
                    return tr._("Already set");
                }

                return tr._("Not set");
            }
        }

        public string EmptyCert
        {
            get { return tr._("No Certificate found"); }
        }

        /// <summary>
        /// Placeholder text for the metadata fields. It is non-empty only when the user changed
        /// either PEM and at least one of them is still present. If the user reset both, the result
        /// is empty.
        /// </summary>
        public string NullTextSMime
        {
            get
            {
                if (SMimePrivateKeyPemChanged || SMimeCertPemChanged)
                {
                    if (SMimePrivateKeyPemSet || SMimeCertPemSet)
                    {
                        return tr._("No metadata because you changed the S/MIME certificate");
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// The certificate tools are shown only in client-certificate mode and only when a
        /// certificate PEM is present.
        /// </summary>
        public bool ManageCertificateVisible => !string.IsNullOrEmpty(OAuthClientCertificatePem) && UseClientCert;

        [Command(CanExecuteMethodName = nameof(CanGenerateCertificate))]
        public void GenerateCertificate()
        {
            // The parent generates the certificate and receives this profile as the target.
            Parent.GenerateCertificate(this);
        }

        public bool CanGenerateCertificate()
        {
            // Only offered for a client-certificate profile that exists on the server and has no
            // unsaved edits.
            return UseClientCert && FromServer && !HasChanges;
        }

        /// <summary>
        /// Resolved through the base class's GetService. SelectPem casts it to IParentWindow to
        /// show its error message.
        /// </summary>
        private ISMEHelperService HelperService => GetService<ISMEHelperService>();




        [Command]
        public void SaveCertificate()
        {
            // Exports OAuthClientCertificatePem to a user-chosen .pem file through the parent.
            // Cancelling the dialog writes nothing, and CanSaveCertificate decides when the
            // command is offered.
            var fileDialog = new System.Windows.Forms.SaveFileDialog();
            fileDialog.Filter = "Certificate File(*.pem)|*.pem";
            fileDialog.RestoreDirectory = true;
            fileDialog.OverwritePrompt = true;
            fileDialog.Title = tr._("Save certificate as...");

            if (fileDialog.ShowDialog() != WinFormsDialogResult.OK)
                return;

            string fileName = fileDialog.FileName;
            Parent.CreatePemFile(fileName, this.OAuthClientCertificatePem);
        }

        [Command]
        public void SelectCert()
        {
            // On a successful read, the file text becomes the new certificate. The Set flag
            // follows the content, so an empty file leaves it false while Changed is still true.
            // The old subject, thumbprint and expiry are cleared because they described the
            // previous certificate.
            if (this.SelectPem(out var certPem))
            {
                this.SMimeCertPem = certPem;
                this.SMimeCertPemChanged = true;
                this.SMimeCertPemSet = !string.IsNullOrEmpty(this.SMimeCertPem);
                ClearSmimeMetadata();
                this.RaisePropertiesChanged(nameof(SMimeCertMessage), nameof(NullTextSMime));
            }
        }

        [Command]
        public void ResetCert()
        {
            // Marks a removal. Changed becomes true with a null PEM, so ToConnData sends
            // CertKeyPemSet true with no certificate.
            this.SMimeCertPem = null;
            this.SMimeCertPemChanged = true;
            this.SMimeCertPemSet = false;
            ClearSmimeMetadata();

            this.RaisePropertiesChanged(nameof(SMimeCertMessage), nameof(NullTextSMime));
        }

        public bool CanResetCert()
        {
            return SMimeCertPemSet;
        }

        [Command]
        public void SelectPrivateKey()
        {
            // Mirrors SelectCert for the private key, including clearing the metadata of the
            // previous certificate.
            if (this.SelectPem(out var privateKeyPem))
            {
                this.SMimePrivateKeyPem = privateKeyPem;
                this.SMimePrivateKeyPemChanged = true;
                this.SMimePrivateKeyPemSet = !string.IsNullOrEmpty(this.SMimePrivateKeyPem);
                ClearSmimeMetadata();
                this.RaisePropertiesChanged(nameof(SMimePrivateKeyMessage), nameof(NullTextSMime));
            }
        }

        [Command]
        public void ResetPrivateKey()
        {
            // Mirrors ResetCert for the private key, so ToConnData sends PrivateKeyPemSet true
            // with a null key.
            this.SMimePrivateKeyPem = null;
            this.SMimePrivateKeyPemChanged = true;
            this.SMimePrivateKeyPemSet = false;
            ClearSmimeMetadata();

            this.RaisePropertiesChanged(nameof(SMimePrivateKeyMessage), nameof(NullTextSMime));
        }

        /// <summary>
        /// Returns true with the file text only when the user picked a file and it was read.
        /// Cancelling, a file that is gone, or a read exception all return false with null. A read
        /// error is only logged, while a missing file is shown to the user.
        /// </summary>
        private bool SelectPem(out string result)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();

            
            fileDialog.Filter = tr._("Supported files") + "|*.pem" +
                                "|" + tr._("All files") + "|*";
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            
            if (fileDialog.ShowDialog().GetValueOrDefault())
            {
                var filePath = fileDialog.FileName;

                // CheckFileExists is checked when the dialog closes, but the file can still
                // disappear before it is read, so it is checked again here.
                if (!File.Exists(filePath))
                {
                    var errorDialog = (IParentWindow)HelperService;
                    errorDialog.ShowMessage(
                        tr._($"File {filePath} not found"),
                        tr._($"Opening file failed"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information,
                        MessageBoxResult.None);
                }
                else
                {
                    try
                    {
                        result = File.ReadAllText(filePath);
                        return true;
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                    }
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Subject, thumbprint and expiry come from the server for the stored certificate and no
        /// longer apply once either PEM changes.
        /// </summary>
        private void ClearSmimeMetadata()
        {
            this.SMimeSubject = null;
            this.SMimeThumbprint = null;
            this.SMimeNotAfter = null;
            this.RaisePropertyChanged(nameof(NullTextSMime));
        }
        public bool CanResetPrivateKey()
        {
            return SMimePrivateKeyPemSet;
        }

        public bool CanSaveCertificate()
        {
            // Export is only offered for a saved server profile with no pending edits that
            // actually holds a certificate PEM.
            return !HasChanges && FromServer && !string.IsNullOrEmpty(OAuthClientCertificatePem);
        }

        [Command]
        public void SendTestMail()
        {
            Parent.SendTestMail(this);
        }

        public bool CanSendTestMail()
        {
            // Requires a saved, valid profile without unsaved edits, so the parent's test uses
            // what is stored on the server.
            return FromServer && IsValid && !HasChanges;
        }

        /// <summary>
        /// Called when the user starts editing the secret. The first call replaces the placeholder
        /// with null and marks the secret as altered. Later calls return early so typed text is
        /// kept.
        /// </summary>
        [Command]
        public void DisableSecretPlaceholder()
        {
            if (SecretAltered)
                return;

            OAuthClientSecret = null;
            SecretAltered = true;
        }

        /// <summary>
        /// Does the same for the basic password. After it runs, the typed password is sent by
        /// ToConnData and compared by CompareState.
        /// </summary>
        [Command]
        public void DisablePlaceholder()
        {
            if (PasswordAltered)
                return;

            Password = null;
            PasswordAltered = true;
        }

        /// <summary>
        /// A host and a sender address are always required. Both OAuth modes also need a tenant ID
        /// and a client ID, and only client-secret mode needs a secret. An untouched loaded secret
        /// still holds the eight-dot placeholder, which is not empty, so it passes.
        /// Client-certificate mode needs no secret. The base class's checks run last.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Url))
                    return false;
                if (string.IsNullOrWhiteSpace(SenderAddress))
                    return false;

                if (AuthType != AuthType.Basic)
                {
                    if (string.IsNullOrEmpty(OAuthTenantId))
                    {
                        return false;
                    }

                    if (string.IsNullOrEmpty(OAuthClientId))
                    {
                        return false;
                    }
                }

                if (AuthType == AuthType.Office365ClientSecret)
                {
                    if (string.IsNullOrEmpty(OAuthClientSecret))
                    {
                        return false;
                    }

                }

                return base.IsValid;
            }
        }

        /// <returns>True if the settings are unchanged.</returns>
        protected override bool CompareState()
        {
            // Each check returns false, meaning the profile has unsaved changes, as soon as one
            // value differs from the snapshot taken by SaveState.
            if (!UtilityFunctions.NullEmptyEquals(Url, m_lastUrl))
                return false;

            if (Port != m_lastPort)
                return false;

            if (UseSsl != m_lastUseSsl)
                return false;

            if (!UtilityFunctions.NullEmptyEquals(UserName, m_lastUserName))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(SenderDisplayName, m_lastSenderDisplayName))
                return false;
            if (!UtilityFunctions.NullEmptyEquals(SenderAddress, m_lastSenderAddress))
                return false;

            // The S/MIME Changed flags are not part of the snapshot. Any selection or reset made
            // after loading counts as a change on its own.
            if (SMimePrivateKeyPemChanged)
                return false;

            if (SMimeCertPemChanged)
                return false;

            if (PasswordAltered != m_lastPasswordAltered)
                return false;

            // The password text only matters once it has been altered. An unaltered placeholder
            // never differs.
            if (PasswordAltered &&!UtilityFunctions.NullEmptyEquals(Password, m_lastPassword))
                return false;

            if (AuthType != _authType)
                return false;

            // Starting to edit the secret counts as a change even before anything is typed,
            // because SecretAltered then differs from its snapshot.
            if (SecretAltered != _lastOuathClientSecretAltered)
                return false;

            if(!UtilityFunctions.NullEmptyEquals(OAuthClientId, _ouathClientId))
                return false;

            if (SecretAltered && !UtilityFunctions.NullEmptyEquals(OAuthClientSecret, _ouathClientSecret))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(OAuthTenantId, _ouathTenantId))
                return false;

            return base.CompareState();
        }

        /// <summary>
        /// Saves the current (unchanged) settings state.
        /// </summary>
        protected override void SaveState()
        {
            // Copies the values that CompareState checks. The base class keeps its own part of the
            // state.
            m_lastUrl = Url;
            m_lastPort = Port;
            m_lastUseSsl = UseSsl;
            m_lastUserName = UserName;
            m_lastPassword = Password;
            m_lastPasswordAltered = PasswordAltered;
            m_lastSenderDisplayName = SenderDisplayName;
            m_lastSenderAddress = SenderAddress;

            _authType = AuthType;
            _ouathClientId = OAuthClientId;
            _ouathClientSecret = OAuthClientSecret;
            _lastOuathClientSecretAltered = SecretAltered;
            _ouathTenantId = OAuthTenantId;

            base.SaveState();
        }

        /// <returns>The SMTP config to save.</returns>
        /// <remarks>NOTE: If UserName is empty then an anonymous SMTP server is configured.</remarks>
        public SmtpConnectionConfiguration ToConnData()
        {
            // Builds a new configuration from the current values. It is not linked to the one
            // passed to UpdateData.
            var result = new SmtpConnectionConfiguration
            {
                DisplayName = DisplayName,
                Name = Name
            };
               
            result.Server = new SmtpServerConfiguration
            {
                Url = Url,
                Port = Port ?? 0,
                UseSsl = UseSsl
            };

            // Fills only the section that belongs to the active auth type and gives the other
            // section an empty object.
            switch (AuthType)
            {
                case AuthType.Basic:
                    // For example, a loaded profile whose password was never touched is saved with
                    // Password empty and PasswordSet false, so the placeholder dots are never
                    // stored.
                    result.User = new SmtpUserConfiguration
                    {
                        UserName = UserName,
                        Password = PasswordAltered ? Password : string.Empty,
                        PasswordSet = PasswordAltered,
                        SenderDisplayName = SenderDisplayName,
                        SenderAddress = SenderAddress
                    };

                    result.OAuth = new SmtpOAuthConfiguration();

                    break;
                case AuthType.Office365ClientSecret:
                    // In OAuth modes the sender identity goes into the OAuth section, and the User
                    // section stays empty.
                    result.User = new SmtpUserConfiguration();
                    result.OAuth = new SmtpOAuthConfiguration
                    {
                        ClientCredentials = new SmtpOAuthClientCredentialsConfiguration
                        {
                           ClientId = OAuthClientId,
                           ClientSecret = SecretAltered ? OAuthClientSecret : string.Empty,
                           ClientSecretSet = SecretAltered,
                           CertificatePem = string.Empty,
                           TenantId = OAuthTenantId
                        },
                        SenderAddress = this.SenderAddress,
                        SenderDisplayName = this.SenderDisplayName
                    };
                    break;
                case AuthType.Office365ClientCert:
                    result.User = new SmtpUserConfiguration();
                    result.OAuth = new SmtpOAuthConfiguration
                    {
                        ClientCredentials = new SmtpOAuthClientCredentialsConfiguration
                        {
                            ClientId = OAuthClientId,
                            ClientSecret = string.Empty,
                            ClientSecretSet = true,
                            CertificatePem = OAuthClientCertificatePem,
                            TenantId = OAuthTenantId
                        },
                        SenderAddress = SenderAddress,
                        SenderDisplayName = SenderDisplayName
                    };
                    break;
                default:
                    break;
            }

            // The Set flags carry the session's Changed flags. An S/MIME section that was left
            // untouched is sent with both false alongside whatever PEM text was loaded.
            result.SMime = new SMIMECertificate
            {
                CertPem = this.SMimeCertPem,
                PrivateKeyPem = this.SMimePrivateKeyPem,
                CertKeyPemSet = this.SMimeCertPemChanged,
                PrivateKeyPemSet = this.SMimePrivateKeyPemChanged
            };

            return result;
        }

        public override int GetHashCode()
        {
            // Joins ten of the values with semicolons and hashes that string. Two profiles with
            // the same values in these fields get the same hash.
            return string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9}", 
                Url, 
                Port, 
                UserName, 
                Password, 
                OAuthClientId, 
                OAuthTenantId, 
                OAuthClientSecret, 
                OAuthClientCertificatePem,
                SMimeCertPem, 
                SMimePrivateKeyPem).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // The base comparison runs first. After that the check is field by field and returns
            // false on the first difference.
            if (!base.Equals(obj))
                return false;

            var lhs = obj as SmtpServerSettings;
            if (lhs == null)
                return false;

            if (!UtilityFunctions.NullEmptyEquals(Url, lhs.Url))
                return false;

            if (Port != lhs.Port)
                return false;

            if (UseSsl != lhs.UseSsl)
                return false;

            if (!UtilityFunctions.NullEmptyEquals(UserName, lhs.UserName))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(Password, lhs.Password))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(SenderDisplayName, lhs.SenderDisplayName))
                return false;
            if (!UtilityFunctions.NullEmptyEquals(SenderAddress, lhs.SenderAddress))
                return false;


            if (!UtilityFunctions.NullEmptyEquals(OAuthClientId, lhs.OAuthClientId))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(OAuthTenantId, lhs.OAuthTenantId))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(OAuthClientSecret, lhs.OAuthClientSecret))
                return false;
            
            if (!UtilityFunctions.NullEmptyEquals(OAuthClientCertificatePem, lhs.OAuthClientCertificatePem))
                return false;

            if (!UtilityFunctions.NullEmptyEquals(SMimePrivateKeyPem, lhs.SMimePrivateKeyPem))
                return false;
            if (!UtilityFunctions.NullEmptyEquals(SMimeCertPem, lhs.SMimeCertPem))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Binding converter that shows an element only when the bound value is non-null and its
    /// ToString() result is non-empty.
    /// </summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For example, null and "" give Collapsed, while "abc" gives Visible.
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way converter: ConvertBack always returns null.
            return null;
        }
    }
}
