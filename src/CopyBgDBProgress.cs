namespace TorroNix
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using static TorroNix.BgJobs;
	using TorroNix.SystemItems;

	using MelnoTec.Common;
	using MelnoTec.DMS.Connection;
	using MelnoTec.DMS.Connection.Types;
	using MelnoTec.SME.GUI.Progress;

	/// <summary>
	/// Background progress that will copy items via COMI. A window will
	/// be opened to display the progress and provide the option to cancel
	/// the job.
	/// </summary>
	class CopyBgDBProgress : CopyBgProgress<BaseItem>
	{
		private FileSystemEditOptions m_Options;

		/// <summary>
		/// Create a progress window with and start a background job on COMI
		/// server to copy items.
		/// </summary>
		/// <param name="pwin">Parent window to display the progress window.</param>
		/// <param name="destination">New parent of the items after the copy.</param>
		/// <param name="from">Which data base server system are we using as source.</param>
		/// <param name="copyItems">Items to be copied.</param>
		/// <param name="tmpUpload">True if the file should be uploaded as tmp file and 
		/// therefor needed to be uploaded again after saving a file in the document viewer.
		/// False if the file should be uploaded and a new version/new file should be created. </param>
		public CopyBgDBProgress(IProgressParentWindow pwin, BaseItem destination, SystemConnection from, IEnumerable<BaseItem> copyItems, FileSystemEditOptions opt = FileSystemEditOptions.None, bool tmpUpload = false)
			: base(pwin, destination, from, copyItems, copyItems.Any(a => a is FileAttachmentItemBase), tmpUpload)
		{
			// Kept for DoCopy and for folder copies; files, versions and attachments in a local
			// copy pass their own options or none.
			m_Options = opt;
		}

		// 1st background operation if (m_from != m_destination).
		protected override int DoCopy()
		{
			// The whole copy runs on the destination connection, and only item ids cross over, so
			// the source system is never called here.
			return m_destination.Connection.CopyEntries(
				ProgressStatus,
				m_copyItems.Select(a => a.Id).ToArray(),
				m_destination.Id,
				m_Options);
		}

		// 1st background operation if (m_from == m_destination).
		protected override int DoLocalCopy()
		{
			Func<BackgroundJob, Dictionary<string, string>> bgJob = backGroundExcecute;

			m_bgJob = new BackgroundJob();
			// The job runs backGroundExcecute and receives itself as its argument, so the worker
			// can check Cancel on the same job whose id is returned.
			m_bgJob.Start("BackGroundExecuteCopyRecursive", bgJob, m_bgJob);

			return m_bgJob.Id;
		}

		private Dictionary<string, string> backGroundExcecute(BackgroundJob a)
		{
			// Count number of files and folders.
			CountFilesRecursive task = new CountFilesRecursive();
			task.Job = a;
			task.IncludeFileLinkSize = true;

			// Files, versions, attachments and links are counted directly; only folders and PAC
			// items are walked by CountFilesRecursive, which adds to the same totals.
			foreach (BaseItem item in m_copyItems)
			{
				if (item is FileItem)
				{
					task.NumFiles++;
					task.Size += ((FileItem)item).Size;
				}
				else if (item is VersionItem)
				{
					task.NumFiles++;
					task.Size += ((VersionItem)item).Size;
				}
				else if (item is FileAttachmentItemBase)
				{
					task.NumFiles++;
					task.Size += ((FileAttachmentItemBase)item).Size;
				}
				else if (item is ILinkItem)
				{
					task.NumLinks++;
					// Every link adds to NumLinks, but only file links add size, which matches
					// IncludeFileLinkSize being set.
					if (item is FileLinkItem)
					{
						task.Size += ((FileLinkItem)item).Size;
					}
				}
				else if (item is FolderItem || item is PACItem)
				{
					task.Parent = item;
					task.Run();
				}

				// Cancel is checked after each top-level item, so a large folder count runs to its
				// end before the job stops, and null tells the caller the job did not finish.
				if (a.Cancel)
				{
					return null;
				}
			}

			// Get destination path.
			string destPath = string.Empty;
			if (m_destination is FolderItem)
			{
				FolderItem fldr = (FolderItem)m_destination;

				if (!fldr.HasInfo)
					fldr.UpdateInfo(false);

				destPath = fldr.DataInfo.Path;
			}
			else if (m_destination is ServerItem)
			{
				// Server and PAC destinations have no folder path, so CopyRecursive gets null
				// instead of the empty string used when the type matches none of these.
				destPath = null;
			}
			else if (m_destination is PACItem)
			{
				destPath = null;
			}

			// Copy it.
			CopyRecursive copy = new CopyRecursive(ProgressStatus, m_destination);
			copy.Job                = a;
			copy.DestinationPath    = destPath;
			copy.TotalFiles         = task.NumFiles;
			copy.TotalFolders       = task.NumFolders;
			copy.TotalLinks         = task.NumLinks;
			copy.TotalSize          = task.Size;
			copy.EnforceCreateVersion = TmpUpload;

			// Create credential caches.
			Credential[] tmpCred = m_destination.Connection.GetCredentials(m_destination.Id);

			// Create rights are checked once, after counting and before anything is written;
			// without them the job throws before any item is copied.
			if (!tmpCred.Contains(Credential.Create))
			{
				throw new Exception("No Rights");
			}

			// Seeds the cache with the rights already fetched so CopyRecursive does not ask again
			// for the destination.
			copy.CredentialCache[m_destination.Id] = tmpCred;
			
			foreach (BaseItem item in m_copyItems)
			{
				// Reset for each item so the options set for a folder copy do not carry over to
				// the next file or link.
				copy.DestinationOptions = FileSystemEditOptions.None;

				if (item is FileItem)
				{
					FileItem f = item as FileItem;
					if (!f.HasInfo)
					{
						f.UpdateInfo(false);
					}

					copy.SourcePath = f.DataInfo.Path;
					copy.CopyFile(m_destination, f, f.Name, CKVersion.Zero, m_Options);
				}
				else if (item is VersionItem)
				{
					VersionItem v = item as VersionItem;
					FileItem f = v.Parent as FileItem;
					// Assumes a version's parent is a FileItem; the source path is the parent
					// file's path.
					if (!f.HasInfo)
					{
						f.UpdateInfo(false);
					}

					String name = f.Name;
					// Builds a name that shows the version, e.g. "Report.docx" with version text
					// "2.1" gives "Report.2.1.docx"; Replace collapses the double dot left when a
					// version field is empty.
					name = Path.GetFileNameWithoutExtension(name) + "." + v.Version.ToString(CKVersion.Level.Minor, v.Connection.Configuration.DisplayedVersionFields).Replace("..", ".") + Path.GetExtension(name);

					copy.SourcePath = f.DataInfo.Path;
					copy.CopyFile(m_destination, f, name, v.Version, m_Options);
				}
				else if (item is FileAttachmentItemBase)
				{
					FileAttachmentItemBase f = item as FileAttachmentItemBase;

					// An attachment can sit one or two levels below its file, so both parents are
					// tried.
					FileItem file = f.Parent as FileItem ?? f.Parent.Parent as FileItem;
					if (file != null)
					{
						if (!file.HasInfo)
							file.UpdateInfo(false);

						copy.SourcePath = file.DataInfo.Path;
					}
					else
					{
						SearchResultItem searchResult = f.Parent as SearchResultItem ?? f.Parent.Parent as SearchResultItem;
						if (searchResult?.HasFullInfo == false)
							searchResult.UpdateToFullInfo();

						// With neither a file nor a search result above it, the source path is
						// empty, not null.
						copy.SourcePath = searchResult?.FileInfo?.Path ?? string.Empty;
					}

					copy.CopyAttachmentFile(m_destination, f);
				}
				else if (item is FileLinkItem)
				{
					copy.CopyFileLink(m_destination, item as FileLinkItem);
				}
				else if (item is FolderLinkItem)
				{
					copy.CopyFolderLink(m_destination, item as FolderLinkItem);
				}
				else if (item is FolderItem)
				{
					FolderItem folder = item as FolderItem;
					if (!folder.HasInfo)
					{
						folder.UpdateInfo(false);
					}

					copy.SourcePath = folder.DataInfo.Path;
					copy.Parent = folder;
					copy.DestinationOptions = m_Options;
					copy.Run();
				}
				else if (item is PACItem)
				{
					copy.SourcePath = null;
					copy.Parent = item;
					copy.Run();
				}

				if (a.Cancel)
				{
					return null;
				}
			}

			// Runs only when no cancel happened, since each cancel returns before this point.
			copy.DoFinish(m_destination, ParentWindow);

			// Return.
			return (new Dictionary<string, string>());
		}
	}
}
