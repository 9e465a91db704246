// Runs a background job (local or on the server) to its end: polls its notifications, shows its progress and answers its halts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    abstract class BgProgressBase
    {
        /// <summary>
        /// Resume arguments for a file that already exists on upload: TYPE_BACKJOB is
        /// TYPE_SHOW_EXISTING or TYPE_NEW_VERSION, TYPE_MODIFY = TYPE_YES keeps the changes in the existing file.
        /// </summary>
        protected const string TYPE_BACKJOB = "type", TYPE_SHOW_EXISTING = "showExisting", TYPE_NEW_VERSION = "newVersion", TYPE_MODIFY = "modify", TYPE_YES = "yes";

        protected BgProgressBase(IProgressParentWindow pwin)
        {
            ParentWindow = pwin;
        }

        protected IProgressParentWindow ParentWindow { get; }

        protected IProgressStatus ProgressStatus => ParentWindow?.Progress;

        /// <summary>
        /// Starts the job; returns its id (below 0: not started, 0: nothing to run) and the object to talk to it.
        /// </summary>
        protected abstract int StartJob(out IBgProgressCommunication comm);

        protected virtual void JobFinished(Dictionary<string, string> args) { }

        /// <summary>
        /// Answers a halt of the job; true resumes it with <paramref name="ret"/>, false cancels it.
        /// </summary>
        protected virtual bool JobHalt(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            ret = null;
            return false;
        }

        protected virtual void JobCanceled() { }

        protected virtual void JobError(DMSException rex) { }

        protected virtual void JobException(Exception ex) { }

        /// <summary>
        /// The two progress lines for a progress step of the job, or null to keep the current ones.
        /// </summary>
        protected virtual string[] GetProgressLines(string action, Dictionary<string, string> args) => null;

        /// <summary>
        /// Blocks until the job has ended; true when it finished, false when it could not start,
        /// was canceled or failed.
        /// </summary>
        public bool Run()
        {
            IBgProgressCommunication comm;
            int id;
            try
            {
                id = StartJob(out comm);
            }
            catch (Exception ex)
            {
                JobException(ex);
                return false;
            }
            if (id < 0 || (id > 0 && comm == null))
                return false;
            if (id == 0)
            {
                JobFinished(new Dictionary<string, string>());
                return true;
            }

            bool canceled = false;
            try
            {
                while (true)
                {
                    if (!canceled && ProgressStatus?.Cancel == true)
                    {
                        canceled = true;
                        comm.CancelBackgroundJob(id);
                    }
                    foreach (Notification note in comm.GetJobNotifications(id) ?? new Notification[0])
                    {
                        var args = note.Parameters ?? new Dictionary<string, string>();
                        switch (note.Type)
                        {
                            case BackgroundJob.TypeProgress:
                                ShowProgress(note.Message, args);
                                break;
                            case BackgroundJob.TypeHalt:
                                if (canceled)
                                    break;
                                DMSException rex = string.IsNullOrEmpty(note.Message) ? null : new DMSException(RequestResultType.Error, -1, note.Message);
                                if (JobHalt(args, rex, out Dictionary<string, string> ret))
                                {
                                    comm.ResumeBackgroundJob(id, ret ?? new Dictionary<string, string>());
                                }
                                else
                                {
                                    canceled = true;
                                    comm.CancelBackgroundJob(id);
                                }
                                break;
                            case BackgroundJob.TypeFinished:
                                if (canceled)
                                {
                                    JobCanceled();
                                    return false;
                                }
                                JobFinished(args);
                                return true;
                            case BackgroundJob.TypeError:
                                JobError(new DMSException(RequestResultType.Error, -1, note.Message));
                                return false;
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch (DMSSessionLostException)
            {
                JobCanceled();
                return false;
            }
            catch (DMSException ex) when (ex.Type == RequestResultType.NotFound && !canceled)
            {
                // The server no longer knows the job: it has ended and its notifications are gone.
                JobFinished(new Dictionary<string, string>());
                return true;
            }
            catch (DMSException ex)
            {
                JobError(ex);
                return false;
            }
            catch (Exception ex)
            {
                JobException(ex);
                return false;
            }
        }

        /// <summary>
        /// The job reports "val" of "max" (max 0 or below: unknown) with its action and arguments.
        /// </summary>
        private void ShowProgress(string action, Dictionary<string, string> args)
        {
            if (ProgressStatus == null)
                return;
            double percent = -1;
            if (args.TryGetValue("val", out string v) && args.TryGetValue("max", out string m)
                && double.TryParse(v, out double val) && double.TryParse(m, out double max) && max > 0 && val >= 0)
                percent = Math.Min(100.0, val * 100.0 / max);
            string[] lines = null;
            try
            {
                lines = GetProgressLines(action, args);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            m_lines = lines ?? m_lines;
            ProgressStatus.Status(percent, m_lines?.ElementAtOrDefault(0), m_lines?.ElementAtOrDefault(1), false);
        }

        private string[] m_lines;
    }
}
