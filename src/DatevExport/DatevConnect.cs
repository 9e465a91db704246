/*
 * Uploads DATEV export archives one at a time and reports progress and results in a hosted message
 * window. performUpload opens the window on the helper service's dispatcher. It then runs the
 * upload loop on a worker task, which first waits for the window's Loaded event, and blocks the
 * caller until the loop and the file disposal have ended. Flags set inside the loop decide the
 * closing message, the protocol entry and the user prompt, after which the handler is marked
 * finished. The returned task is already complete and carries whether any archive was uploaded
 * successfully.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using MelnoTec.DATEVconnect.Document;
using MelnoTec.DATEVconnect.TypeWrapper;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.ClientPlugin;
using MelnoTec.DMS.ClientPlugin.API;
using IdentityModel.OidcClient.Browser;
using TypeWrapper = MelnoTec.DATEVconnect.TypeWrapper;

namespace TorroNix.DatevExport
{
    internal class DatevConnect : IDatevConnect
    {
        private ITokenSafe m_tokenSafe;

        private MessageHandlerFactory m_msgHandlerFactory;

        private ITranslationHelper m_translationHelper;

        private bool m_useSandbox = false;

        public DatevConnect(ITokenSafe tokenSafe, MessageHandlerFactory msgHandlerFactory, ITranslationHelper translationHelper, bool useSandbox = true)
        {
            m_tokenSafe = tokenSafe;
            m_msgHandlerFactory = msgHandlerFactory;
            m_translationHelper = translationHelper;
            m_useSandbox = useSandbox;
        }

        /// <summary>
        /// Uploads the export archives to DATEV.
        /// </summary>
        public Task<bool> performUpload(IEnumerable<IDatevExportArchive> exportArchives, Action<IDatevExportArchive> onSuccess, IWebViewBrowserHelper browserHelper)
		{
			// Read once, so every archive in this call uses the same offline-access setting.
			bool useOfflineAccess = DatevOnlineHelper.OfflineAccess;
			// Becomes true on the first successful upload, duplicates included, and is never
			// reset, so a later failure still returns true.
			bool toContinue = false;
			// Cleared by any failure, null result, duplicate or exception, so it stays true only
			// if every archive uploaded with a non-duplicate status, or if there were no archives
			// at all.
			bool needsToAuthenticate = true;
			bool showAllRuntimeMsgToUser = true;
			bool logAllRuntimeMsgInDatevProtocol = true;
			// A duplicate result flips these three flags, and they keep those values for any later
			// archives and for the final report.
			bool logErrorMessageInDatevProtocol = false;
			IMessageHandler messageHandlerControl = m_msgHandlerFactory.CreateNewMsgHandler();
			// Stays Error unless the caught DatevException is a cancelled user interaction; it is
			// used only for the final protocol entry.
			var messageType = TypeWrapper.Type.Error;
			// Completed from the window's Loaded event, so the worker writes no protocol entries
			// before the window has loaded.
			TaskCompletionSource<bool> messageWindowLoadCompleted = new TaskCompletionSource<bool>();
			browserHelper.HelperService.Invoke().InvokeAsync(delegate
			{
				MessageWindow messageWindow = new MessageWindow
				{
					DataContext = messageHandlerControl
				};
				((FrameworkElement)messageWindow).Loaded += delegate
				{
					messageWindowLoadCompleted.SetResult(true);
				};
				browserHelper.HelperService.Invoke().HostDialog(messageWindow);
			});
			string message = string.Empty;
			// The trailing Wait blocks the calling thread until every archive is processed and its
			// streams are disposed.
			Task.Run(delegate
			{
				StatusMessageConstants statusMessageConstants = new StatusMessageConstants(m_translationHelper);
				IBrowser browser = new WebViewBrowser(browserHelper);
				DatevProcessHandler datevProcessHandler = new DatevProcessHandler(m_tokenSafe, messageHandlerControl, browser, m_translationHelper, useOfflineAccess);
				int currentExport = 0;
				messageWindowLoadCompleted.Task.Wait();
				IDatevImportFile[] importFilesToDispose = null;
				try
				{
					// Archives are ordered by consultant, client, booking period and folder; an
					// exception anywhere ends the loop, so the remaining archives are not
					// uploaded.
					foreach (IDatevExportArchive exportArchive in from a in exportArchives
					orderby a.ConsultantId, a.ClientId, a.BookingPeriod, a.Folder
					select a)
					{
						IDatevImportFile[] files = exportArchive.GetFiles().ToArray();
						// Collected for each archive, so the finally block disposes the streams of
						// every archive reached.
						importFilesToDispose = (importFilesToDispose == null) ? files : importFilesToDispose.Concat(files).ToArray();
						DatevImportFile[] importFiles = ConvertFiles(files);
						string invoiceType = (exportArchive.IsIncomingInvoice ? tr._("Eingangsrechnung") : tr._("Ausgangsrechnung"));
						ProtocolEntryWrapper startEntry = new ProtocolEntryWrapper(DateTime.Now, tr._("Beginn der DATEV-Datenübertragung für Berater \"{0}\" und Mandant \"{1}\" mit Buchungsperiode \"{2}\" und Rechnungstyp \"{3}\".", exportArchive.ConsultantId, exportArchive.ClientId, exportArchive.BookingPeriod, invoiceType), "DATEVconnect Nachricht", string.Empty, TypeWrapper.Type.Information);
						ProtocolEntryWrapper.LogProtocolEntries(startEntry);
						messageHandlerControl.AddProtocolEntries(startEntry);
						// Appends each ledger's InternalInvoiceID after the prefix; for example,
						// IDs 17 and 42 give the prefix followed by " [17] [42]".
						string ledgerMessage = m_translationHelper._("Exportierte Belege: ");
						foreach (IExportLedger ledger in exportArchive.Ledger)
						{
							ledgerMessage = ledgerMessage + " [" + ledger.InternalInvoiceID + "]";
						}
						ProtocolEntryWrapper ledgerEntry = new ProtocolEntryWrapper(DateTime.Now, ledgerMessage, "DATEVconnect Nachricht", string.Empty, TypeWrapper.Type.Information);
						ProtocolEntryWrapper.LogProtocolEntries(ledgerEntry);
						messageHandlerControl.AddProtocolEntries(ledgerEntry);
						// currentExport is this archive's zero-based position and
						// exportArchives.Count() is the total. Wait blocks the worker until the
						// upload ends and rethrows a failure as an AggregateException, which the
						// catch unwraps with SelfOrInner.
						Task<ProcessOutput> processOutputTask = datevProcessHandler.PerformUpload(this.m_useSandbox, exportArchive.ClientId, exportArchive.ConsultantId, exportArchive.IsIncomingInvoice, importFiles, exportArchive.LedgerAccountLength, exportArchive.BookingPeriod, exportArchive.Folder, currentExport, exportArchives.Count());
						processOutputTask.Wait();
						string resultMessage = string.Empty;
						TypeWrapper.Type entryType = TypeWrapper.Type.Information;
						bool isCompleted = false;
						if (processOutputTask.Result != null)
						{
							resultMessage = processOutputTask.Result.ProcessStatus.GetMessage(m_translationHelper);
							if (processOutputTask.Result.ProcessSuccessful)
							{
								isCompleted = true;
								toContinue = true;
								entryType = TypeWrapper.Type.Information;
								// A duplicate still counts as success for onSuccess and the return
								// value, but it is logged as a warning and suppresses the final
								// user prompt and protocol entry.
								if (processOutputTask.Result.ProcessStatus.Status == Transferstatus.Duplicate)
								{
									needsToAuthenticate = false;
									entryType = TypeWrapper.Type.Warning;
									showAllRuntimeMsgToUser = false;
									logAllRuntimeMsgInDatevProtocol = false;
									logErrorMessageInDatevProtocol = true;
								}
							}
							else
							{
								needsToAuthenticate = false;
								// Only the last failure's text survives, because later archives
								// overwrite message.
								message = statusMessageConstants.PROCESS_UNSUCCESSFUL;
								entryType = TypeWrapper.Type.Error;
							}
							ProtocolEntryWrapper resultEntry = new ProtocolEntryWrapper(DateTime.Now, tr._("Ergebnis: {0}", resultMessage), "DATEVconnect Nachricht", string.Empty, entryType);
							ProtocolEntryWrapper.LogProtocolEntries(resultEntry);
							messageHandlerControl.AddProtocolEntries(resultEntry);
						}
						else
						{
							needsToAuthenticate = false;
							message = statusMessageConstants.FINAL_RESULT_NULL;
							entryType = TypeWrapper.Type.Error;
						}
						if (isCompleted)
						{
							// Runs immediately for each completed archive, so earlier archives are
							// reported even if a later one fails.
							onSuccess?.Invoke(exportArchive);
						}
						currentExport++;
					}
				}
				catch (Exception ex)
				{
					needsToAuthenticate = false;
					DatevException datevException = ex.SelfOrInner<DatevException>();
					if (datevException != null)
					{
						Logging.WriteException(datevException);
						Logging.WriteExceptionWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, datevException);
						message = DatevOnlineHelper.GetDatevExceptionMessage(datevException);
						// A cancelled user interaction becomes a warning and is not shown to the
						// user; it still gets a protocol entry unless an earlier duplicate cleared
						// logAllRuntimeMsgInDatevProtocol.
						if (datevException.Type == DatevExceptionType.UserInteractionCanceled)
						{
							messageType = TypeWrapper.Type.Warning;
							showAllRuntimeMsgToUser = false;
						}
					}
					else
					{
						Logging.WriteException(ex);
						Logging.WriteExceptionWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, ex);
						message = tr._("Große Probleme.");
					}
				}
				finally
				{
					if (importFilesToDispose != null)
					{
						// Each stream is disposed in its own try, so one failing Dispose does not
						// stop the rest.
						IDatevImportFile[] array = importFilesToDispose;
						foreach (IDatevImportFile datevImportFile in array)
						{
							try
							{
								datevImportFile.FileContent.Dispose();
							}
							catch (Exception ex)
							{
								Logging.WriteException(ex);
							}
						}
					}
				}
			}).Wait();
			// After a fully successful run, or when there were no archives, only an informational
			// message is set; no protocol entry or prompt is added.
			if (needsToAuthenticate)
			{
				messageHandlerControl.SetMessage(tr._("Daten übertragen. Es öffnet sich gleich ein neues Fenster zur Anmeldung in DATEV.."), TypeWrapper.Type.Information);
			}
			else
			{
				// Every failure path above assigns message; when it is still empty, the duplicate
				// flag picks between two default texts.
				if (string.IsNullOrEmpty(message))
				{
					if (logErrorMessageInDatevProtocol)
					{
						message = tr._("Experte für Datenübertragung bereits ausgeführt.");
					}
					else
					{
						message = tr._("Experte für Datenübertragung übertragen.");
					}
				}
				// Written at error level whatever the outcome.
				Logging.WriteErrorWithSource(MelnoTec.DATEVconnect.DatevConstants.DATEV_SOURCE, message);
				if (logAllRuntimeMsgInDatevProtocol)
				{
					messageHandlerControl.AddProtocolEntries(new ProtocolEntryWrapper(DateTime.Now, message, "DATEVconnect Nachricht", string.Empty, messageType));
				}
				if (showAllRuntimeMsgToUser)
				{
					messageHandlerControl.ShowMessage(message);
				}
			}
			// Set once the worker has ended and the closing message has been chosen.
			messageHandlerControl.IsFinished = true;
			return Task.FromResult(toContinue);
		}

		/// <summary>
		/// Builds one DatevImportFile per input with the same FileContent, FileName and FileSize,
		/// in the same order.
		/// </summary>
		private DatevImportFile[] ConvertFiles(IDatevImportFile[] iDatevImportFiles)
		{
			List<DatevImportFile> list = new List<DatevImportFile>();
			IDatevImportFile[] array = iDatevImportFiles;
			foreach (IDatevImportFile datevImportFile in array)
			{
				list.Add(new DatevImportFile
				{
					FileContent = datevImportFile.FileContent,
					FileName = datevImportFile.FileName,
					FileSize = datevImportFile.FileSize
				});
			}
			return list.ToArray();
		}
	}
}
