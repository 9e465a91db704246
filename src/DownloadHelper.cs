/*
 * Downloads an update executable to a temporary file, checks it with AuthenticodeTools.IsTrusted,
 * writes an embedded updater batch file next to it, and starts that batch when the application
 * exits. The constructor picks the two temporary paths. DownloadAndPrepareUpdate then fills them.
 * ProcessUpdate attaches ProgramClosingHandler to WindowManager's ApplicationExit before asking
 * the windows to close. Download blocks its thread on an AutoResetEvent until
 * DownloadCompleteHandler sets it, and any download error comes back through a shared field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using TorroNix.Config;
using TorroNix.SystemItems;

using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    internal class DownloadHelper
    {
        /// <summary>
        /// The exe and bat paths share one random suffix, so they always form a pair in the temp
        /// directory, e.g. DMSupdater_4711.exe and DMSupdater_4711.bat.
        /// </summary>
        private string m_sNewTempExePath;
        private string m_sNewTempBatPath;
        /// <summary>
        /// Download waits on this event and DownloadCompleteHandler signals it.
        /// </summary>
        private AutoResetEvent m_oDownloadEmediate;
        /// <summary>
        /// Holds the error reported by the finished download, or null; Download reads it after the
        /// wait returns.
        /// </summary>
        private Exception m_oDownloadException;
        private ParentWindowEx m_oMainWnd;
        private string m_sUpdateParams;

        /// <summary>
        /// Set only while DownloadAndPrepareUpdate runs; the progress handlers skip reporting while
        /// it is null.
        /// </summary>
        private IProgressStatus m_oProgressStatus = null;

        /// <remarks>
        /// designed to run in (own) task
        /// </remarks>
        public DownloadHelper(ParentWindowEx mainWnd, string updateParams)
        {
            m_sUpdateParams = updateParams;
            m_oMainWnd = mainWnd;

            // Tries a fresh suffix from 0 to 65534 (the upper bound of Next is exclusive) until
            // neither path exists, at most 1000 times. A failed delete is swallowed, so the loop
            // just tries another name.
            int cnt = 0;
            do
            {
                cnt++;
                var str = $"_{new Random().Next(0, System.UInt16.MaxValue)}";
                m_sNewTempExePath = UtilityFunctions.PathFileCombine(Path.GetTempPath(), "DMSupdater" + str + ".exe");
                m_sNewTempBatPath = UtilityFunctions.PathFileCombine(Path.GetTempPath(), "DMSupdater" + str + ".bat");

                try
                {
                    // delete updater exe
                    if (File.Exists(m_sNewTempExePath)) File.Delete(m_sNewTempExePath);
                    // delete updater bat
                    if (File.Exists(m_sNewTempBatPath)) File.Delete(m_sNewTempBatPath);
                }
                catch { }
            } while ((File.Exists(m_sNewTempExePath) || File.Exists(m_sNewTempBatPath)) && cnt < 1000);

            // Reached when the last of up to 1000 attempts still found a leftover file it could
            // not remove; construction fails rather than reusing that path.
            if (File.Exists(m_sNewTempExePath) || File.Exists(m_sNewTempBatPath))
            {
                throw new Exception(tr._("Temporary datei für Schreibvorgang konnte nicht gelöscht werden"));
            }
        }

        /// <summary>
        /// designed to run in (own) task
        /// </summary>
        public void DownloadAndPrepareUpdate(IProgressParentWindow pwin, string download_uri)
        {
            m_oProgressStatus = pwin.Progress;
            // The order matters: the trust check needs the finished exe, and the batch is written
            // only after the exe passes, so a rejected download never gets a launcher.
            Download(new Uri(download_uri));
            // check trust of downloaded exe file
            CheckTrustRelation();
            // copy updater bat
            CopyUpdater();
            m_oProgressStatus = null;
        }

        private void CopyUpdater()
        {
            // updater bat
            try
            {
                // FileMode.Create replaces any existing file, and the embedded "updater.bat"
                // resource is streamed into it unchanged.
                using (Stream s = new FileStream(m_sNewTempBatPath, FileMode.Create))
                {
                    using (Stream updater = Helper.GetResourceFileAsStream("updater.bat"))
                    {
                        updater.CopyTo(s);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing resource, is rethrown with the original
                // exception formatted into the message.
                throw new Exception(tr._("Update-Batch konnte nicht kopiert werden: {0}", e));
            }
        }

        /// <summary>
        /// Method having responsibility for complete update handling
        /// </summary>
        /// <remarks>
        /// designed to run in (own) task
        /// method executes within main ui thread
        /// </remarks>
        public async Task ProcessUpdate()
        {
            // start as task
            WindowManager.Instance.ApplicationExit += ProgramClosingHandler;

            // await shutdown (kind of local)
            if (!await WindowManager.Instance.Close())
            {
                // remove event handler
                WindowManager.Instance.ApplicationExit -= ProgramClosingHandler;
            }
        }

        /// <summary>
        /// Runs on application exit and starts the batch, passing the quoted exe path first and the
        /// raw update parameters after it. For example, parameters "/silent" give
        /// "\"&lt;temp&gt;\DMSupdater_4711.exe\" /silent". ProcessUpdate removes this handler again
        /// when the awaited Close yields false, so a refused close leaves no pending start.
        /// Failures are logged and shown but not rethrown, so the exit goes ahead without an
        /// update.
        /// </summary>
        private void ProgramClosingHandler(object sender, EventArgs args)
        {
            string cur_path = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath);
            // break off if sth goes wrong
            // finally we would not update on normal exit
            try
            {
                // start downloaded update
                Process updater = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = m_sNewTempBatPath,
                        Arguments = $"\"{m_sNewTempExePath}\" {m_sUpdateParams}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false
                    }
                };

                // Process.Start returns false when no new process was started; that case gets the
                // same error box as an exception.
                if (!updater.Start())
                {
                    Message.ErrorBox(null, tr._("Update konnte nicht gestartet werden."));
                }
            } catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(null, tr._("Update konnte nicht gestartet werden."));
            }
        }

        private void Download(Uri webAdress)
        {
            WebClient wc = new WebClient();

            // A new event is created for each download, and both handlers are attached before
            // DownloadFileAsync starts, so completion cannot be missed.
            m_oDownloadEmediate = new AutoResetEvent(false);

            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadChangeHandler);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleteHandler);

            // Starte den Dateidownload
            wc.DownloadFileAsync(webAdress, m_sNewTempExePath);

            // Warte auf das Ende des Downloads
            m_oDownloadEmediate.WaitOne();

            // A failed download is rethrown with the same message, keeping the original error as
            // the inner exception.
            if (m_oDownloadException != null)
            {
                throw new Exception(m_oDownloadException.Message,
                                    m_oDownloadException);
            }
        }

        private void CheckTrustRelation()
        {
            // If the exe is reported as not trusted, this throws and stops
            // DownloadAndPrepareUpdate before CopyUpdater runs.
            if (!AuthenticodeTools.IsTrusted(m_sNewTempExePath))
            {
                throw new Exception(tr._("Die Datei kann aus Sicherheitsgründen nicht installiert werden (Datei nicht signiert)."));
            }
        }

        private void DownloadCompleteHandler(object sender, AsyncCompletedEventArgs a)
        {
            // Reports 100 even when the download failed. The error is stored before Set, so
            // Download sees it as soon as it wakes.
            m_oProgressStatus?.Status(100, tr._("Download beendet..."));
            // In jedem Fall den AutoreetEvent freigeben, sonst hängt der Updater auf ewig
            m_oDownloadException = a.Error;
            m_oDownloadEmediate.Set();
        }

        private void DownloadChangeHandler(object sender, DownloadProgressChangedEventArgs args)
        {
            // The WebClient percentage is passed straight through to the progress display.
            m_oProgressStatus?.Status(args.ProgressPercentage, tr._("Download läuft..."));
        }
    }
}
