// Background job that hands the version and/or text recognition settings of folders down to all their subfolders.
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using TorroNix.SystemItems;

namespace TorroNix
{
    /// <summary>
    /// Acts as its own IBgProgressCommunication: StartJob hands back this object, so notification,
    /// cancel and resume calls come to the methods below, which act only on the id of the job this
    /// instance started.
    /// </summary>
    internal class ChangeFolderConfigBgProgress : BgProgressBase, IBgProgressCommunication
    {
        private readonly FolderInfo[] m_folderInfo;
        private readonly BgJobs.ChangeFolderConfigFlag m_flag;
        private readonly SystemConnection m_con;
        /// <summary>
        /// Null until StartJob runs; the id checks below compare against m_job?.Id, so before that
        /// every id misses and nothing is touched.
        /// </summary>
        private BackgroundJob m_job;
        /// <summary>
        /// Set only by JobFinished, so Canceled also reads true after JobError or JobException, not
        /// just after a cancel.
        /// </summary>
        private bool m_finished;

        public ChangeFolderConfigBgProgress(IProgressParentWindow pwin, FolderInfo[] fi, BgJobs.ChangeFolderConfigFlag flag, SystemConnection connection)
            : base(pwin)
        {
            m_folderInfo = fi;
            m_flag = flag;
            m_con = connection;
        }

        /// <summary>
        /// True unless the job ran to its end.
        /// </summary>
        public bool Canceled => !m_finished;

        protected override int StartJob(out IBgProgressCommunication comm)
        {
            comm = this;
            m_job = new BackgroundJob();
            // DoChange gets the job object itself as its argument, so it can read job.Cancel and
            // report progress through that same job.
            m_job.Start("ChangeFolderConfig", new Func<BackgroundJob, Dictionary<string, string>>(DoChange), m_job);
            return m_job.Id;
        }

        private Dictionary<string, string> DoChange(BackgroundJob job)
        {
            // One walk serves every selected folder, so its private counter keeps running across
            // roots: 3 subfolders in the first root and 2 in the second end the count at 5.
            var walk = new ConfigWalk { Job = job, Flag = m_flag };
            foreach (FolderInfo fi in m_folderInfo)
            {
                // Folders that no longer resolve by id are skipped without a message.
                BaseItem root = m_con.GetItem(fi.Id);
                if (root == null)
                    continue;
                walk.Template = fi;
                walk.Parent = root;
                walk.Run();
                // Cancellation is checked here only between roots, and then null is returned
                // instead of the empty result.
                if (job.Cancel)
                    return null;
            }
            return new Dictionary<string, string>();
        }

        protected override void JobFinished(Dictionary<string, string> args) => m_finished = true;

        protected override void JobError(DMSException rex)
        {
            Message.Error(ParentWindow, 44, rex, null, tr._("Changing the folder settings failed:\n{0}", rex.Unwrap().Message));
        }

        protected override void JobException(Exception ex)
        {
            Message.Error(ParentWindow, 44, ex, null, tr._("Changing the folder settings failed:\n{0}", ex.Unwrap().Message));
        }

        protected override string[] GetProgressLines(string action, Dictionary<string, string> args)
        {
            // The "path" value comes from the walk's progress notifications; when it is missing,
            // the second line is empty.
            args.TryGetValue("path", out string path);
            return new[] { tr._("Changing folder settings..."), path ?? string.Empty };
        }

        public Notification[] GetJobNotifications(int id) => id == m_job?.Id ? m_job.GetNotifications().ToArray() : null;

        public void CancelBackgroundJob(int id)
        {
            if (id == m_job?.Id)
                m_job.Cancel = true;
        }

        public void ResumeBackgroundJob(int id, Dictionary<string, string> args)
        {
            if (id == m_job?.Id)
                m_job.Resume(args);
        }

        /// <summary>
        /// Copies the flagged settings of Template into every folder below Parent.
        /// </summary>
        private class ConfigWalk : RecursiveDBJob
        {
            public FolderInfo Template;
            public BgJobs.ChangeFolderConfigFlag Flag;
            private int m_count;

            public ConfigWalk()
            {
                Types = new Type[] { typeof(FolderItem) };
            }

            /// <summary>
            /// The return value decides whether the walk goes into the entry. Non-folders and the
            /// template folder itself stay unchanged, and only the Parent root is entered, so for
            /// root R with child A and grandchild B, R keeps its settings while A and B get the
            /// template's.
            /// </summary>
            public override bool EnterContainer(BaseItem entry)
            {
                if (!(entry is FolderItem) || entry.Id == Template.Id)
                    return entry == Parent;
                FolderInfo fi = entry.Connection.GetFolder(entry.Id);
                // A folder whose information cannot be read is not entered, so its whole subtree
                // keeps its old settings.
                if (fi == null)
                    return false;
                // Version copies both version switches and OCR copies the text recognition switch,
                // so both flags together copy all three.
                if (Flag.HasFlag(BgJobs.ChangeFolderConfigFlag.Version))
                {
                    fi.CreateVersionCreate = Template.CreateVersionCreate;
                    fi.CreateVersionCheckin = Template.CreateVersionCheckin;
                }
                if (Flag.HasFlag(BgJobs.ChangeFolderConfigFlag.OCR))
                    fi.AutomaticOCR = Template.AutomaticOCR;
                entry.Connection.ModifyFolder(fi, FileSystemEditOptions.None);
                // Reports the running count and the folder's path, falling back to its name when
                // the path is null.
                Job.NotifyProgress(++m_count, -1, "changeFolderConfig", new Dictionary<string, string> { ["path"] = fi.Path ?? fi.Name });
                return true;
            }
        }
    }
}
