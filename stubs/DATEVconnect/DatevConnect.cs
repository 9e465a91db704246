// Stand-in for MelnoTec.DATEVconnect (DATEV online client library): types the program uses; the DATEV online service itself is not reachable, so sign-in refuses and uploads report no connection. No request leaves the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;
using MelnoTec.DATEVconnect.Document;
using MelnoTec.DATEVconnect.TypeWrapper;
using Type = MelnoTec.DATEVconnect.TypeWrapper.Type;

namespace MelnoTec.DATEVconnect.TypeWrapper
{
	public enum Type { Information, Warning, Error, Success }

	public class ProtocolEntryWrapper
	{
		public ProtocolEntryWrapper(DateTime time, string text, string context, string fileName, Type type)
		{
			Time = time; Text = text; Context = context; FileName = fileName; Type = type;
		}

		public DateTime Time { get; }
		public string Text { get; }
		public string Context { get; }
		public string FileName { get; }
		public Type Type { get; }

		public static void LogProtocolEntries(params ProtocolEntryWrapper[] entries)
		{
			foreach (ProtocolEntryWrapper e in entries ?? new ProtocolEntryWrapper[0])
			{
				string line = $"{e.Type} {e.Context}: {e.Text} {e.FileName}".TrimEnd();
				if (e.Type == Type.Error)
					MelnoTec.Common.Logging.WriteErrorWithSource(DatevConstants.DATEV_SOURCE, line);
				else
					MelnoTec.Common.Logging.WriteInfoWithSource(DatevConstants.DATEV_SOURCE, line);
			}
		}
	}
}

namespace MelnoTec.DATEVconnect.Document
{
	public class DatevImportFile : IDatevImportFile
	{
		public Stream FileContent { get; set; }
		public string FileName { get; set; }
		public long FileSize { get; set; }
	}
}

namespace MelnoTec.DATEVconnect
{
	public static class DatevConstants
	{
		public static readonly string DATEV_SOURCE = "DATEVconnect";
		public static readonly TimeSpan REFRESHTOKEN_LIFETIME = TimeSpan.FromDays(730);
		public static readonly string OIDC_BASE_ADDRESS = "http://localhost";
		public static readonly string OIDC_CALLBACK_URL_PATH = "/datev/callback";
	}

	public enum DatevExceptionType
	{
		VAL_NOT_SET, UserInteractionCanceled,
		VAL_METHOD_ARGUMENT_EXCEPTION, VAL_METHOD_OBJECT_DISPOSED_EXCEPTION, VAL_METHOD_FAILED, VAL_METHOD_ARGUMENT_NULL_EXCEPTION,
		VAL_METHOD_DATEV_EXCEPTION, VAL_METHOD_UNKNOWN_DATEV_EXCEPTION, VAL_METHOD_SECURITY_EXCEPTION, VAL_METHOD_INVALID_OPERATION_EXCEPTION,
		VAL_CLIPBOARD_CONTENT_CORRUPT, VAL_EMPTY_CLIPBOARD,
		SCB_SCBI_INITIALIZE_USER_DENIED_PERMISSION, SCB_SCBI_ENDPROCESS_INTERNAL_ERROR, SCB_SCBI_SHOW_LOGIN_IMPLICIT_SECURITY_EXCEPTION,
		SCB_SCBI_SHOW_LOGIN_EXPLICIT_SECURITY_EXCEPTION, SCB_SCBI_LOGOUT_NO_USER_IS_LOGGED_ON, SCB_SCBI_GET_USER_NAME_CONTEXT_MISSING,
		SCB_SCBI_GET_USER_NAME_USER_DEVICE_DENIED_PERMISSION, SCB_SCBI_GET_USER_NAME_SENTINEL_USER_NOT_FOUND,
		SCB_SCBI_GET_USER_NAME_SENTINEL_USER_ALREADY_LOGGED_ON, SCB_SCBI_INITIALIZE_DATEVSCB_INTERNAL_ERROR,
		SCB_SCBI_SHOW_LOGIN_USER_CANCEL, SCB_SCBI_GET_USER_NAME_SENTINEL_FOUND_NO_LICENSE
	}

	public static class DatevExceptionDetails
	{
		public static readonly string CAUSE = "CAUSE";
		public static readonly string RESULT = "RESULT";
	}

	public class DatevException : Exception
	{
		private readonly Dictionary<string, string> m_details = new Dictionary<string, string>();

		public DatevException(DatevExceptionType type, string message, string cause = null, string result = null) : base(message)
		{
			Type = type;
			m_details[DatevExceptionDetails.CAUSE] = cause ?? message;
			m_details[DatevExceptionDetails.RESULT] = result ?? string.Empty;
		}

