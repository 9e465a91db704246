/*
 * Extracts a repository item's content into a temporary file and returns its path, or null when
 * the item cannot be opened, has no hash, is cancelled or fails. The file is named after the
 * content hash, the process id and the lowercased extension. Paths are cached per hash plus
 * extension, so a later call for the same content can return the existing file. All work runs
 * under a lock on the singleton instance, so calls are serialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using TorroNix.SystemItems;

using MelnoTec.Common;
using MelnoTec.DMS.Connection;

namespace TorroNix
{
    class DownloadManager : Singleton<DownloadManager>
    {
        /// <summary>
        /// Maps a key of hash plus extension (e.g. "&lt;hex&gt;.pdf") to the temporary file path
        /// written for it; entries are added only after a successful extraction.
        /// </summary>
        private Dictionary<string, string> m_oImages = new Dictionary<string, string>();

        public string DownloadFile(IProgressStatus progress, BaseItem item, Func<bool> cancel, bool reloadHash = false, bool allowVersionedCache = true)
        {
            lock (this)
            {
                // For file items, the info is loaded first so that CanOpen, FileName and Hash
                // below are populated.
                if (item is FileItem && item as IActionItem is FileItem fileItem)
                {
                    if (!fileItem.HasInfo)
                    {
                        fileItem.UpdateInfo(false);
                    }
                }


                // Items that are not IActionItem, or that report they cannot be opened, yield
                // null.
                if ((item as IActionItem) is not IActionItem file || !file.CanOpen)
                    return null;

                // Gives the extension with its dot, lowercased, e.g. "Report.PDF" becomes ".pdf";
                // it is empty when the name has no extension or is null.
                string dot_ext = ((Path.GetExtension(file.FileName)) ?? string.Empty).ToLower();

                // Without a hash no file is produced. The log names the item by file name plus id,
                // name only, id only, or "-" when both are blank.
                if (file.Hash == null)
                {
                    string sFilenameInfo = "-";
                    if (!String.IsNullOrWhiteSpace(file.FileName) && !String.IsNullOrWhiteSpace(file.FileId))
                        sFilenameInfo = $"{file.FileName} (FileId={file.FileId})";
                    else if(!String.IsNullOrWhiteSpace(file.FileName))
                        sFilenameInfo = file.FileName ?? string.Empty;
                    else if (!String.IsNullOrWhiteSpace(file.FileId))
                        sFilenameInfo = file.FileId ?? string.Empty;

                    Logging.WriteError("Hash nicht verfügbar ({0}), Anzeige der Datei nicht möglich.", sFilenameInfo);
                    return null;
                }

                string hash = UtilityFunctions.ToHexString(file.Hash);
                string hash_ext = hash + dot_ext;

                // When allowVersionedCache is false, the lookup is skipped but the fresh result
                // still replaces the cache entry at the end.
                if (allowVersionedCache && m_oImages.ContainsKey(hash_ext))
                {
                    return m_oImages[hash_ext];
                }

                string path = UtilityFunctions.PathCombine(Path.GetTempPath(), Helper.GetShortAssemblyName());
                // Example: hash "AB12", process 4200 and ".pdf" give
                // "<temp>\<assembly>\AB12_4200.pdf". Because the process id is in the name,
                // separate running instances get different files.
                string name = UtilityFunctions.PathFileCombine(path, hash + '_' + Process.GetCurrentProcess().Id.ToString() + dot_ext);

                // A stale file of the same name is deleted first; if that fails, the call returns
                // null rather than writing over it.
                if (File.Exists(name))
                {
                    try
                    {
                        File.Delete(name);
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                        return null;
                    }
                }

                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                        return null;
                    }
                }

                // Cancellation is checked once, after the file system is prepared and before the
                // extraction starts.
                if (cancel())
                    return null;

                // The path is registered as a temp file before writing, so even a partly written
                // file is listed.
                Program.TempFiles.Add(name);

                try
                {
                    using (Stream fs = new FileStream(name, FileMode.Create))
                    {
                        item.Connection.ExtractToStream(progress, item, fs, reloadHash);
                    }
                }
                catch (MelnoTec.DMS.Connection.DMSSessionLostException)
                {
                    // A lost session sets the progress display to 100 with a message; any other
                    // failure is only logged. Both return null and leave the cache unchanged.
                    progress.Status(100, tr._("Sitzung mit dem CoSMoS Server unterbrochen"));

                    return null;
                }
                catch (System.Exception e)
                {
                    Logging.WriteException(e);
                    return null;
                }

                m_oImages[hash_ext] = name;
                return name;
            }
        }
    }
}
