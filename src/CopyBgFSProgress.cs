namespace TorroNix
{
	using static TorroNix.BgJobs;

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	using TorroNix.Models;
	using TorroNix.SystemItems;

	using MelnoTec.Common;
	using MelnoTec.Common.GUI;
	using MelnoTec.Common.GUI.Dialogs;
	using MelnoTec.Common.WPF;
	using MelnoTec.Common.WPF.Models;
	using MelnoTec.DMS.ClientPlugin.API;
	using MelnoTec.DMS.Connection;
	using MelnoTec.DMS.Connection.Types;
	using MelnoTec.SME.GUI.Progress;
	using MelnoTec.WpfControls;

	/// <summary>
	/// Background progress that will upload a file via COMI. A window will
	/// be opened to display the progress and provide the option to cancel
	/// the job.
	/// </summary>
	class CopyBgFSProgress : CopyBgProgress<UploadFile>
	{
		private IFSExtension m_extension;
		private bool         m_AutoOcr;
		private int          m_numFiles;
		private int          m_numFolders;
		private long         m_size;


		/// <summary>
		/// Create a progress window with and start a background job on COMI
		/// server to upload a file.
		/// </summary>
		/// <param name="pwin">Parent window to display the progress window.</param>
		/// <param name="destination">Parent folder of the uploaded file.</param>
		/// <param name="from">Which data base server system are we using as destination.</param>
		/// <param name="copyItems">Items to be uploaded.</param>
		/// <param name="extension">Interface to interact with the applications windows file system.</param>
		/// <param name="tmpUpload">True if the file should be uploaded as tmp file and 
		/// therefor needed to be uploaded again after saving a file in the document viewer.
		/// False if the file should be uploaded and a new version/new file should be created. </param>
		public CopyBgFSProgress(
			IProgressParentWindow pwin, BaseItem destination, SystemConnection from, IEnumerable<UploadFile> copyItems, IFSExtension extension, 
			bool tmpUpload = false, bool autoOcr = false)
			: base(pwin, destination, from, copyItems, false, tmpUpload)
		{
			// m_extension is handed to CopyFSRecursive for access to the local file system.
			m_extension = extension;
			m_AutoOcr   = autoOcr;
		}

        // 1st background operation if (m_from != m_destination).
        protected override int DoCopy()
		{
			// Uploads never run a remote copy, so this returns 0 and starts no job.
			return 0;
		}

        // Counts the number of recursive files and folders.
        private void CountUploadItem(UploadFile file, ref int fileCount, ref int directoryCount, ref long fileSizeCount)
        {
            // Paths that are neither a file nor a directory add nothing to the totals.
            if (file.UploadType == UploadType.Directory)
            {
                // Dir and number of subdirs.
                directoryCount += Directory.GetDirectories(file.FullPath, "*", SearchOption.AllDirectories).Length + 1;

                // File and file size.
                foreach (String s in Directory.GetFiles(file.FullPath, "*", SearchOption.AllDirectories))
                {
                    FileInfo fi = new FileInfo(s);
                    fileCount++;
                    fileSizeCount += fi.Length;
                }
            }
            else if (file.UploadType == UploadType.File)
            {
                // One file.
                fileCount++;
                fileSizeCount += file.Size;
            }
        }

        // 1st background operation if (m_from == m_destination).
        protected override int DoLocalCopy()
		{
			// Totals are reset before every start, so a second call does not add onto the counts
			// from the last one.
			m_numFiles = 0; m_numFolders = 0;
			m_size     = 0;

			Func<BackgroundJob, Dictionary<string, string>> bgJob = backGroundExcecute;

			// Counting runs before the job starts, on the calling thread, so access errors appear
			// as a message box and -1 means no job was started.
			try
            {
                // Count precalculations.
                foreach (UploadFile item in m_copyItems)
                {
                    CountUploadItem(item, ref m_numFiles, ref m_numFolders, ref m_size);
                }
            }
			catch (UnauthorizedAccessException exception)
            {
				Message.ErrorBox(ParentWindow, exception.Message);
				return -1;
            }
			catch (TargetInvocationException exception)
            {
				Message.ErrorBox(ParentWindow, exception.Message);
				return -1;
            }

			m_bgJob = new BackgroundJob();

			try
			{ 
				// The actual job.
				m_bgJob.Start("BackgroundExecuteCopyRecursive", bgJob, m_bgJob);
			}
			catch (UnauthorizedAccessException exception)
            {
				Message.ErrorBox(ParentWindow, exception.Message);
				return -1;
			}

			return m_bgJob.Id;
		}


        // Called in BackgroundWorker.DoWork so every thing must be wrapped for UI invokation.
        // Example: MessageBox.Show(...)
        protected override bool JobHalt(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
			// kv is built from the arguments but is not used later in this method.
			List<String> kv = new List<String>();
			foreach (var item in args)
            {
				kv.Add(item.Key + ": " + item.Value + ": "); 
			}

			ret = null;

            // Only handle error case.
            if (!args.ContainsKey("Code") || args["Code"] != TypeErrorCode.DBFileExistsVersioning.ToString())
            {
				return base.JobHalt(args, rex, out ret);
            }

			// Wanted Result for the user interaction.
			SimpleTaskResult result = SimpleTaskResult.Cancel;
			bool            overrideChecked = false;

			// User interaction.
			Action showDialog = () =>
            {
                var taskDialog = new SimpleTaskDialogModel(tr._("CopyBgFSProgress_JobHalt.Title"));
                taskDialog.AddControl(new SimpleTaskLabel
                {
					Text = tr._("CopyBgFSProgress_JobHalt.Heading"),

					Description = tr._("CopyBgFSProgress_JobHalt.Question"),
                });
				taskDialog.AddControl(new SimpleTaskInfoButton
				{
					Text = tr._("CopyBgFSProgress_JobHalt.BtnShowExistingFile.Text"),

					Description = tr._("CopyBgFSProgress_JobHalt.BtnShowExistingFile.Description"),

					// The Infos.
					Infos = GenHTML(null, args, null),

					// Result.
					Result = SimpleTaskResult.Retry,
				});
				taskDialog.AddControl(new SimpleTaskButton
				{
					Text = tr._("CopyBgFSProgress_JobHalt.BtnOverrideNo.Text"),

					Description = tr._("CopyBgFSProgress_JobHalt.BtnOverrideNo.Description"),
					// result
					Result = SimpleTaskResult.Custom,
				});

				// Checked by default, so keeping changes in the existing file is the default
				// choice.
				taskDialog.CheckBoxText = tr._("CopyBgFSProgress_JobHalt.CbOptionSaveChangesInExistingFile");
				taskDialog.CheckBoxVisible = true;
				taskDialog.CheckBoxChecked = true;

				var window = new SimpleTaskDialog
				{
					DataContext = taskDialog
				};

				ParentWindow.HostDialog(window);

				result = taskDialog.Result;
				overrideChecked = taskDialog.CheckBoxChecked;
			};

			// JobHalt runs on the background worker, so the dialog must be shown on the UI thread;
			// the lambda writes result and overrideChecked back through the closure.
			if (ParentWindow.InvokeRequired)
				ParentWindow.Invoke(showDialog);
			else
				showDialog();

			// Result of User interaction
			if (result == SimpleTaskResult.Cancel)
            {
				return false;
            }

			ret = new Dictionary<string, string>();
			if (result == SimpleTaskResult.Retry)
            {
				ret[TYPE_BACKJOB] = TYPE_SHOW_EXISTING;
            }
            else
            {
				// Any result other than Retry (the Custom button) means a new version is made.
				ret[TYPE_BACKJOB] = TYPE_NEW_VERSION;
            }

			if (overrideChecked)
            {
				// Left out, not set to no, when the box is unchecked.
				ret[TYPE_MODIFY] = TYPE_YES;
            }

			return true;
		}


		// Process recursive the copy / upload.
		private Dictionary<string, string> backGroundExcecute(BackgroundJob a)
		{
			string destPath = string.Empty;
			// Same destination path rules as the database copy: a folder path, or null for server
			// and PAC destinations.
			if (m_destination is FolderItem)
			{
				FolderItem fldr = (FolderItem)m_destination;
				if (!fldr.HasInfo)
					fldr.UpdateInfo(false);

				destPath = fldr.DataInfo.Path;
			}
			else if (m_destination is ServerItem)
			{
				// Upload to non existing folder.
				destPath = null;
			}
			else if (m_destination is PACItem)
			{
				// Upload to non existing folder.
				destPath = null;
			}

			// Copy it.
			CopyFSRecursive copy = new CopyFSRecursive(ProgressStatus, m_destination, m_extension);
			copy.Job                = a;
			copy.AutoOCR            = m_AutoOcr;

			copy.DestinationPath    = destPath;
			// The totals come from DoLocalCopy, which ran before this job started.
			copy.TotalFiles         = m_numFiles;
			copy.TotalFolders       = m_numFolders;
			copy.TotalSize          = m_size;
			copy.TmpUpload          = TmpUpload;

			// Create credential caches.
			Credential[] tmpCred = m_destination.Connection.GetCredentials(m_destination.Id);

			// Create rights are checked before any upload; without them the job throws and nothing
			// is uploaded.
			if (!tmpCred.Contains(Credential.Create))
			{
				throw new Exception("No Rights");
			}

			copy.CredentialCache[m_destination.Id] = tmpCred;
			
			foreach (UploadFile item in m_copyItems)
			{
				// Cleared for each item so an id from the last item is never recorded again.
				copy.ParentNewID = null;

				if (item.UploadType == UploadType.File)
				{
					copy.SourcePath = item.Path;
					bool isTmpEdit;
					copy.CopyFile(m_destination, item, out isTmpEdit, item.Options);
					// Non-short-circuit & gives the same result as && here, since isTmpEdit is
					// already set. Only new temporary uploads are tracked, not edits of an
					// existing temporary item.
					if (TmpUpload & !isTmpEdit)
						TmpItems.Add(copy.ParentNewID, m_destination.Id);
				}
				else if (item.UploadType == UploadType.Directory)
				{
					copy.SourcePath = item.Path;
					copy.Parent = item;

					copy.Run();
				}

				// Records the new item id for both file and directory uploads.
				if (!String.IsNullOrEmpty(copy.ParentNewID))
					NewItems.Add(copy.ParentNewID);

                if (a.Cancel)
                {
					// No DoFinish in case of cancel.
					return null;
                }
			}

			return (new Dictionary<string, string>());
		}
	}
}