		public DatevExceptionType Type { get; }

		public string GetDetail(string key) => key != null && m_details.TryGetValue(key, out string v) ? v : string.Empty;
	}

	public interface ITranslationHelper
	{
		string _(string key, params object[] args);
	}

	public interface ITokenSafe
	{
		event EventHandler TokenChangedEvent;
		string GetAccessToken();
		string GetRefreshToken();
		void DeleteTokens();
	}

	public interface IMessageHandler
	{
		bool IsFinished { get; set; }
		void AddProtocolEntries(params ProtocolEntryWrapper[] entries);
		void SetMessage(string s, Type type = Type.Information);
		void ShowMessage(string message);
		void SetProgress(double progress, int currentExport, int maxExports);
	}

	public interface IDatevImportFile
	{
		Stream FileContent { get; }
		string FileName { get; }
		long FileSize { get; }
	}

	public interface IExportLedger
	{
		string InternalInvoiceID { get; }
	}

	public interface IDatevExportArchive
	{
		string ConsultantId { get; }
		string ClientId { get; }
		string BookingPeriod { get; }
		string Folder { get; }
		bool IsIncomingInvoice { get; }
		int LedgerAccountLength { get; }
		IEnumerable<IExportLedger> Ledger { get; }
		IEnumerable<IDatevImportFile> GetFiles();
	}

	public enum Transferstatus { NotConnected, Duplicate }

	public class ProcessStatus
	{
		public Transferstatus Status { get; set; }
		public string GetMessage(ITranslationHelper translation) => translation._("DATEV online ist nicht verbunden; es wurden keine Daten übertragen.");
	}

	public class ProcessOutput
	{
		public ProcessStatus ProcessStatus { get; set; }
		public bool ProcessSuccessful { get; set; }
	}

	public class StatusMessageConstants
	{
		public StatusMessageConstants(ITranslationHelper translation)
		{
			FINAL_RESULT_NULL = translation._("Die DATEV-Datenübertragung hat kein Ergebnis geliefert.");
			PROCESS_UNSUCCESSFUL = translation._("Die DATEV-Datenübertragung war nicht erfolgreich.");
		}

		public string FINAL_RESULT_NULL { get; }
		public string PROCESS_UNSUCCESSFUL { get; }
	}

	/// <summary>Upload to DATEV online: the service is not reachable, so every upload reports no connection.</summary>
	public class DatevProcessHandler
	{
		private readonly IMessageHandler m_messages;

		public DatevProcessHandler(ITokenSafe tokenSafe, IMessageHandler messages, IBrowser browser, ITranslationHelper translation, bool offlineAccess)
		{
			m_messages = messages;
		}

		public Task<ProcessOutput> PerformUpload(bool useSandbox, string clientId, string consultantId, bool isIncomingInvoice, DatevImportFile[] files, int ledgerAccountLength, string bookingPeriod, string folder, int currentExport, int maxExports)
		{
			m_messages?.SetProgress(1, currentExport, Math.Max(1, maxExports));
			return Task.FromResult(new ProcessOutput { ProcessSuccessful = false, ProcessStatus = new ProcessStatus { Status = Transferstatus.NotConnected } });
		}
	}

	public class DatevConnectionStatus
	{
		public bool IsConnected { get; set; }
		public string AuthenticatedAs { get; set; }
		public DateTime? RefreshTokenExpiration { get; set; }
		public DateTime? FirstConnect { get; set; }
	}

	/// <summary>Sign-in, sign-out and token revocation at DATEV online: the service is not reachable; sign-in refuses, nothing is revoked, the status is never connected.</summary>
	public class RequestHandler
	{
		private readonly ITranslationHelper m_translation;

		public RequestHandler(bool useSandbox, IMessageHandler messages, IBrowser browser, ITokenSafe tokenSafe, bool offlineAccess, ITranslationHelper translation)
		{
			m_translation = translation;
		}

		public Task LoginRequest()
		{
			string text = m_translation?._("DATEV online ist nicht erreichbar.") ?? "DATEV online is not reachable.";
			return Task.FromException(new DatevException(DatevExceptionType.VAL_METHOD_FAILED, text));
		}

		public Task DatevLogout() => Task.CompletedTask;

		public DatevConnectionStatus GetConnectionStatus(ITokenSafe tokenSafe) => new DatevConnectionStatus();

		public static bool RevokeAccessToken(bool useSandbox, string accessToken) => false;

		public static bool RevokeRefreshToken(bool useSandbox, string refreshToken) => false;
	}
}
