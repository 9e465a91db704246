// Depth-first walk of a local directory (an upload source) below Parent, calling the hooks of a recursive upload job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    abstract class RecursiveFSJob
    {
        readonly List<BgJobs.UploadFile> m_path = new List<BgJobs.UploadFile>();

        public BackgroundJob Job { get; set; }

        /// <summary>
        /// Root directory of the walk; it is entered first.
        /// </summary>
        public BgJobs.UploadFile Parent { get; set; }

        /// <summary>
        /// Id of the first item the job created in the destination; the job sets it.
        /// </summary>
        public string ParentNewID { get; set; }

        /// <summary>
        /// typeof(DirectoryInfo) and/or typeof(FileInfo): which entries of a directory are walked.
        /// </summary>
        public Type[] Types { get; set; } = new Type[] { typeof(DirectoryInfo), typeof(FileInfo) };

        /// <summary>
        /// Directories entered below Parent, outermost first.
        /// </summary>
        public IReadOnlyList<BgJobs.UploadFile> Path => m_path;

        bool Canceled => Job != null && Job.Cancel;

        public virtual bool BeginIteration() => true;
        public virtual bool EnterContainer(BgJobs.UploadFile entry) => true;
        public virtual void IterateChild(BgJobs.UploadFile entry) { }
        public virtual void LeaveContainer(BgJobs.UploadFile entry) { }
        public virtual void ContainerChildren(IEnumerable<BgJobs.UploadFile> entries) { }

        public bool Run()
        {
            m_path.Clear();
            if (Parent == null || !BeginIteration())
                return false;
            Walk(Parent, true);
            return !Canceled;
        }

        IEnumerable<BgJobs.UploadFile> Children(string dir)
        {
            IEnumerable<string> dirs = Types.Contains(typeof(DirectoryInfo)) ? Directory.GetDirectories(dir) : new string[0];
            IEnumerable<string> files = Types.Contains(typeof(FileInfo)) ? Directory.GetFiles(dir) : new string[0];
            foreach (string p in dirs.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).Concat(files.OrderBy(a => a, StringComparer.OrdinalIgnoreCase)))
            {
                FileSystemInfo fi = Directory.Exists(p) ? (FileSystemInfo)new DirectoryInfo(p) : new FileInfo(p);
                yield return new BgJobs.UploadFile
                {
                    FullPath = p,
                    Size = (fi as FileInfo)?.Length ?? 0,
                    Created = fi.CreationTime,
                    Modified = fi.LastWriteTime,
                };
            }
        }

        void Walk(BgJobs.UploadFile container, bool root)
        {
            if (!root)
                m_path.Add(container);
            try
            {
                if (Canceled || !EnterContainer(container))
                    return;
                BgJobs.UploadFile[] children = Children(container.FullPath).ToArray();
                ContainerChildren(children);
                foreach (BgJobs.UploadFile child in children)
                {
                    if (Canceled)
                        break;
                    if (child.UploadType == BgJobs.UploadType.Directory)
                        Walk(child, false);
                    else
                        IterateChild(child);
                }
                LeaveContainer(container);
            }
            finally
            {
                if (!root)
                    m_path.RemoveAt(m_path.Count - 1);
            }
        }
    }
}
