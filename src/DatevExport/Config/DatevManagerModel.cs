/*
 * Backs a DATEV connection settings view: it shows whether a session exists and lets the user log
 * in or log out. Each operation builds a new RequestHandler from the sandbox and offline-access
 * flags plus the shared token safe. Connect runs the interactive login, and Revoke revokes the
 * tokens on the server and then logs out. UpdateDatevSettingUi rereads the connection status into
 * the bound properties; it runs from the constructor and again whenever the token safe raises
 * TokenChangedEvent. CanConnect and CanRevoke enable the two commands depending on whether any
 * token is stored.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using IdentityModel.OidcClient.Browser;

namespace TorroNix.DatevExport.Config
{
	internal class DatevManagerModel : ViewModelBase
	{
		/// <summary>
		/// Set once at construction and passed to every RequestHandler this model creates.
		/// </summary>
		private bool m_useSandbox;

		private bool m_useOfflineAccess;

		/// <summary>
		/// Shared with each RequestHandler this model builds; its TokenChangedEvent drives the
		/// status refresh through OnTokenChange.
		/// </summary>
		public ITokenSafe TokenSafe { get; }

		/// <summary>
		/// While connected, holds the refresh token's expiry formatted as day.month.year
		/// hours:minutes; it is empty otherwise.
		/// </summary>
		public string ExpirationDate
		{
			get
			{
				return GetValue<string>();
			}
			set
			{
				SetValue(value);
			}
		}

		public string AuthentificationTime
		{
			get
			{
				return GetValue<string>();
			}
			set
			{
				SetValue(value);
			}
		}

		public string Status
		{
			get
			{
				return GetValue<string>();
			}
			set
			{
				SetValue(value);
			}
		}

		public string AuthenticatedAs
		{
			get
			{
				return GetValue<string>();
			}
			set
			{
				SetValue(value);
			}
		}

		/// <summary>
		/// Resolved again on each access and may be null, in which case UpdateDatevSettingUi posts
		/// no UI refresh.
		/// </summary>
		public ISMEHelperService HelperService => GetService<ISMEHelperService>();

		public DatevManagerModel(bool useSandbox, bool useOfflineAccess, ITokenSafe tokenSave)
		{
			m_useSandbox = useSandbox;
			m_useOfflineAccess = useOfflineAccess;
			TokenSafe = tokenSave;
			UpdateDatevSettingUi();
			// The handler is registered through WeakEventManager, so this subscription does not
			// keep the model alive from the token safe; the initial status was already read on the
			// previous line.
			WeakEventManager<ITokenSafe, EventArgs>.AddHandler(TokenSafe, nameof(ITokenSafe.TokenChangedEvent), OnTokenChange);
		}

		/// <summary>
		/// Performs the login.
		/// </summary>
		[Command]
		public async Task Connect()
		{
			try
			{
				// Failures, including a cancelled login, are not rethrown: they are logged and
				// shown in a message box.
				await new RequestHandler(m_useSandbox, new DummyMessageHandler(), new WebViewBrowser(new BrowserHelper(() => 
				{
					return HelperService;
				}, false)), TokenSafe, m_useOfflineAccess, new TranslationHelper()).LoginRequest();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				Logging.WriteExceptionWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, ex);
				// SelfOrInner lets a DatevException wrapped inside another exception still produce
				// the specific DATEV message.
				DatevException datevException = ex.SelfOrInner<DatevException>();

				var message = tr._("Fehler bei der Anmeldung"); 
				var title = tr._("Bitte versuchen Sie es erneut.");
				var icon = MessageBoxImage.Hand;

				if (datevException != null)
				{
					message = DatevOnlineHelper.GetDatevExceptionMessage(datevException);
					// A cancelled user interaction gets its own title and an exclamation icon
					// instead of the hand icon.
					if (datevException.Type == DatevExceptionType.UserInteractionCanceled)
					{
						title = tr._("Anmeldeeingang erreicht");
						icon = MessageBoxImage.Exclamation;
					}
				}

				var owner = Singleton<WindowManager, WindowManager>.Instance.GetAppWindow();

				// If no app window is available, the error is only logged.
				owner?.ShowMessage(message, title, MessageBoxButton.OK, icon, MessageBoxResult.None);
			}
		}

		public bool CanConnect()
		{
			// Login is offered only when both tokens are null or empty; a single stored token, for
			// example a refresh token without an access token, already counts as connected for the
			// command state.
			if (string.IsNullOrEmpty(TokenSafe.GetRefreshToken()) && string.IsNullOrEmpty(TokenSafe.GetAccessToken()))
			{
				return true;
			}
			return false;
		}

		private void OnTokenChange(object sender, EventArgs e)
		{
			UpdateDatevSettingUi();
		}

		/// <summary>
		/// Logs the user out of the application.
		/// </summary>
		[Command]
		public async Task Revoke()
		{
			try
			{
				string accessToken = TokenSafe.GetAccessToken();
				string refreshToken = TokenSafe.GetRefreshToken();
				// Revocation runs when at least one token is present. A missing token is skipped;
				// if both are missing, nothing is revoked.
				if (!(string.IsNullOrEmpty(accessToken) && string.IsNullOrEmpty(refreshToken)))
				{
					bool revokeAccessToken = string.IsNullOrEmpty(accessToken) || RequestHandler.RevokeAccessToken(m_useSandbox, accessToken);
					bool revokeRefreshToken = string.IsNullOrEmpty(refreshToken) || RequestHandler.RevokeRefreshToken(m_useSandbox, refreshToken);
					// Local tokens are deleted only after every stored token's server revocation
					// reports success and the logout completes. Otherwise they remain stored.
					if (revokeAccessToken && revokeRefreshToken)
					{
						// Logout is awaited before DeleteTokens, so if it throws, the catch runs
						// and the tokens stay stored.
						await new RequestHandler(m_useSandbox, new DummyMessageHandler(), new WebViewBrowser(new BrowserHelper(() => HelperService, true)), TokenSafe, m_useOfflineAccess, new TranslationHelper()).DatevLogout();
						TokenSafe.DeleteTokens();
					}
				}
			}
			catch (Exception ex)
			{
				Logging.WriteExceptionWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, ex);
				Logging.WriteException(ex);
				var owner = Singleton<WindowManager, WindowManager>.Instance.GetAppWindow();
				var msg = tr._("Die Abmeldung ist fehlgeschlagen.");
				owner?.ShowMessage(msg, tr._("Bitte versuchen Sie es erneut."), MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
			}
		}

		public void UpdateDatevSettingUi()
		{
			try
			{
				// The status is derived from the tokens in TokenSafe, which is passed in
				// explicitly.
				var datevConnectionStatus = new RequestHandler(m_useSandbox, new DummyMessageHandler(),
					new WebViewBrowser(new BrowserHelper(() =>
					{
						return HelperService;
					}, false)), TokenSafe, m_useOfflineAccess, new TranslationHelper()).GetConnectionStatus(TokenSafe);

				Status = ((datevConnectionStatus.IsConnected) ? tr._("Aktiv") : tr._("Nicht Aktiv"));
				if (datevConnectionStatus.IsConnected)
				{
					AuthenticatedAs = datevConnectionStatus.AuthenticatedAs;
					ExpirationDate = datevConnectionStatus.RefreshTokenExpiration?.ToString("dd.MM.yyyy HH:mm");
					AuthentificationTime = datevConnectionStatus.FirstConnect?.ToString("dd.MM.yyyy HH:mm");
				}
				else
				{
					AuthenticatedAs = string.Empty;
					ExpirationDate = string.Empty;
					AuthentificationTime = string.Empty;
				}
			}
			catch (DatevException ex)
			{
				// Any DatevException resets the display to the not-connected state; other
				// exception types are not caught here and propagate to the caller, including the
				// constructor.
				Logging.WriteExceptionWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, ex);
				Status = tr._("Nicht Aktiv");
				AuthenticatedAs = string.Empty;
				ExpirationDate = string.Empty;
				AuthentificationTime = string.Empty;
			}
			// Additionally posts RaisePropertiesChanged to the helper service's dispatcher, so
			// every binding is refreshed on that thread even when the setters above ran on another
			// one; this is skipped when HelperService is null.
			HelperService?.ThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
			{
				Logging.WriteDebug("Changing the UI");
				RaisePropertiesChanged();
			});
		}

		/// <summary>
		/// The exact inverse of CanConnect: logout is enabled as soon as at least one token is
		/// stored.
		/// </summary>
		public bool CanRevoke()
		{
			return !CanConnect();
		}
	}
}
