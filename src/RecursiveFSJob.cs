// Depth-first walk of a local directory (an upload source) below Parent, calling the hooks of a recursive upload job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorroNix
{
    abstract class RecursiveFSJob : RecursiveJob<BgJobs.UploadFile>
    {
        protected RecursiveFSJob()
        {
            Types = new Type[] { typeof(DirectoryInfo), typeof(FileInfo) };
        }

        /// <summary>
        /// Id of the first item the job created in the destination; the job sets it.
        /// </summary>
        public string ParentNewID { get; set; }

        protected override bool IsContainer(BgJobs.UploadFile entry) => entry.UploadType == BgJobs.UploadType.Directory;

        protected override IEnumerable<BgJobs.UploadFile> Children(BgJobs.UploadFile container)
        {
            string dir = container.FullPath;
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
    }
}
