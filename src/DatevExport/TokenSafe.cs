/*
 * Holds an OAuth access and refresh token pair in memory, encrypted with Windows DPAPI for the
 * current user, along with their expiry times and the time the user authenticated. SetToken
 * encrypts both strings and records the expiries, and the getters decrypt on demand. DeleteTokens
 * wipes everything, and both methods raise TokenChangedEvent so listeners can react. Disposing
 * tries to revoke both tokens at the DATEV service.
 */
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TorroNix.DatevExport
{
    internal class TokenSafe : Singleton<TokenSafe>, ITokenSafe, IDisposable
    {

        private byte [] m_accessToken;
        private byte[] m_refreshToken;
        private DateTime? m_refreshExpireDate;
        private DateTime? m_accessExpireDate;
        public DateTime? AuthenticationDate;

        /// <summary>
        /// Returns the refresh-token expiry, not the access-token expiry, so it gives the same
        /// value as GetRefreshExpiration.
        /// </summary>
        public DateTime? ExpirationDate
        {
            get { return m_refreshExpireDate; }
        }
        public event EventHandler TokenChangedEvent;
        /// <summary>
        /// Encrypts with DPAPI bound to the current Windows user and the shared entropy bytes. A
        /// CryptographicException is logged and becomes a null result, which SetToken stores
        /// unchanged.
        /// </summary>
        public byte[] Protect(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, m_additionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ce)
            {
                Logging.WriteDebug("protection failed: " + ce.Message);
                return null;
            }
        }

        /// <summary>
        /// Reverses Protect, but only for the same Windows user and the same entropy bytes used
        /// when encrypting; otherwise it logs and returns null.
        /// </summary>
        public byte[] Unprotect(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, m_additionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ce)
            {
                Logging.WriteDebug("encryption failed: " + ce.Message);
                return null;
            }
        }

        /// <summary>
        /// The first value wins: later calls are ignored until DeleteTokens resets
        /// AuthenticationDate to null, so token refreshes never move the login time.
        /// </summary>
        public void SetAuthentificationDate(DateTime? authTime)
        {
            if (!AuthenticationDate.HasValue)
            {
                AuthenticationDate = authTime;
            }
        }

        public DateTime? GetRefreshExpiration()
        {
            return m_refreshExpireDate;
        }

        public DateTime? GetAuthentificationDate()
        {
            return AuthenticationDate;
        }

        public DateTime? GetAccessExpiration()
        {
            return m_accessExpireDate;
        }

        public void SetExpirationDates(DateTime expirationAT, DateTime? expirationRT)
        {
            m_accessExpireDate = expirationAT;
            m_refreshExpireDate = expirationRT;
        }

        public string Name { get; set; }

        /// <summary>
        /// Null tokens become empty strings before encryption, so such a token reads back as an
        /// empty string rather than null.
        /// </summary>
        public void SetToken(string accessToken, string refreshToken, DateTime expirationAT, DateTime? expirationRT, bool isRefresh)
        {
            byte[] tempAccessToken = System.Text.Encoding.UTF8.GetBytes(accessToken ?? String.Empty);
            byte[] protAccessToken = Protect(tempAccessToken);

            byte[] tempRefeshToken = System.Text.Encoding.UTF8.GetBytes(refreshToken ?? String.Empty);
            byte[] protRefreshToken = Protect(tempRefeshToken);

            m_accessToken = protAccessToken;
            m_refreshToken = protRefreshToken;
            // A fresh login without a refresh expiry gets now plus the standard refresh lifetime,
            // while a refresh call keeps a null expiry.
            if (!expirationRT.HasValue && !isRefresh)
                expirationRT = DateTime.Now.Add(DatevConstants.REFRESHTOKEN_LIFETIME);
            SetExpirationDates(expirationAT, expirationRT);
            // Back-computes the login time as refresh expiry minus the lifetime. When the expiry
            // was defaulted just above, this gives the current time; a server expiry one full
            // lifetime ahead gives the same.
            if (!isRefresh && expirationRT.HasValue)
                SetAuthentificationDate(expirationRT - DatevConstants.REFRESHTOKEN_LIFETIME);

            TokenChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Decrypts on every call and decodes UTF-8. Returns null when no token is stored, whether
        /// it was never set, was deleted, or failed to encrypt.
        /// </summary>
        public string GetAccessToken()
        {
            if (m_accessToken != null)
            {
                byte[] tempAccessToken = Unprotect(m_accessToken);
                return System.Text.Encoding.UTF8.GetString(tempAccessToken);
            }
            else
                return null;
        }

        public string GetRefreshToken()
        {
            if (m_refreshToken != null)
            {
                byte[] tempRefreshToken = Unprotect(m_refreshToken);
                return System.Text.Encoding.UTF8.GetString(tempRefreshToken);
            }
            else
                return null;
        }

        /// <summary>
        /// Also clears the authentication date, so the next non-refresh SetToken records it anew.
        /// </summary>
        public void DeleteTokens()
        {
            m_accessToken = null;
            m_accessExpireDate = null;
            m_refreshToken = null;
            m_refreshExpireDate = null;
            AuthenticationDate = null;
            TokenChangedEvent?.Invoke(this, EventArgs.Empty);
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Revocation runs only on an explicit Dispose, and only when both tokens decrypt to
        /// non-empty strings. Any exception is logged, and disposedValue is still set afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Try to revoke tokens if possible (not important if failing)
                    try
                    {
                        var accessToken = GetAccessToken();
                        var refreshToken = GetRefreshToken();
                        if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken))
                        {
                            RequestHandler.RevokeAccessToken(DatevOnlineHelper.UseSandbox, accessToken);
                            RequestHandler.RevokeRefreshToken(DatevOnlineHelper.UseSandbox, refreshToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteExceptionWithSource(DatevConstants.DATEV_SOURCE, ex);
                    }
                }
                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        /// <summary>
        /// This field is static, so each constructor overwrites the entropy for every instance, and
        /// data protected under earlier entropy will no longer unprotect.
        /// </summary>
        private static byte[] m_additionalEntropy = new byte[0];
        private bool m_useSandbox;
        public TokenSafe(byte[] additionalEntropy, bool useSandbox)
        {
            m_useSandbox = useSandbox;
            m_additionalEntropy = additionalEntropy;
        }
        public TokenSafe(bool useSandbox)
        {
            m_additionalEntropy = new byte[0];
            m_useSandbox = useSandbox;
        }
        public TokenSafe()
        {
            m_additionalEntropy = new byte[0];
        }
    }
}
