/*
 * Walks a folder tree below a parent item and totals folders, files, links and byte size, sending
 * progress updates as it goes. BeginIteration sets the root path from the parent and rejects any
 * parent that is not a folder, PAC or server item. It then hands off to the base iteration.
 * EnterContainer handles each folder it enters: it counts the folder, fetches that folder's file
 * and link entries, and adds their counts and sizes to shared totals. Each progress update is
 * built from those totals and from the root path joined with the current path.
 */
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix
{
    class CountFilesRecursive : RecursiveDBJob
    {
        private string _rootPath = string.Empty;

        public CountFilesRecursive()
        {
            Types = new Type[] { typeof(FolderItem) };
        }

        public override bool BeginIteration()
        {
            if (Parent is FolderItem)
            {
                // Looks the parent up again by id on its connection and stops with false if the
                // result is not a folder.
                FolderItem iFolderInfo = Parent.Connection.GetItem(Parent.Id) as FolderItem;
                if (iFolderInfo == null) return false;
                // Loads folder info only when it is missing, so that DataInfo.Path can be read.
                if (!iFolderInfo.HasInfo) iFolderInfo.UpdateInfo(false);
                _rootPath = iFolderInfo.DataInfo.Path;
            }
            else if (Parent is PACItem || Parent is ServerItem)
            {
                // PAC and server parents start from an empty root, so CurrentPath begins with "/".
                _rootPath = "";
            }
            else
            {
                // Any other parent type ends the iteration before any progress is reported.
                return false;
            }
            // Sends a first progress update, with all totals still zero, before the base iteration
            // starts.
            Job.NotifyProgress(-1, 0, "Loading directory...", ProgressInfo);
            return base.BeginIteration();
        }

        /// <summary>
        /// A new dictionary is built on every read, so each progress call gets the totals as
        /// strings at that moment.
        /// </summary>
        public Dictionary<string, string> ProgressInfo => new Dictionary<string, string>() {
            {"Path", CurrentPath },
            {"Files", NumFiles.ToString()},
            {"Folders", NumFolders.ToString()},
            {"Size", Size.ToString()}
        };

        public string CurrentPath
        {
            get
            {
                // Example: a root of "/docs" with Path items A then B gives "/docs/A/B"; an empty
                // root gives "/A/B".
                string path = _rootPath;
                foreach (BaseItem item in Path)
                {
                    path = path + "/" + item.Name;
                }
                return path;
            }
        }

        public override bool EnterContainer(BaseItem entry)
        {
            // The folder is counted before its entries are fetched, so it stays counted even when
            // the fetch returns null or access is denied.
            ++NumFolders;
            // Only files and file or folder links are requested, so subfolders never appear in
            // this result.
            EntriesResult entries = Parent.Connection.GetEntries(entry.Id, FileSystemEntryType.File | FileSystemEntryType.FileLink | FileSystemEntryType.FolderLink);
            // A null result returns false to the caller. A permission-denied result returns true,
            // so that folder adds nothing more.
            if (entries == null) return false;
            if (entries.PermissionDenied) return true;
            // File sizes need a second call, which is made only when at least one plain file is
            // present.
            if (entries.Entries.Where(e => e.Type == FileSystemEntryType.File).Count() > 0)
            {
                FileDataInfo[] infos = Parent.Connection.GetFiles(entries.Entries.Where(e => e.Type == FileSystemEntryType.File).Select(e => e.Id).ToArray());
                NumFiles += infos.Length;
                Size += infos.Sum(i => i.Size);
            }
            // Links of both kinds are counted here but not followed.
            NumLinks += entries.Entries.Where(e => e.Type == FileSystemEntryType.FileLink || e.Type == FileSystemEntryType.FolderLink).Count();
            // Link sizes are added only when this flag is set, and only for file links that have a
            // non-empty target; folder links never add size.
            if (IncludeFileLinkSize)
            {
                if (entries.Entries.Where(e => e.Type == FileSystemEntryType.FileLink && !string.IsNullOrEmpty(e.LinkTo)).Count() > 0)
                {
                    FileDataInfo[] linkInfos = Parent.Connection.GetFiles(entries.Entries.Where(e => e.Type == FileSystemEntryType.FileLink && !string.IsNullOrEmpty(e.LinkTo)).Select(e => e.Id).ToArray());
                    Size += linkInfos.Sum(i => i.Size);
                }
            }

            Job.NotifyProgress(-1, 0, "Loading directory...", ProgressInfo);
            return true;
        }

        /// <summary>
        /// Running sum of file sizes, plus file link sizes when IncludeFileLinkSize is set.
        /// </summary>
        public long Size { get; set; }
        public int NumFolders { get; set; }
        public int NumFiles { get; set; }
        public int NumLinks { get; set; }
        public bool IncludeFileLinkSize { get; set; }
    }
}
